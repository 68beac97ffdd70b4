/*
 * Parses a subtitle file into timed cues and looks up the text showing at a given second. Load
 * scans for timing lines, takes the non-blank lines after each one as that cue's text with tags
 * stripped, and converts both stamps to seconds; At then returns the first cue whose span covers
 * the time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MovieSeeD;

// Cues of an SRT or WebVTT file.
sealed class CaptionTrack {
    /// <summary>
    /// Hours are optional and the fraction may follow a comma or a dot, so both SRT and WebVTT
    /// stamps match.
    /// </summary>
    static readonly Regex Timing=new Regex(@"^\s*((?:\d+:)?\d+:\d+[,.]\d+)\s*-->\s*((?:\d+:)?\d+:\d+[,.]\d+)");
    static readonly Regex Tag=new Regex(@"<[^>]*>");
    readonly List<(double start,double end,string text)> cues=new List<(double,double,string)>();

    public static CaptionTrack Load(string path){
        var track=new CaptionTrack();
        string[] lines=File.ReadAllLines(path,Encoding.UTF8);
        for(int i=0;i<lines.Length;i++){
            var timing=Timing.Match(lines[i]);
            if(!timing.Success)continue;
            var text=new List<string>();
            while(i+1<lines.Length&&lines[i+1].Trim().Length>0)text.Add(Tag.Replace(lines[++i],"").Trim());
            track.cues.Add((Seconds(timing.Groups[1].Value),Seconds(timing.Groups[2].Value),string.Join("\n",text)));
        }
        if(track.cues.Count==0)throw new InvalidDataException("No subtitle cues were found in "+Path.GetFileName(path)+".");
        return track;
    }
    static double Seconds(string stamp){
        string[] parts=stamp.Replace(',','.').Split(':');
        // Fields are folded left as base 60: 01:02:03,500 becomes 1, 2 and 3.5, giving
        // (1*60+2)*60+3.5 = 3723.5 seconds.
        return parts.Aggregate(0.0,(sum,part)=>sum*60+double.Parse(part,CultureInfo.InvariantCulture));
    }
    public string At(double seconds){
        // Start is inclusive and end exclusive; with no match the default tuple has null text,
        // which becomes an empty string.
        return cues.FirstOrDefault(c=>seconds>=c.start&&seconds<c.end).text??"";
    }
}
