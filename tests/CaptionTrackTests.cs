/*
 * These tests write small SRT and WebVTT files and load them with CaptionTrack.Load. They check
 * At(seconds) for text inside a cue, empty text between cues, and refusal of a file that has no
 * cues.
 */
using System.IO;
using Xunit;

namespace MovieSeeD.Tests;

public class CaptionTrackTests {
    static string Write(string extension,string text){
        string path=Path.Combine(Fixture.Temporary(),"captions"+extension);
        File.WriteAllText(path,text);return path;
    }
    [Fact]
    public void SrtCuesAreFoundAtAndBetweenTheirTimes(){
        // Markup tags are dropped and the two text lines are joined with a newline; 01:00:00 is
        // 3600 s, so 3601 falls inside "Later".
        var track=CaptionTrack.Load(Write(".srt","1\n00:00:01,000 --> 00:00:02,500\n<i>Hello</i>\nworld\n\n2\n01:00:00,000 --> 01:00:03,000\nLater\n"));
        Assert.Equal("Hello\nworld",track.At(1.0));
        // 2.6 s lies just past the first cue's 2.500 end.
        Assert.Equal("",track.At(2.6));
        Assert.Equal("Later",track.At(3601));
    }
    [Fact]
    public void WebVttCuesWithoutHoursAndWithSettingsAreRead(){
        // The timing is mm:ss.fff without hours, and a cue setting follows the end time.
        var track=CaptionTrack.Load(Write(".vtt","WEBVTT\n\n00:05.000 --> 00:06.000 align:start\n<c.yellow>Hi</c>\n"));
        Assert.Equal("Hi",track.At(5.5));
        Assert.Equal("",track.At(4.9));
    }
    [Fact]
    public void AFileWithoutCuesIsRefused(){
        Assert.Throws<InvalidDataException>(()=>CaptionTrack.Load(Write(".srt","just text\n")));
    }
}
