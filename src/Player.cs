/*
 * Provides the main player window: it launches an external Python decoder script into a fresh
 * session folder and plays back the frames and audio index that the script writes there.
 * StartStream starts the script and records the folder in cache. A 20 ms timer runs TickPlayback,
 * which attaches once stream.ini appears and drives the audio output. It then picks the frame to
 * show from the audio clock and converts that frame's 16-bit pixels into a 24-bit bitmap for the
 * screen panel. Seeks reuse frames still held in the ring buffer and restart the decoder
 * otherwise; the generation counter lets stale async streams notice they were replaced. Conversion
 * and subtitle jobs run other scripts under a busy flag that blocks playback, and are cancelled
 * through a marker file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MovieSeeD;

sealed class Player : Form {
    /// <summary>
    /// Every number parsed from or written to the ini files, the script output and status text uses
    /// the invariant culture, so the decimal separator is always '.' whatever the user's locale.
    /// </summary>
    static readonly CultureInfo CI=CultureInfo.InvariantCulture;
    readonly string root;
    readonly ScreenPanel screen=new ScreenPanel();
    readonly MenuStrip menu=new MenuStrip();
    readonly TableLayoutPanel bottom=new TableLayoutPanel();
    readonly FlowLayoutPanel transport=new FlowLayoutPanel();
    readonly FlowLayoutPanel sources=new FlowLayoutPanel();
    readonly Label status=new Label();
    readonly Label clock=new Label();
    readonly Label operationText=new Label();
    readonly Label volumeText=new Label();
    readonly Panel heading=new Panel();
    readonly TrackBar timeline=new TrackBar();
    readonly TrackBar volume=new TrackBar();
    readonly ProgressBar progress=new ProgressBar();
    readonly Button play=new Button();
    readonly Button cancelButton=new Button();
    readonly Button donate=new Button();
    readonly Label donateArrow=new Label();
    readonly ContextMenuStrip donateMenu=new ContextMenuStrip();
    readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();
    /// <summary>
    /// Decoder process of the current stream; null when none is running, including after it exits
    /// normally while its buffered frames remain playable.
    /// </summary>
    Process? decoder;
    WaveOutput? audio;
    FileStream? frames,index;
    /// <summary>
    /// source is the full path of the open video; cache is the current session folder and is empty
    /// when there is none; jobCancel is the marker-file path handed to a running job.
    /// </summary>
    string source="",cache="",jobCancel="";
    string[] playlist=new string[0];
    /// <summary>
    /// StopDecoder increments generation and StartStream compares it to detect being superseded.
    /// frame is the last frame drawn (-1 for none), and pending is the frame wanted while
    /// buffering. capacity is the number of ring slots in frames.bin, and frameSize is the byte
    /// length of one slot.
    /// </summary>
    int generation,frame=-1,pending,total,width,height,capacity,frameSize;
    double fps=30;
    int channels,rate,bits;
    double speed=1;
    double captionDelay;
    /// <summary>
    /// Allocated by AttachStream and only read once attached is true.
    /// </summary>
    byte[] raw=null!;
    byte[] pixels=null!;
    Bitmap? bitmap;
    /// <summary>
    /// seeking is held while the mouse is down on the timeline so ShowFrame does not fight the
    /// user's drag. busy marks a conversion or subtitle job, during which playback actions return
    /// early.
    /// </summary>
    bool attached,paused=true,buffering,seeking,busy;
    /// <summary>
    /// closing records a close request made during a job, so EndOperation can finish the close once
    /// busy clears.
    /// </summary>
    bool closing,full,menuOpen,contrast,repeat;
    bool captionsOn=true;
    CaptionTrack? captions;
    /// <summary>
    /// Time of the last reveal or menu close; in fullscreen the controls hide 2.5 s after it.
    /// </summary>
    DateTime lastMove=DateTime.UtcNow;
    /// <summary>
    /// Throttles the position.bin writes in TickPlayback to one per 150 ms.
    /// </summary>
    DateTime lastPosition=DateTime.MinValue;
    Point lastCursor;
    Rectangle normalBounds;FormWindowState normalState;
    /// <summary>
    /// Loop points in seconds; -1 means unset, and the loop is active only when B is later than A.
    /// </summary>
    double loopA=-1,loopB=-1;
    /// <summary>
    /// Last non-zero volume, restored when Mute is used at volume 0.
    /// </summary>
    int lastVolume=100;

    /// <summary>
    /// Builds every control in code, then loads preferences, applies styling and starts the
    /// playback timer last, so the first tick sees a fully built window.
    /// </summary>
    public Player(string directory){
        root=directory;Text="MovieSeeD 0.3.2 Beta";Size=new Size(1120,800);MinimumSize=new Size(800,600);
        StartPosition=FormStartPosition.CenterScreen;KeyPreview=true;
        string iconPath=Path.Combine(root,"assets","MovieSeeD.ico");if(File.Exists(iconPath))Icon=new Icon(iconPath);
        menu.Dock=DockStyle.Top;MainMenuStrip=menu;
        // While a menu is open, ProcessCmdKey hands keys to the menu and fullscreen auto-hide is
        // suspended.
        menu.MenuActivate+=(s,e)=>{menuOpen=true;Reveal();};
        menu.MenuDeactivate+=(s,e)=>{menuOpen=false;lastMove=DateTime.UtcNow;};
        BuildMenus();
        heading.Dock=DockStyle.Top;heading.Height=62;
        var logo=new PictureBox{Dock=DockStyle.Left,Width=260,SizeMode=PictureBoxSizeMode.Zoom};
        string logoPath=Path.Combine(root,"assets","MovieSeeD-logo.png");
        // The file's image is copied into a new Bitmap and the original disposed, so
        // Image.FromFile does not keep the logo file locked.
        if(File.Exists(logoPath)){using var image=Image.FromFile(logoPath);logo.Image=new Bitmap(image);}
        heading.Controls.Add(logo);
        var author=new Label{Text="Made by Jordan Vale",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Padding=new Padding(12)};
        heading.Controls.Add(author);author.BringToFront();
        var donatePanel=new Panel{Dock=DockStyle.Right,Width=178};
        donate.Text="Donate ▾";donate.AccessibleName="Donate via PayPal or Venmo";donate.SetBounds(52,10,116,42);
        donateArrow.Text="→";donateArrow.TextAlign=ContentAlignment.MiddleCenter;donateArrow.SetBounds(4,10,44,42);
        donatePanel.Controls.Add(donateArrow);donatePanel.Controls.Add(donate);heading.Controls.Add(donatePanel);
        // Brought to front again after the donate panel is added; the front-most docked control is
        // laid out last, so the Fill label takes the space between logo and panel.
        author.BringToFront();
        donateMenu.Items.Add("Donate with PayPal",null,(s,e)=>Guard(()=>Process.Start(
            new ProcessStartInfo("https://donate.example/paypal/jordanvale"){UseShellExecute=true})));
        donateMenu.Items.Add("Donate with Venmo",null,(s,e)=>Guard(()=>Process.Start(
            new ProcessStartInfo("https://donate.example/venmo/jordanvale"){UseShellExecute=true})));
        // Opens the donate drop-down directly below the button.
        donate.Click+=(s,e)=>donateMenu.Show(donate,new Point(0,donate.Height));
        bottom.Dock=DockStyle.Bottom;bottom.AutoSize=true;bottom.ColumnCount=1;
        bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));bottom.Padding=new Padding(12,4,12,8);
        operationText.AutoSize=true;operationText.Text="";
        progress.Dock=DockStyle.Top;progress.Height=22;progress.Maximum=1000;progress.Visible=false;operationText.Visible=false;
        timeline.Dock=DockStyle.Top;timeline.Height=34;timeline.TickStyle=TickStyle.None;timeline.Enabled=false;
        // Dragging only moves the slider; the actual seek happens once on release, or on Home/End
        // via the key handler below.
        timeline.MouseDown+=(s,e)=>seeking=true;
        timeline.MouseUp+=(s,e)=>{seeking=false;SeekFrame(timeline.Value);};
        timeline.KeyUp+=(s,e)=>{if(e.KeyCode==Keys.Home||e.KeyCode==Keys.End)SeekFrame(timeline.Value);};
        clock.AutoSize=true;clock.Text="00:00:00 / 00:00:00";
        transport.AutoSize=sources.AutoSize=true;
        transport.Dock=sources.Dock=DockStyle.Fill;transport.WrapContents=sources.WrapContents=true;
        AddButton(transport,play,"Play",Toggle);
        // Pausing before the seek keeps SeekFrame, and any restarted stream, in the paused state
        // at frame 0.
        AddButton(transport,new Button(),"Stop",()=>{paused=true;SeekFrame(0);});
        AddButton(transport,new Button(),"−1 minute",()=>SeekSeconds(-60));AddButton(transport,new Button(),"+1 minute",()=>SeekSeconds(60));
        AddButton(transport,new Button(),"Frame",Step);AddButton(transport,new Button(),"Fullscreen",Fullscreen);
        volume.Minimum=0;volume.Maximum=199;volume.Value=100;volume.Width=140;volume.Height=35;volume.TickStyle=TickStyle.None;
        volume.AccessibleName="Volume, 0 to 199 percent";
        volume.ValueChanged+=(s,e)=>{volumeText.Text=volume.Value+"%";if(audio!=null)audio.Volume(volume.Value);};
        transport.Controls.Add(volume);
        volumeText.AutoSize=true;volumeText.Text="100%";volumeText.Margin=new Padding(3,12,3,3);transport.Controls.Add(volumeText);
        AddButton(sources,new Button(),"Open MovieCD",OpenDisc);AddButton(sources,new Button(),"Open AVI",OpenFile);
        AddButton(sources,new Button(),"Convert full disc",()=>ConvertVideo(true));AddButton(sources,new Button(),"Snapshot",Snapshot);
        AddButton(sources,cancelButton,"Cancel conversion",CancelJob);cancelButton.Visible=false;
        status.AutoSize=true;status.MaximumSize=new Size(1050,0);status.Text="Open a MovieCD or AVI file to begin.";
        // Each row gets an auto-size style; RowCount++ supplies the current row index and grows
        // the table by one.
        foreach(Control row in new Control[]{operationText,progress,timeline,
                clock,transport,sources,status}){
            bottom.RowStyles.Add(new RowStyle(SizeType.AutoSize));bottom.Controls.Add(row,0,bottom.RowCount++);}
        // Menu is added after heading, so when docking runs in reverse order it sits above heading
        // at the top.
        Controls.Add(screen);Controls.Add(bottom);Controls.Add(heading);Controls.Add(menu);
        screen.DoubleClick+=(s,e)=>Fullscreen();
        LoadPreferences();ApplyStyle();
        // This tick is the only place frames advance, buffering resolves and the fullscreen
        // controls auto-hide.
        timer.Interval=20;timer.Tick+=(s,e)=>TickPlayback();timer.Start();
        FormClosing+=(s,e)=>{
            // Closing during a job only requests cancellation and refuses the close; EndOperation
            // calls Close again once busy is false.
            if(busy){closing=true;CancelJob();e.Cancel=true;return;}
            timer.Stop();SavePreferences();StopDecoder();bitmap?.Dispose();
        };
    }
    /// <summary>
    /// Every button click runs through Guard, so an exception becomes a message box instead of an
    /// unhandled crash.
    /// </summary>
    void AddButton(FlowLayoutPanel panel,Button button,string text,Action action){
        button.Text=text;button.AutoSize=true;button.Padding=new Padding(5);button.AccessibleName=text;
        button.Click+=(s,e)=>Guard(action);panel.Controls.Add(button);
    }
    void Guard(Action action){try{action();}catch(Exception ex){Error(ex);}}
    /// <summary>
    /// Shows the message both in the status line and in a dialog.
    /// </summary>
    void Error(Exception ex){status.Text=ex.Message;MessageBox.Show(this,ex.Message,"MovieSeeD",MessageBoxButtons.OK,MessageBoxIcon.Information);}
    ToolStripMenuItem Group(string text){var value=new ToolStripMenuItem(text);menu.Items.Add(value);return value;}
    ToolStripMenuItem Item(ToolStripMenuItem parent,string text,Action action){
        var value=new ToolStripMenuItem(text);value.Click+=(s,e)=>Guard(action);parent.DropDownItems.Add(value);return value;
    }
    void BuildMenus(){
        var file=Group("File");
        Item(file,"Open MovieCD  (Ctrl+D)",OpenDisc);
        Item(file,"Open AVI  (Ctrl+O)",OpenFile);
        Item(file,"Convert full disc…",()=>ConvertVideo(true));
        Item(file,"Convert current video…",()=>ConvertVideo(false));
        Item(file,"Import original codec…",ImportCodec);
        Item(file,"Exit",Close);
        var playback=Group("Playback");
        Item(playback,"Play / Pause  (Space)",Toggle);
        Item(playback,"Back 1 minute  (Left)",()=>SeekSeconds(-60));
        Item(playback,"Forward 1 minute  (Right)",()=>SeekSeconds(60));
        Item(playback,"Next frame  (E)",Step);
        Item(playback,"Previous video",()=>NextVideo(-1));
        Item(playback,"Next video",()=>NextVideo(1));
        Item(playback,"Go to time…",GoTo);
        var speeds=new ToolStripMenuItem("Speed (changes audio pitch)");playback.DropDownItems.Add(speeds);
        // The foreach variable is a fresh copy per iteration, so each menu item captures its own
        // speed.
        foreach(double rate in new double[]{.25,.5,.75,1,1.25,1.5,2})Item(speeds,rate.ToString(CI)+"×",()=>SetSpeed(rate));
        var repeatItem=Item(playback,"Repeat current video",()=>repeat=!repeat);repeatItem.CheckOnClick=true;
        // frame is clamped to 0 so that setting A before any frame is drawn yields 0 s rather than
        // a negative time; setting A also clears B.
        Item(playback,"Set loop start A",()=>{loopA=Math.Max(0,frame)/fps;loopB=-1;status.Text="Loop A set at "+Stamp(loopA);});
        Item(playback,"Set loop end B",()=>{
            // B must be strictly later than A. For example, A at 30 s with the current frame at 20
            // s throws, and Guard reports the message.
            double now=Math.Max(0,frame)/fps;if(loopA<0||now<=loopA)throw new Exception("Set A first, then move to a later time for B.");
            loopB=now;status.Text="A–B loop enabled.";});
        Item(playback,"Clear A–B loop",()=>{loopA=loopB=-1;status.Text="Loop cleared.";});
        var video=Group("Video");
        Item(video,"Fullscreen  (F / Escape)",Fullscreen);
        Item(video,"Save video snapshot…  (Shift+S)",Snapshot);
        var aspect=new ToolStripMenuItem("Aspect ratio");video.DropDownItems.Add(aspect);
        string[] aspectNames={"Original","4:3","16:9","16:10","1:1","2.35:1"};
        double[] aspectValues={0,4.0/3,16.0/9,16.0/10,1,2.35};
        // The value is copied into a local because the for-loop variable i is shared across
        // iterations; a lambda reading aspectValues[i] would see the final i.
        for(int i=0;i<aspectNames.Length;i++){double value=aspectValues[i];Item(aspect,aspectNames[i],()=>{screen.Aspect=value;screen.Invalidate();});}
        var fill=Item(video,"Fill screen (crop edges)",()=>{screen.Fill=!screen.Fill;screen.Invalidate();});
        fill.CheckOnClick=true;
        var smooth=Item(video,"Smooth scaling",()=>{screen.Smooth=!screen.Smooth;screen.Invalidate();});
        smooth.CheckOnClick=true;smooth.Checked=true;
        var top=Item(video,"Always on top",()=>TopMost=!TopMost);
        top.CheckOnClick=true;
        var audioMenu=Group("Audio");
        Item(audioMenu,"Volume up  (Up)",()=>ChangeVolume(5));
        Item(audioMenu,"Volume down  (Down)",()=>ChangeVolume(-5));
        Item(audioMenu,"Mute / Unmute  (M)",Mute);
        Item(audioMenu,"Reset volume to 100%",()=>volume.Value=100);
        var subtitles=Group("Subtitles");
        Item(subtitles,"Load SRT / WebVTT…",LoadCaptions);
        var captionState=Item(subtitles,"Show subtitles  (V)",()=>captionsOn=!captionsOn);
        captionState.CheckOnClick=true;captionState.Checked=true;
        Item(subtitles,"Display earlier  (G)",()=>CaptionOffset(-.05));
        Item(subtitles,"Display later  (H)",()=>CaptionOffset(.05));
        Item(subtitles,"Reset subtitle timing",()=>captionDelay=0);
        Item(subtitles,"Generate subtitles offline…",GenerateCaptions);
        var accessibility=Group("Accessibility");
        var contrastItem=Item(accessibility,"Large bold high-contrast controls",()=>{contrast=!contrast;ApplyStyle();});
        // The name lets ApplyStyle find this item and sync its check mark when contrast comes from
        // preferences instead of a click.
        contrastItem.CheckOnClick=true;contrastItem.Name="contrast";
        var help=Group("Help");
        Item(help,"User guide",()=>Process.Start(new ProcessStartInfo(Path.Combine(root,"docs","User-Guide.html")){UseShellExecute=true}));
        Item(help,"About / Support MovieSeeD",About);
        Item(help,"Northgate Studio website",()=>Process.Start(new ProcessStartInfo("https://northgate.example/"){UseShellExecute=true}));
    }
    /// <summary>
    /// Sets the form font and colours, pushes them to every child control and menu, then re-applies
    /// the donate button colours that StyleControls just overwrote.
    /// </summary>
    void ApplyStyle(){
        Font=new Font("Segoe UI",contrast?15:10,contrast?FontStyle.Bold:FontStyle.Regular);
        BackColor=contrast?Color.Black:Color.FromArgb(19,28,37);
        ForeColor=contrast?Color.White:Color.FromArgb(230,242,246);
        StyleControls(this);menu.Font=Font;foreach(ToolStripMenuItem item in menu.Items)StyleMenu(item);
        donate.BackColor=Color.FromArgb(38,185,103);donate.ForeColor=Color.Black;
        donate.Font=new Font("Segoe UI",contrast?14:11,FontStyle.Bold);
        donateArrow.ForeColor=Color.FromArgb(75,230,143);donateArrow.Font=new Font("Segoe UI",24,FontStyle.Bold);
        screen.HighContrast=contrast;screen.Invalidate();
        // Keeps the menu check mark consistent with contrast, which LoadPreferences sets without
        // clicking the item.
        foreach(ToolStripMenuItem item in menu.Items)foreach(ToolStripItem child in item.DropDownItems)
            if(child.Name=="contrast")((ToolStripMenuItem)child).Checked=contrast;
    }
    /// <summary>
    /// Recursively copies the form font and colours to all descendants, giving buttons their own
    /// flat scheme; the screen is forced back to black on each call.
    /// </summary>
    void StyleControls(Control parent){
        foreach(Control child in parent.Controls){
            child.Font=Font;child.ForeColor=ForeColor;child.BackColor=BackColor;
            if(child is Button){child.BackColor=contrast?Color.Black:Color.FromArgb(37,56,70);child.ForeColor=contrast?Color.Yellow:Color.White;((Button)child).FlatStyle=FlatStyle.Flat;}
            StyleControls(child);
        }
        screen.BackColor=Color.Black;
    }
    void StyleMenu(ToolStripMenuItem item){
        item.Font=Font;item.BackColor=BackColor;item.ForeColor=contrast?Color.Yellow:ForeColor;
        foreach(ToolStripItem child in item.DropDownItems)if(child is ToolStripMenuItem)StyleMenu((ToolStripMenuItem)child);
    }
    string Preferences=>Path.Combine(root,"data","preferences.ini");
    /// <summary>
    /// A missing file or folder throws an IOException subtype and is ignored, leaving defaults.
    /// Volume is clamped to 0..199 and aspect to 0..4, contrast is on only for the exact text "1",
    /// and values that fail to parse are skipped.
    /// </summary>
    void LoadPreferences(){
        try{var values=ReadIni(Preferences);
            if(values.ContainsKey("volume")&&int.TryParse(values["volume"],out int saved))volume.Value=Math.Max(0,Math.Min(volume.Maximum,saved));
            contrast=values.ContainsKey("contrast")&&values["contrast"]=="1";
            if(values.ContainsKey("aspect")&&double.TryParse(values["aspect"],NumberStyles.Float,CI,out double aspect))screen.Aspect=Math.Max(0,Math.Min(4,aspect));
        }catch(IOException){}
    }
    /// <summary>
    /// Writes three key=value lines in the format ReadIni reads; write failures are swallowed so
    /// closing the window is never blocked.
    /// </summary>
    void SavePreferences(){
        try{Directory.CreateDirectory(Path.GetDirectoryName(Preferences)!);
            File.WriteAllText(Preferences,"volume="+volume.Value+"\ncontrast="+(contrast?1:0)+
                "\naspect="+screen.Aspect.ToString(CI));
        }catch(IOException){}catch(UnauthorizedAccessException){}
    }
    /// <summary>
    /// Splits each line at its first '='; lines with no '=' or a leading '=' are skipped. Later
    /// duplicates overwrite earlier ones, and nothing is trimmed, so "volume = 5" yields the key
    /// "volume " rather than "volume".
    /// </summary>
    static Dictionary<string,string> ReadIni(string path){
        var values=new Dictionary<string,string>();
        foreach(string line in File.ReadAllLines(path)){int split=line.IndexOf('=');if(split>0)values[line.Substring(0,split)]=line.Substring(split+1);}
        return values;
    }
    /// <summary>
    /// Wraps one argument for the Windows command-line parser, where backslashes are literal unless
    /// they precede a quote. Before a quote, pending backslashes are doubled and one more escapes
    /// the quote; trailing backslashes are doubled before the closing quote. For example, a\"b
    /// becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
    /// </summary>
    static string Quote(string text){
        var b=new StringBuilder("\"");int slashes=0;
        foreach(char c in text){
            if(c=='\\'){slashes++;continue;}
            if(c=='"'){b.Append('\\',slashes*2+1);b.Append(c);}else{b.Append('\\',slashes);b.Append(c);}
            slashes=0;
        }
        b.Append('\\',slashes*2);b.Append('"');return b.ToString();
    }
    /// <summary>
    /// Negative input shows as 00:00:00. The hh format shows only the hours component, so whole
    /// days are dropped: 90000 s prints as 01:00:00.
    /// </summary>
    static string Stamp(double seconds){ return TimeSpan.FromSeconds(Math.Max(0,seconds)).ToString(@"hh\:mm\:ss");}
    /// <summary>
    /// Collects AVI files from the folder and its VIDEOS subfolder, removes case-insensitive
    /// duplicates and sorts by path, so the playlist order is stable.
    /// </summary>
    string[] DiscVideos(string path){
        return Directory.GetFiles(path,"*.avi").Concat(Directory.Exists(Path.Combine(path,"VIDEOS"))?Directory.GetFiles(Path.Combine(path,"VIDEOS"),"*.avi"):new string[0])
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Uses the drive directly only when exactly one ready CD drive exists; with none or several,
    /// the user picks a folder. Returns null on cancel.
    /// </summary>
    string? ChooseDisc(){
        var discs=DriveInfo.GetDrives().Where(d=>d.DriveType==DriveType.CDRom&&d.IsReady).ToArray();
        if(discs.Length==1)return discs[0].RootDirectory.FullName;
        using var dialog=new FolderBrowserDialog{Description="Choose the MovieCD drive or a copied disc folder"};
        return dialog.ShowDialog(this)==DialogResult.OK?dialog.SelectedPath:null;
    }
    void OpenDisc(){
        if(busy)return;
        string? disc=ChooseDisc();
        if(disc==null)return;
        string[] videos=DiscVideos(disc);
        if(videos.Length==0)throw new Exception("No AVI movie was found in the disc root or VIDEOS folder.");
        // The playlist is set before opening so NextVideo can locate the current file in it.
        playlist=videos;OpenSource(videos[0]);
    }
    void OpenFile(){
        if(busy)return;
        using var dialog=new OpenFileDialog{Filter="MovieCD AVI (*.avi)|*.avi",Multiselect=true};
        if(dialog.ShowDialog(this)==DialogResult.OK){playlist=dialog.FileNames;OpenSource(playlist[0]);}
    }
    public void OpenSource(string path){
        // Captions, subtitle delay and loop points belong to one source and are reset on every
        // open.
        if(busy)return;source=Path.GetFullPath(path);captions=null;captionDelay=0;loopA=loopB=-1;screen.Caption="";
        // Looks for a sidecar file of the same name, trying .srt before .vtt. The first file that
        // exists ends the search even if loading it fails, in which case captions stays null.
        foreach(var extension in new[]{".srt",".vtt"}){string file=Path.ChangeExtension(source,extension);if(File.Exists(file)){try{captions=CaptionTrack.Load(file);}catch(Exception){}break;}}
        Text="MovieSeeD — "+Path.GetFileName(source);StartStream(0,true);
    }
    void NextVideo(int direction){
        // Exact string match against the full path; if source is not in the list, IndexOf gives
        // -1, so direction 1 opens the first entry.
        int current=Array.IndexOf(playlist,source)+direction;
        if(current>=0&&current<playlist.Length){OpenSource(playlist[current]);return;}
        // Past either end, playback simply pauses with a status message.
        paused=true;if(audio!=null)audio.Pause(true);status.Text="End of disc playlist.";
    }
    void ImportCodec(){
        if(busy)return;
        using var dialog=new OpenFileDialog{Title="Select original Sirius NT 5.02 codec or installer",Filter="Original codec / installer|*.dll;*.exe;*.1;*.zip|All files|*.*"};
        if(dialog.ShowDialog(this)==DialogResult.OK){RuntimeSupport.ImportCodec(root,dialog.FileName);status.Text="Original codec verified and imported.";}
    }
    /// <summary>
    /// Deletes only folders directly under data/stream whose name starts with "session-". The
    /// trailing separator prevents a sibling such as "stream2" from matching the prefix, and I/O or
    /// permission errors are ignored.
    /// </summary>
    void DeleteCache(string path){
        try{
            string streams=Path.GetFullPath(Path.Combine(root,"data","stream"))+Path.DirectorySeparatorChar;
            string target=Path.GetFullPath(path);
            if(target.StartsWith(streams,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(target).StartsWith("session-"))
                Directory.Delete(target,true);
        }catch(IOException){}catch(UnauthorizedAccessException){}
    }
    /// <summary>
    /// Increments generation first so a running StartStream sees it is stale, then releases audio
    /// and both file handles before killing the decoder. The old session folder is deleted only if
    /// the process exits within 1.5 s; with no process, it is deleted at once.
    /// </summary>
    void StopDecoder(){
        generation++;attached=false;
        if(audio!=null){audio.Dispose();audio=null;}
        if(frames!=null){frames.Dispose();frames=null;}
        if(index!=null){index.Dispose();index=null;}
        var dying=decoder;decoder=null;
        string oldCache=cache;cache="";
        if(dying!=null){try{if(!dying.HasExited)dying.Kill();if(dying.WaitForExit(1500)&&oldCache.Length>0)DeleteCache(oldCache);}catch(InvalidOperationException){}}
        else if(oldCache.Length>0)DeleteCache(oldCache);
    }
    /// <summary>
    /// Starts a fresh decoder at frame first in a new session folder, then awaits its exit without
    /// blocking the UI. After the await, the code runs on the UI thread, and it touches state only
    /// if no newer StopDecoder has run in the meantime.
    /// </summary>
    async void StartStream(int first,bool playing){
        if(busy||source.Length==0)return;
        StopDecoder();
        // Captured after StopDecoder's increment, so this stream owns the current generation
        // value.
        int started=generation;string session="";Process? worker=null;
        try{
            string codec=RuntimeSupport.Codec(root);
            session=Path.Combine(root,"data","stream","session-"+Guid.NewGuid().ToString("N"));
            // cache is set before the process starts so the timer can begin polling for
            // stream.ini. pending and buffering make the first shown frame the requested one.
            Directory.CreateDirectory(session);cache=session;pending=first;frame=-1;buffering=true;paused=!playing;
            timeline.Enabled=false;status.Text="Opening disc and buffering…";play.Text=paused?"Play":"Pause";
            worker=new Process{StartInfo=new ProcessStartInfo{FileName=RuntimeSupport.Python(root),
                Arguments=Quote(Path.Combine(root,"src","stream_video.py"))+" "+Quote(source)+" "+Quote(codec)+" "+Quote(session)+" --first "+first,
                UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true}};
            decoder=worker;worker.Start();
            // Both redirected pipes are drained concurrently so the script never blocks on a full
            // output buffer.
            var errorRead=worker.StandardError.ReadToEndAsync();var outputRead=worker.StandardOutput.ReadToEndAsync();
            await Task.Run(worker.WaitForExit);
            string error=await errorRead; await outputRead;
            if(started==generation&&!IsDisposed){
                if(worker.ExitCode!=0){paused=true;if(audio!=null)audio.Pause(true);status.Text="Playback error: "+error.Trim();}
                else status.Text="Disc video fully decoded; buffered frames remain available.";
                decoder=null;
            }
        }catch(Exception ex){if(started==generation&&!IsDisposed){decoder=null;paused=true;Error(ex);}}
        finally{worker?.Dispose();if(started!=generation&&session.Length>0)DeleteCache(session);}
    }
    /// <summary>
    /// Polled by the timer until stream.ini exists. An IOException while reading it just retries on
    /// the next tick, but missing keys or bad numbers throw into TickPlayback, which stops the
    /// decoder.
    /// </summary>
    void AttachStream(){
        if(cache.Length==0||!File.Exists(Path.Combine(cache,"stream.ini")))return;
        Dictionary<string,string> meta;
        try{meta=ReadIni(Path.Combine(cache,"stream.ini"));}catch(IOException){return;}
        width=int.Parse(meta["width"]);height=int.Parse(meta["height"]);
        fps=double.Parse(meta["fps"],CI);total=int.Parse(meta["total"]);
        capacity=int.Parse(meta["capacity"]);frameSize=int.Parse(meta["frame_size"]);
        channels=int.Parse(meta["channels"]);rate=int.Parse(meta["rate"]);bits=int.Parse(meta["bits"]);
        // frameSize must equal 16-bit rows padded to 4 bytes times height. For width 320, 640
        // bytes per row; for width 321, 642 bytes rounded up to 644.
        if(width<1||width>4096||height<1||height>4096||fps<=0||fps>240||total<1||capacity<4||frameSize!=((width*2+3)&~3)*height)
            throw new InvalidDataException("Invalid video metadata.");
        // ReadWrite sharing lets the decoder keep writing, and a buffer size of 1 disables
        // FileStream buffering so each read sees the latest bytes on disk.
        frames=new FileStream(Path.Combine(cache,"frames.bin"),FileMode.Open,FileAccess.Read,FileShare.ReadWrite,bufferSize:1);
        index=new FileStream(Path.Combine(cache,"frames.idx"),FileMode.Open,FileAccess.Read,FileShare.ReadWrite,bufferSize:1);
        // The 24-bit destination stride is also padded to 4 bytes, to match the bitmap's row
        // layout.
        raw=new byte[frameSize];pixels=new byte[((width*3+3)&~3)*height];
        bitmap?.Dispose();bitmap=new Bitmap(width,height,PixelFormat.Format24bppRgb);screen.Frame=bitmap;
        audio=new WaveOutput(new DiscPcm(source,Path.Combine(cache,"audio-index.bin")),channels,rate,bits,total/fps,speed);
        // Audio starts positioned at the requested frame but paused; TickPlayback unpauses it once
        // enough frames are buffered.
        audio.Volume(volume.Value);audio.Seek(pending/fps,true);
        // Maximum is at least 1 so a one-frame video still gives a valid trackbar range.
        timeline.Maximum=Math.Max(1,total-1);timeline.Enabled=true;attached=true;
    }
    /// <summary>
    /// frames.idx holds one Int32 per ring slot recording which frame that slot holds. With
    /// capacity 100, frame 250 lives in slot 50 at byte 200, and it is present only if that record
    /// reads 250.
    /// </summary>
    bool HasFrame(int n){
        if(index==null||n<0||n>=total)return false;
        var record=new byte[4];index.Position=n%capacity*4;
        return index.Read(record,0,4)==4&&BitConverter.ToInt32(record,0)==n;
    }
    /// <summary>
    /// Reads the slot, then checks the index again, because the decoder may overwrite the slot
    /// during the read. A mismatch discards the frame and returns false, which TickPlayback treats
    /// as buffering.
    /// </summary>
    bool ShowFrame(int n){
        if(!HasFrame(n))return false;
        // Skips the conversion when the frame is already on screen, but only after confirming its
        // slot is still valid.
        if(frame==n)return true;
        frames!.Position=(long)(n%capacity)*frameSize;
        int offset=0;while(offset<raw.Length){int read=frames.Read(raw,offset,raw.Length-offset);if(read==0)return false;offset+=read;}
        if(!HasFrame(n))return false;
        int sourceStride=(width*2+3)&~3,destStride=(width*3+3)&~3;
        // Source rows are stored bottom-up and are flipped here. Each 16-bit value holds three
        // 5-bit fields, and the top bit is unused. The low field goes to byte 0, which is blue in
        // 24bpp memory order, then green, then red, each scaled so 31 maps to 255 and 16 to 131.
        for(int y=0;y<height;y++)for(int x=0;x<width;x++){
            int s=(height-1-y)*sourceStride+x*2;int v=raw[s]|raw[s+1]<<8;int d=y*destStride+x*3;
            pixels[d]=(byte)((v&31)*255/31);pixels[d+1]=(byte)(((v>>5)&31)*255/31);pixels[d+2]=(byte)(((v>>10)&31)*255/31);
        }
        var data=bitmap!.LockBits(new Rectangle(0,0,width,height),ImageLockMode.WriteOnly,PixelFormat.Format24bppRgb);
        try{Marshal.Copy(pixels,0,data.Scan0,pixels.Length);}finally{bitmap.UnlockBits(data);}
        // The slider is left alone while the user is dragging it.
        frame=n;if(!seeking)timeline.Value=n;
        clock.Text=Stamp(n/fps)+" / "+Stamp(total/fps)+"  ·  "+speed.ToString(CI)+"×";
        screen.Invalidate();return true;
    }
    void TickPlayback(){
        try{
            if(!attached&&cache.Length>0)AttachStream();
            if(attached&&!busy){
                audio!.Pump();
                // Buffering shows pending, paused holds the current frame, and playing follows the
                // audio clock, never behind the shown frame and capped at the last one. For
                // example, audio at 10.2 s and 15 fps gives frame 153.
                int desired=buffering?pending:(paused?Math.Max(0,frame):Math.Min(total-1,Math.Max(frame,(int)(audio!.Position*fps))));
                // Once playback reaches B, it jumps back to A; the loop is checked only while
                // playing.
                if(loopB>loopA&&loopA>=0&&!paused&&desired/fps>=loopB){SeekFrame((int)(loopA*fps));return;}
                // Writes the current desired frame as four little-endian bytes into the session
                // folder, at most every 150 ms.
                if((DateTime.UtcNow-lastPosition).TotalMilliseconds>150){File.WriteAllBytes(Path.Combine(cache,"position.bin"),BitConverter.GetBytes(desired));lastPosition=DateTime.UtcNow;}
                // A missing frame pauses audio and switches to buffering at that frame.
                if(!ShowFrame(desired)){
                    audio!.Pause(true);buffering=true;pending=desired;status.Text="Buffering at "+Stamp(desired/fps)+"…";
                }else if(buffering){
                    // Resumes once roughly 0.7 s of frames ahead are buffered, for example 21
                    // frames at 30 fps, and at least 1 frame. When paused, it stops buffering
                    // immediately.
                    if(paused||HasFrame(Math.Min(total-1,desired+Math.Max(1,(int)(fps*0.7))))){
                        buffering=false;audio!.Seek(desired/fps,paused);
                        status.Text="Playing directly from "+Path.GetFileName(source)+" · "+width+" × "+height;
                    }
                }
                string nextCaption=captionsOn&&captions!=null?captions.At(desired/fps-captionDelay):"";
                if(screen.Caption!=nextCaption){screen.Caption=nextCaption;screen.Invalidate();}
                // Audio reaching its end decides end of video: the same video restarts if repeat
                // is on, otherwise the next playlist entry opens.
                if(!paused&&!buffering&&audio!.Finished){if(repeat)SeekFrame(0);else NextVideo(1);}
                play.Text=paused?"Play":"Pause";
            }
        }catch(Exception ex){StopDecoder();paused=true;status.Text="Playback error: "+ex.Message;}
        screen.AnimateFeedback();
        // Sine in -1..1 moves the arrow between left offsets 4 and 14, with a period of about 1.76
        // s.
        if(heading.Visible)donateArrow.Left=4+(int)(5*(1+Math.Sin(Environment.TickCount/280.0)));
        var pointer=Cursor.Position;if(pointer!=lastCursor){lastCursor=pointer;UpdatePointer(PointToClient(pointer));}
        // In fullscreen, the controls hide after 2.5 s without a reveal, unless a job, an open
        // menu, a drag or the pointer over the bottom panel is holding them.
        if(full&&!busy&&!menuOpen&&!seeking&&(DateTime.UtcNow-lastMove).TotalSeconds>2.5){
            var local=PointToClient(pointer);
            if(!bottom.Visible||!bottom.Bounds.Contains(local)){
                bottom.Visible=false;menu.Visible=false;
            }
        }
    }
    /// <summary>
    /// Clamps n to the valid frame range. A frame not held in the ring restarts the decoder there,
    /// keeping the play state; a held frame is shown immediately, and buffering lets TickPlayback
    /// resume audio.
    /// </summary>
    void SeekFrame(int n){
        if(busy||source.Length==0)return;
        n=Math.Max(0,Math.Min(Math.Max(0,total-1),n));
        if(!attached||!HasFrame(n)){StartStream(n,!paused);return;}
        pending=n;buffering=true;audio!.Seek(n/fps,true);
        ShowFrame(n);
    }
    /// <summary>
    /// Converts seconds to frames with rounding; 60 s at 15 fps moves 900 frames.
    /// </summary>
    void SeekSeconds(double seconds){SeekFrame(Math.Max(0,frame)+(int)Math.Round(seconds*fps));}
    void Toggle(){
        if(busy)return;
        if(source.Length==0){OpenDisc();return;}
        // With no stream and no running decoder, for example after an error, playback restarts at
        // the last shown frame.
        if(!attached&&decoder==null){StartStream(Math.Max(0,frame),true);return;}
        // Pressing Play while paused at the last frame starts again from 0.
        if(paused&&attached&&frame>=total-1){paused=false;SeekFrame(0);return;}
        paused=!paused;
        // Pausing realigns the audio to the frame on screen. Resuming while buffering leaves the
        // audio for TickPlayback to restart.
        if(paused&&audio!=null&&frame>=0){pending=frame;buffering=false;audio.Seek(frame/fps,true);}
        else if(audio!=null&&!buffering)audio.Pause(paused);
        play.Text=paused?"Play":"Pause";
    }
    /// <summary>
    /// Pauses, then advances one frame; at the last frame it stays put.
    /// </summary>
    void Step(){if(!attached||busy)return;paused=true;audio!.Pause(true);SeekFrame(Math.Min(total-1,frame+1));}
    /// <summary>
    /// Speed is stored for later streams too. When a stream is attached, the audio output is
    /// rebuilt at the new speed from the current frame, staying paused if playback was paused or
    /// buffering.
    /// </summary>
    void SetSpeed(double value){
        speed=value;
        if(attached){
            bool wasPaused=paused;
            int beforeChange=Math.Max(0,frame);
            audio!.Dispose();
            audio=new WaveOutput(new DiscPcm(source,Path.Combine(cache,"audio-index.bin")),channels,rate,bits,total/fps,speed);
            audio.Volume(volume.Value);audio.Seek(beforeChange/fps,wasPaused||buffering);
        }
        status.Text="Playback speed: "+speed.ToString(CI)+"× (audio pitch changes)";
    }
    void ChangeVolume(int delta){volume.Value=Math.Max(0,Math.Min(volume.Maximum,volume.Value+delta));ShowVolume();}
    /// <summary>
    /// The level is a fraction of the maximum of 199, so 100 % shows as about 0.50 on the bar.
    /// </summary>
    void ShowVolume(){double level=volume.Value/(double)volume.Maximum;screen.ShowFeedback(volume.Value==0?"MUTED":"VOLUME",volume.Value+"%",level,true);}
    void KeyboardSeek(double seconds){
        if(busy||source.Length==0)return;
        // While buffering, the offset is added to pending, so repeated presses accumulate before
        // any frame appears. For example, pending 900 plus 60 s at 15 fps gives 1800.
        int target=Math.Max(0,Math.Min(Math.Max(0,total-1),(buffering?pending:Math.Max(0,frame))+(int)Math.Round(seconds*fps)));
        SeekFrame(target);
        double progressValue=total>1?target/(double)(total-1):0;
        screen.ShowFeedback(seconds<0?"◀◀  BACK 1 MINUTE":"FORWARD 1 MINUTE  ▶▶",Stamp(target/fps)+" / "+Stamp(total/fps),progressValue,false);
    }
    void UpdatePointer(Point local){
        if(!full)return;
        // In fullscreen, the controls reappear when the pointer enters the bottom 36 px of the
        // window or rests on the visible bottom panel.
        if(ClientRectangle.Contains(local)&&(local.Y>=ClientSize.Height-36||(bottom.Visible&&bottom.Bounds.Contains(local))))Reveal();
    }
    void Mute(){
        if(volume.Value>0){lastVolume=volume.Value;volume.Value=0;}else volume.Value=lastVolume;
        ShowVolume();
    }
    void Reveal(){lastMove=DateTime.UtcNow;if(full){bottom.Visible=true;menu.Visible=true;}}
    /// <summary>
    /// Entering fullscreen saves bounds and state, forces Normal state and covers the monitor
    /// holding the window without a border. Leaving restores border, bounds and state in that
    /// order, and both paths restart the hide timer.
    /// </summary>
    void Fullscreen(){full=!full;if(full){normalBounds=Bounds;normalState=WindowState;WindowState=FormWindowState.Normal;FormBorderStyle=FormBorderStyle.None;Bounds=Screen.FromControl(this).Bounds;heading.Visible=false;bottom.Visible=menu.Visible=false;lastCursor=Cursor.Position;}else{FormBorderStyle=FormBorderStyle.Sizable;Bounds=normalBounds;WindowState=normalState;heading.Visible=true;bottom.Visible=menu.Visible=true;}lastMove=DateTime.UtcNow;}
    protected override bool ProcessCmdKey(ref Message msg,Keys key){
        // While a menu is open, keys go to the menu instead of acting as playback shortcuts.
        if(menuOpen)return base.ProcessCmdKey(ref msg,key);
        // Handled here, before the focused control, so that arrows and Space act on playback even
        // when a trackbar or button has focus.
        switch(key){
            case Keys.Space:Guard(Toggle);return true;
            case Keys.Up:ChangeVolume(5);return true;
            case Keys.Down:ChangeVolume(-5);return true;
            case Keys.Left:Guard(()=>KeyboardSeek(-60));return true;
            case Keys.Right:Guard(()=>KeyboardSeek(60));return true;
            case Keys.F:Fullscreen();return true;
            // Escape is consumed even when not in fullscreen.
            case Keys.Escape:if(full)Fullscreen();return true;
            case Keys.M:Mute();return true;case Keys.E:Guard(Step);return true;case Keys.V:captionsOn=!captionsOn;return true;case Keys.G:CaptionOffset(-.05);return true;case Keys.H:CaptionOffset(.05);return true;
            case Keys.O|Keys.Control:Guard(OpenFile);return true;
            case Keys.D|Keys.Control:Guard(OpenDisc);return true;
            case Keys.S|Keys.Shift:Guard(Snapshot);return true;
            default:return base.ProcessCmdKey(ref msg,key);
        }
    }
    void Snapshot(){
        if(screen.Frame==null)throw new Exception("Play a video first, then save a snapshot.");
        // The suggested name includes the frame number, with frame clamped at 0.
        using var dialog=new SaveFileDialog{Filter="PNG image|*.png",FileName=Path.GetFileNameWithoutExtension(source)+"-"+Math.Max(0,frame)+".png"};
        if(dialog.ShowDialog(this)==DialogResult.OK){screen.Frame.Save(dialog.FileName,ImageFormat.Png);status.Text="Snapshot saved: "+dialog.FileName;}
    }
    void LoadCaptions(){using var dialog=new OpenFileDialog{Filter="Subtitles|*.srt;*.vtt"};if(dialog.ShowDialog(this)==DialogResult.OK){captions=CaptionTrack.Load(dialog.FileName);captionsOn=true;captionDelay=0;status.Text="Subtitles loaded: "+Path.GetFileName(dialog.FileName);}}
    /// <summary>
    /// The sign is always shown: after one earlier step the status reads -0.05 seconds.
    /// </summary>
    void CaptionOffset(double value){captionDelay+=value;status.Text="Subtitle delay: "+captionDelay.ToString("+0.00;-0.00;0.00",CI)+" seconds";}
    void GoTo(){
        if(source.Length==0)return;
        using var form=new Form{Text="Go to time",Size=new Size(320,150),StartPosition=FormStartPosition.CenterParent};
        using var text=new TextBox{Text=Stamp(Math.Max(0,frame)/fps),Dock=DockStyle.Top};
        using var go=new Button{Text="Go",Dock=DockStyle.Bottom,DialogResult=DialogResult.OK};
        form.Controls.Add(text);form.Controls.Add(go);form.AcceptButton=go;
        if(form.ShowDialog(this)==DialogResult.OK){
            // Parsed with the invariant culture; "1:02:03" gives 3723 s. A bare number such as
            // "90" parses as days, and SeekFrame then clamps the result to the last frame.
            if(!TimeSpan.TryParse(text.Text,CI,out TimeSpan time)||time.TotalSeconds<0)throw new Exception("Enter a time as hours:minutes:seconds.");
            SeekFrame((int)(time.TotalSeconds*fps));
        }
    }
    void About(){MessageBox.Show(this,"MovieSeeD 0.3.2 Beta\n\nMade by Jordan Vale\n\nContinuous MovieCD playback and local MP4 / AVI conversion.\nOriginal Sirius NT 5.02 codec required.\n\nSupport links are in Help → Support on PayPal / Venmo.\n\nGNU GPL version 2. See included license and notices.","About MovieSeeD");}
    /// <summary>
    /// Pauses and stops the decoder before busy is set, then reveals the controls. It also chooses
    /// a fresh cancel-file path, but the file itself is created only by CancelJob.
    /// </summary>
    void BeginOperation(string text){
        paused=true;StopDecoder();busy=true;Reveal();
        string directory=Path.Combine(root,"data","jobs");Directory.CreateDirectory(directory);
        jobCancel=Path.Combine(directory,Guid.NewGuid().ToString("N")+".cancel");
        progress.Visible=operationText.Visible=cancelButton.Visible=true;
        progress.Style=ProgressBarStyle.Marquee;
        operationText.Text=text+" — estimated time remaining: calculating…";
        status.Text=text;
    }
    /// <summary>
    /// The job script receives this path through --cancel; writing the file is the only
    /// cancellation signal sent.
    /// </summary>
    void CancelJob(){if(busy&&jobCancel.Length>0){File.WriteAllText(jobCancel,"cancel");operationText.Text="Cancelling; removing unfinished output…";}}
    void EndOperation(){busy=false;progress.Visible=operationText.Visible=cancelButton.Visible=false;
        // Removes the marker and, if a close was deferred, closes now that busy is false.
        if(File.Exists(jobCancel))File.Delete(jobCancel);jobCancel="";if(closing)Close();}
    /// <summary>
    /// A line "PROGRESS done/total rate fps" drives the bar and the time estimate: 300/1200 at 25
    /// fps gives 25.0 %, bar value 250, and 36 s remaining. "PHASE " lines replace the text, and
    /// any other line is ignored.
    /// </summary>
    void UpdateProgress(string text){
        var exported=Regex.Match(text,@"PROGRESS (\d+)/(\d+) ([\d.]+) fps");
        if(exported.Success){
            double done=double.Parse(exported.Groups[1].Value,CI),total=double.Parse(exported.Groups[2].Value,CI),rate=double.Parse(exported.Groups[3].Value,CI);
            progress.Style=ProgressBarStyle.Continuous;progress.Value=(int)Math.Min(progress.Maximum,done*progress.Maximum/Math.Max(1,total));
            operationText.Text=string.Format(CI,"Converting full video: {0:0.0}% — Estimated time remaining: {1}",done*100/total,rate>0?Stamp((total-done)/rate):"calculating…");
        }else if(text.StartsWith("PHASE ")) operationText.Text=text.Substring(6)+" — estimated time remaining: calculating…";
    }
    async Task RunOperation(string script,string args){
        using var p=new Process();p.StartInfo=new ProcessStartInfo{FileName=RuntimeSupport.Python(root),Arguments=Quote(Path.Combine(root,"src",script))+" "+args,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // Output arrives on a worker thread, so each line is marshalled to the UI with
        // BeginInvoke. Lines are dropped once the form is disposed or has no handle.
        p.OutputDataReceived+=(s,e)=>{if(e.Data!=null&&!IsDisposed&&IsHandleCreated)try{BeginInvoke(new Action(()=>UpdateProgress(e.Data)));}catch(InvalidOperationException){}};
        p.Start();p.BeginOutputReadLine();Task<string> error=p.StandardError.ReadToEndAsync();
        await Task.Run(p.WaitForExit);
        string detail=await error;
        // A non-zero exit becomes an exception carrying the script's stderr, or a generic message
        // if stderr was empty.
        if(p.ExitCode!=0)throw new Exception(detail.Trim().Length>0?detail.Trim():"Operation did not complete.");
    }
    async void ConvertVideo(bool disc){
        if(busy)return;
        try{
            // Disc mode asks for a drive or folder; otherwise the open video is converted.
            string? input=disc?ChooseDisc():source;if(string.IsNullOrEmpty(input))throw new Exception("Open a video first.");
            string codec=RuntimeSupport.Codec(root);
            using var dialog=new SaveFileDialog{Filter="MP4 H.264 (recommended)|*.mp4|MP4 H.265 (smaller files)|*.mp4|AVI MJPEG|*.avi",FilterIndex=1,DefaultExt="mp4",FileName=(disc?"MovieCD-converted":Path.GetFileNameWithoutExtension(input)+"-converted")};
            if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            // FilterIndex is 1-based: 1 is H.264, 2 is H.265 and 3 is AVI. The chosen extension
            // must match the format.
            string selectedFormat=dialog.FilterIndex==3?"avi":dialog.FilterIndex==2?"h265":"h264";
            string expected=selectedFormat=="avi"?".avi":".mp4";
            if(!string.Equals(Path.GetExtension(dialog.FileName),expected,StringComparison.OrdinalIgnoreCase))throw new Exception("Choose a filename ending in "+expected+" for the selected format.");
            // Playback stops only after every dialog has been accepted; the finally block always
            // clears busy, even when the script fails.
            BeginOperation("Converting "+(disc?"entire disc":"entire video"));
            try{
                await RunOperation("export_video.py",Quote(input!)+" "+Quote(codec)+" "+Quote(dialog.FileName)+" --cancel "+Quote(jobCancel)+" --overwrite --format "+selectedFormat+(disc?" --disc":""));
                status.Text="Converted video saved: "+dialog.FileName;
            }finally{EndOperation();}
        }catch(Exception ex){if(!IsDisposed)Error(ex);}
    }
    async void GenerateCaptions(){
        if(busy)return;
        try{
            if(source.Length==0)throw new Exception("Open a video first. Offline generation requires your own whisper.cpp executable and model; see the user guide.");
            using var exe=new OpenFileDialog{Title="Select whisper.cpp whisper-cli.exe (see User guide)",Filter="Whisper CLI|*.exe"};
            using var model=new OpenFileDialog{Title="Select a downloaded whisper.cpp model",Filter="Whisper model|*.bin"};
            using var save=new SaveFileDialog{Title="Save new subtitle file",Filter="SRT subtitles|*.srt",FileName=Path.GetFileNameWithoutExtension(source)+".srt"};
            // All three dialogs must be accepted; cancelling any of them leaves playback
            // untouched.
            if(exe.ShowDialog(this)!=DialogResult.OK||model.ShowDialog(this)!=DialogResult.OK||save.ShowDialog(this)!=DialogResult.OK)return;
            if(File.Exists(save.FileName))throw new Exception("Choose a new filename for generated subtitles.");
            BeginOperation("Generating subtitles offline");
            try{
                await RunOperation("generate_subtitles.py",Quote(source)+" "+Quote(exe.FileName)+" "+Quote(model.FileName)+" "+Quote(save.FileName)+" --cancel "+Quote(jobCancel));
                // The new file is loaded and shown at once, with the subtitle delay reset.
                captions=CaptionTrack.Load(save.FileName);captionsOn=true;captionDelay=0;status.Text="Subtitles generated. Review them for accuracy: "+save.FileName;
            }finally{EndOperation();}
        }catch(Exception ex){if(!IsDisposed)Error(ex);}
    }
    /// <summary>
    /// Appends two support items to the last top-level menu after the window is shown. That menu is
    /// restyled because these items did not exist when ApplyStyle ran.
    /// </summary>
    protected override void OnShown(EventArgs e){
        base.OnShown(e);
        var help=(ToolStripMenuItem)menu.Items[menu.Items.Count-1];
        Item(help,"Support on PayPal",()=>Process.Start(new ProcessStartInfo("https://donate.example/paypal/jordanvale"){UseShellExecute=true}));
        Item(help,"Support on Venmo",()=>Process.Start(new ProcessStartInfo("https://donate.example/venmo/jordanvale"){UseShellExecute=true}));
        StyleMenu(help);
    }
}
