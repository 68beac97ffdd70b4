/*
 * These tests drive a real Player window. Each one gets a fresh root with the codec imported,
 * calls private members through Fixture's reflection helpers, and waits with Fixture.Until so that
 * window messages keep flowing. Frame and Status read private fields, and AssertPicture compares
 * the shown bitmap with the colours the generated disc encodes. The later tests start Python
 * operations through RunOperation, converting the disc or making subtitles, then inspect the
 * outputs with ffprobe, ffmpeg and CaptionTrack or read the error message.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace MovieSeeD.Tests;

// Player as the program joins it, under Xvfb, with the codec stand-in imported and a stand-in disc.
public class PlayerTests {
    /// <summary>
    /// Run assigns this before each test body, so the null! value is never read.
    /// </summary>
    Player player=null!;
    // Creates, uses and closes the window on the test's own thread, as WinForms needs.
    void Run(Action test){player=Fixture.Player(Fixture.Root(true));try{test();}finally{player.Close();}}
    /// <summary>
    /// The waits treat Frame()&gt;=0 as the sign that a picture has been shown.
    /// </summary>
    int Frame()=>Fixture.Get<int>(player,"frame");
    /// <summary>
    /// Status is passed as the assertion message, so a timeout reports the player's last status
    /// text.
    /// </summary>
    string Status()=>Fixture.Get<System.Windows.Forms.Label>(player,"status").Text;
    // The shown picture against the disc script's frame n of video v: top half (n%32, n/32%32, v) in RGB555, bottom half white.
    void AssertPicture(int n,int video){
        var picture=Fixture.Get<ScreenPanel>(player,"screen").Frame;
        // For n=55 and video 1: red is 55%32 = 23, and 23*255/31 = 189 by integer division; green
        // is 55/32 = 1, giving 8; blue is 1*255/31 = 8.
        Assert.Equal(Color.FromArgb(n%32*255/31,n/32%32*255/31,video*255/31),picture.GetPixel(3,3));
        // This pixel is 3 pixels above the bottom edge.
        Assert.Equal(Color.FromArgb(255,255,255),picture.GetPixel(3,picture.Height-3));
    }
    [Fact]
    public void OpenedVideoShowsItsFramesAndPlays()=>Run(()=>{
        player.OpenSource(Fixture.Videos[0]);
        Assert.True(Fixture.Until(()=>Frame()>=0,10),Status());
        AssertPicture(0,1);
        // Reaching frame 10 shows that playback advances; the picture is then checked against
        // whichever frame is current.
        Assert.True(Fixture.Until(()=>Frame()>=10,5));
        AssertPicture(Frame(),1);
    });
    [Fact]
    public void SeekOutsideTheBufferRestartsTheDecoderThere()=>Run(()=>{
        player.OpenSource(Fixture.Videos[0]);
        Assert.True(Fixture.Until(()=>Frame()==0,10),Status());
        // Pausing first keeps playback from moving past the sought frame before it is checked.
        Fixture.Call(player,"Toggle");
        Assert.True(Fixture.Get<bool>(player,"paused"));
        Fixture.Call(player,"SeekFrame",55);
        Assert.True(Fixture.Until(()=>Frame()==55,10),Status());
        AssertPicture(55,1);
    });
    [Fact]
    public void NextVideoOpensTheNextOfThePlaylist()=>Run(()=>{
        // The private playlist is replaced by the sorted videos, so NextVideo(1) should step from
        // Videos[0] to Videos[1].
        Fixture.Set(player,"playlist",Fixture.Videos);
        player.OpenSource(Fixture.Videos[0]);
        Fixture.Call(player,"NextVideo",1);
        Assert.Equal(Fixture.Videos[1],Fixture.Get<string>(player,"source"));
        Assert.True(Fixture.Until(()=>Frame()>=0,10),Status());
        // A blue channel of 2 in the formula proves the second video is showing.
        AssertPicture(Frame(),2);
    });
    [Fact]
    public void AFileThatIsNoAviEndsInAPlaybackError()=>Run(()=>{
        string file=Path.Combine(Fixture.Temporary(),"broken.avi");File.WriteAllText(file,"not a movie");
        player.OpenSource(file);
        // Failure must surface in the status line, prefixed "Playback error: " and carrying the
        // reason.
        Assert.True(Fixture.Until(()=>Status().StartsWith("Playback error: "),10),Status());
        Assert.Contains("is not an AVI file",Status());
    });
    // Runs a script as ConvertVideo and GenerateCaptions do; returns its error, or null when it succeeded.
    string? Operation(string script,string arguments,Func<bool>? whileRunning=null,Action? then=null){
        // The task is polled with Until rather than blocked on, so the window's messages keep
        // being processed while it runs.
        var task=(Task)Fixture.Call(player,"RunOperation",script,arguments);
        // Once whileRunning is true, or the task has already ended, then runs exactly once.
        if(whileRunning!=null){Assert.True(Fixture.Until(()=>whileRunning()||task.IsCompleted,60));then!();}
        Assert.True(Fixture.Until(()=>task.IsCompleted,120));
        // A faulted task yields its first inner exception's message; a successful one yields null.
        return task.Exception?.InnerException!.Message;
    }
    string Quote(string text)=>(string)Fixture.Call(player,"Quote",text);
    /// <summary>
    /// The script gets the disc, the codec path from the player's root, the output, a cancel file,
    /// --overwrite, the format and --disc.
    /// </summary>
    string Convert(string output,string cancel,string format,Func<bool>? whileRunning=null,Action? then=null)=>Operation("export_video.py",
        Quote(Fixture.Disc)+" "+Quote(RuntimeSupport.Codec(Fixture.Get<string>(player,"root")))+" "+Quote(output)+" --cancel "+Quote(cancel)+" --overwrite --format "+format+" --disc",whileRunning,then)!;
    [Fact]
    public void DiscConvertsToMp4WithAllItsFramesAndColours()=>Run(()=>{
        string folder=Fixture.Temporary(),output=Path.Combine(folder,"disc.mp4");
        Assert.Null(Convert(output,Path.Combine(folder,"cancel"),"h264"));
        string probe=Fixture.Output("ffprobe","-v error -count_frames -select_streams v -show_entries stream=codec_name,nb_read_frames:format=duration -of default=nw=1 "+Quote(output));
        // 120 frames over 8.0 s means two 4-second videos at 15 frames per second, 60 frames each.
        Assert.Contains("codec_name=h264",probe);Assert.Contains("nb_read_frames=120",probe);Assert.Contains("duration=8.0",probe);
        // frame 65: video 2, frame 5
        string picture=Path.Combine(folder,"frame.png");
        // Frame 65, counted from 0, is frame 65-60 = 5 of video 2.
        Fixture.Run("ffmpeg","-v error -i "+Quote(output)+" -vf trim=start_frame=65 -frames:v 1 "+Quote(picture));
        using var frame=new Bitmap(picture);
        var top=frame.GetPixel(80,20);
        // The expected red is 5*255/31 = 41, green is 0 because 5/32 = 0, and blue is 2*255/31 =
        // 16; the ±12 margin absorbs lossy encoding.
        Assert.InRange(top.R,5*255/31-12,5*255/31+12);Assert.InRange(top.G,0,12);Assert.InRange(top.B,2*255/31-12,2*255/31+12);
        // At y=100 the pixel lies in the white bottom half.
        Assert.True(frame.GetPixel(80,100).GetBrightness()>.95);
    });
    [Fact]
    public void DiscConvertsToMjpegAvi()=>Run(()=>{
        string folder=Fixture.Temporary(),output=Path.Combine(folder,"disc.avi");
        Assert.Null(Convert(output,Path.Combine(folder,"cancel"),"avi"));
        Assert.Contains("codec_name=mjpeg",Fixture.Output("ffprobe","-v error -select_streams v -show_entries stream=codec_name "+Quote(output)));
    });
    [Fact]
    public void CancelledConversionLeavesNoOutput()=>Run(()=>{
        string folder=Fixture.Temporary(),output=Path.Combine(folder,"disc.mp4"),cancel=Path.Combine(folder,"cancel");
        // The cancel file is written only once output.part appears, so cancellation happens
        // mid-encode.
        string error=Convert(output,cancel,"h265",()=>File.Exists(output+".part"),()=>File.WriteAllText(cancel,"cancel"));
        Assert.Contains("cancelled",error);
        // No disc* file may remain, neither the output nor its .part file.
        Assert.Empty(Directory.GetFiles(folder,"disc*"));
    });
    string? Subtitles(string model,string output)=>Operation("generate_subtitles.py",Quote(Fixture.Videos[0])+" "+Quote(Path.Combine(Fixture.Repo,"stubs","whisper-cli.exe"))+" "+
        Quote(model)+" "+Quote(output)+" --cancel "+Quote(output+".cancel"));
    [Fact]
    public void GeneratedSubtitlesHaveCuesWhereThereIsSound()=>Run(()=>{
        string folder=Fixture.Temporary(),model=Path.Combine(folder,"ggml-base.bin"),output=Path.Combine(folder,"video01.srt");
        // The model file only has to exist; its content is just "model".
        File.WriteAllText(model,"model");
        Assert.Null(Subtitles(model,output));
        var captions=CaptionTrack.Load(output);
        // Cues are expected at 0.5 s and 2.5 s and none at 1.5 s, where the test name implies the
        // video is silent.
        Assert.NotEqual("",captions.At(0.5));Assert.NotEqual("",captions.At(2.5));
        Assert.Equal("",captions.At(1.5));
    });
    [Fact]
    public void FailingWhisperEndsInItsMessageWithoutOutput()=>Run(()=>{
        string folder=Fixture.Temporary(),output=Path.Combine(folder,"video01.srt");
        // A missing model file makes the error carry the tool's own message, and no .srt is left
        // behind.
        Assert.Contains("failed to load model",Subtitles(Path.Combine(folder,"missing.bin"),output));
        Assert.False(File.Exists(output));
    });
}
