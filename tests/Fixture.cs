/*
 * Shared helpers for the tests. They find the repository by walking up from the test binary's
 * folder, make unique temporary folders, and build program roots with the Python scripts and
 * optionally the codec. They generate one disc per run with a Python script, run external
 * processes, and wait while pumping WinForms messages. They also reach Player's private members by
 * reflection. Test parallelization is off, so environment variables and synchronization contexts
 * are never changed by two tests at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization=true)]

namespace MovieSeeD.Tests;

// A test root (src/*.py copied, the built codec stand-in imported), a stand-in disc, and access to Player's parts.
static class Fixture {
    public static readonly string Repo=FindRepo();
    public static readonly string CodecStandIn=Path.Combine(Repo,"build","sirius-stand-in.dll");
    /// <summary>
    /// The disc is generated on the first read of Disc, with 2 videos of 4 seconds each, and every
    /// later test reuses that same folder.
    /// </summary>
    static readonly Lazy<string> disc=new Lazy<string>(()=>{
        string folder=Temporary();Run("python3",Path.Combine(Repo,"stubs","make_moviecd.py")+" "+folder+" --videos 2 --seconds 4");return folder;});
    public static string Disc=>disc.Value;
    /// <summary>
    /// Sorting by path keeps Videos[0] and Videos[1] the same from call to call.
    /// </summary>
    public static string[] Videos=>Directory.GetFiles(Path.Combine(Disc,"VIDEOS"),"*.avi").OrderBy(x=>x).ToArray();

    /// <summary>
    /// This climbs parent folders until one holds src/stream_video.py; if none does, Parent turns
    /// null and reading FullName throws.
    /// </summary>
    static string FindRepo(){
        var folder=new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while(!File.Exists(Path.Combine(folder.FullName,"src","stream_video.py")))folder=folder.Parent;
        return folder.FullName;
    }
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each call returns a new empty folder.
    /// </summary>
    public static string Temporary(){string path=Path.Combine(Path.GetTempPath(),"movieseed-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(path);return path;}
    public static string Root(bool codec){
        string root=Temporary();Directory.CreateDirectory(Path.Combine(root,"src"));
        // Only top-level .py files are copied; the fresh root means File.Copy never meets an
        // existing file.
        foreach(string script in Directory.GetFiles(Path.Combine(Repo,"src"),"*.py"))File.Copy(script,Path.Combine(root,"src",Path.GetFileName(script)));
        if(codec)RuntimeSupport.ImportCodec(root,CodecStandIn);
        return root;
    }
    public static void Run(string file,string arguments){
        // The program is started directly, looked up on PATH, and shares the test's console.
        using var process=Process.Start(new ProcessStartInfo(file,arguments){UseShellExecute=false});
        process.WaitForExit();
        // A nonzero exit code becomes an exception naming the command line.
        if(process.ExitCode!=0)throw new Exception(file+" "+arguments+" failed");
    }
    public static string Output(string file,string arguments){
        using var process=Process.Start(new ProcessStartInfo(file,arguments){UseShellExecute=false,RedirectStandardOutput=true});
        // All of stdout is read before WaitForExit so that a full pipe cannot stall the child; the
        // exit code is not checked here.
        string text=process.StandardOutput.ReadToEnd();process.WaitForExit();return text;
    }
    public static Player Player(string root){
        // A WinForms context is installed on the calling thread so that work posted to it runs
        // when Until pumps messages with DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var player=new Player(root);player.Show();return player;
    }
    public static bool Until(Func<bool> condition,double seconds){
        var end=DateTime.UtcNow.AddSeconds(seconds);
        // The condition is tested before the deadline, so a condition that turns true on the last
        // pass still counts; every 10 ms, queued messages are processed.
        while(!condition()){if(DateTime.UtcNow>end)return false;Application.DoEvents();Thread.Sleep(10);}
        return true;
    }
    const BindingFlags Private=BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static;
    /// <summary>
    /// The flags cover private static and instance fields; a wrong name gives null, and GetValue or
    /// SetValue on it throws.
    /// </summary>
    public static T Get<T>(object target,string name)=>(T)target.GetType().GetField(name,Private)!.GetValue(target);
    public static void Set(object target,string name,object value)=>target.GetType().GetField(name,Private)!.SetValue(target,value);
    /// <summary>
    /// The method is always looked up on Player, whatever target is, and exceptions come back
    /// wrapped in TargetInvocationException.
    /// </summary>
    public static object Call(object target,string name,params object[] arguments)=>
        typeof(Player).GetMethod(name,Private)!.Invoke(target,arguments);
}
