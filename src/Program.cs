/*
 * Starts the player window with the project root found by searching upward from the executable's
 * folder, and opens a file named on the command line once the window is shown.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace MovieSeeD;

static class Program {
    [STAThread]
    static void Main(string[] args){
        Application.EnableVisualStyles();
        var player=new Player(FindRoot(AppDomain.CurrentDomain.BaseDirectory));
        if(args.Length>0)player.Shown+=(s,e)=>player.OpenSource(args[0]);
        Application.Run(player);
    }
    // The folder above the exe that holds src/*.py and docs/.
    static string FindRoot(string start){
        for(var folder=new DirectoryInfo(start);folder!=null;folder=folder.Parent)
            if(File.Exists(Path.Combine(folder.FullName,"src","stream_video.py")))return folder.FullName;
        // Falls back to the executable's own folder when no ancestor holds the script.
        return start;
    }
}
