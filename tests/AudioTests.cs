/*
 * WaveOutput is fed by DiscPcm from a half-second file that Write builds, and each wait calls Pump
 * before reading Finished. One test follows Position through playback, pause, a seek and the end.
 * The other sets MOVIESEED_WAVE_DUMP so that what reaches the device is written to a file. That
 * file is then compared with the source samples halved by volume 50.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MovieSeeD.Tests;

public class AudioTests {
    const int Rate=8000;
    // An AVI-like file: three chunks of 16-bit mono samples (sample i = 10*i - 8000) behind junk, and its audio-index.bin.
    static short[] Write(out string source,out string index){
        string folder=Fixture.Temporary();source=Path.Combine(folder,"movie.avi");index=Path.Combine(folder,"audio-index.bin");
        // Rate/2 gives 4000 samples, half a second at 8000 Hz, running from -8000 up to
        // 10*3999-8000 = 31990, so every value fits a short.
        var samples=Enumerable.Range(0,Rate/2).Select(i=>(short)(10*i-8000)).ToArray();
        using var file=new BinaryWriter(File.Create(source));using var records=new BinaryWriter(File.Create(index));
        // The chunks hold 1000, 1234 and 1766 samples, 4000 in all.
        foreach(var (start,count) in new[]{(0,1000),(1000,1234),(2234,Rate/2-2234)}){
            // Each chunk follows 77 junk bytes. The index gets the 8-byte file position after the
            // junk and the chunk's 4-byte byte length count*2, so a reader has to follow the index
            // to skip the junk.
            file.Write(new byte[77]);records.Write(file.BaseStream.Position);records.Write(count*2);
            foreach(short sample in samples.Skip(start).Take(count))file.Write(sample);
        }
        return samples;
    }
    [Fact]
    public void PositionFollowsPlaybackPauseAndSeek(){
        Write(out string source,out string index);
        using var audio=new WaveOutput(new DiscPcm(source,index),1,Rate,16,0.5,1);
        audio.Seek(0,false);
        Thread.Sleep(200);audio.Pump();
        double playing=audio.Position;
        // After 200 ms of playing, the range 0.1 to 0.35 s leaves slack for timer and buffering
        // delays.
        Assert.InRange(playing,0.1,0.35);
        audio.Pause(true);double paused=audio.Position;Thread.Sleep(150);
        // While paused, Position may creep by at most 20 ms over the 150 ms sleep.
        Assert.InRange(audio.Position,paused-0.001,paused+0.02);
        audio.Seek(0.25,false);
        Assert.InRange(audio.Position,0.25,0.27);
        Assert.False(audio.Finished);
        // This polls for up to 2 s; the end position of about 0.5 s is 4000 samples / 8000 Hz.
        Assert.True(SpinWait.SpinUntil(()=>{audio.Pump();return audio.Finished;},2000));
        Assert.InRange(audio.Position,0.49,0.51);
    }
    [Fact]
    public void DeviceGetsTheSamplesScaledByTheVolume(){
        short[] samples=Write(out string source,out string index);
        string dump=Path.Combine(Fixture.Temporary(),"dump.raw");
        // The variable is cleared in finally so that no later WaveOutput dumps.
        Environment.SetEnvironmentVariable("MOVIESEED_WAVE_DUMP",dump);
        try{
            using var audio=new WaveOutput(new DiscPcm(source,index),1,Rate,16,0.5,2);
            // Seeking to 0.1 s skips Rate/10 = 800 samples, which the expected array mirrors with
            // Skip(Rate/10).
            audio.Volume(50);audio.Seek(0.1,false);
            Assert.True(SpinWait.SpinUntil(()=>{audio.Pump();return audio.Finished;},2000));
        }finally{Environment.SetEnvironmentVariable("MOVIESEED_WAVE_DUMP",null);}
        byte[] played=File.ReadAllBytes(dump);
        // Every sample is a multiple of 10, so s*0.5 is already whole; for example -7990 gives
        // -3995, and rounding never changes it.
        var expected=samples.Skip(Rate/10).Select(s=>(short)Math.Round(s*0.5)).ToArray();
        // The dump is read back as consecutive little-endian 16-bit pairs and must match exactly,
        // from 0.1 s to the end.
        Assert.Equal(expected,Enumerable.Range(0,played.Length/2).Select(i=>BitConverter.ToInt16(played,i*2)).ToArray());
    }
}
