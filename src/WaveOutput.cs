/*
 * Plays PCM through eight native buffers of about a tenth of a second each, using no callback, so
 * the caller must keep calling Pump to refill the buffers the device has marked done. Seek resets
 * the device, sets the read position, refills the buffers while paused and then resumes. Position
 * adds the device's played byte count to the seek start. Speed changes only the sample rate
 * reported to the device, while all byte arithmetic uses the source rate, so positions stay in
 * source time.
 */
using System;
using System.Runtime.InteropServices;

namespace MovieSeeD;

// Plays an IPcmSource through winmm's waveOut functions. Pump polls the buffers' WHDR_DONE flag and refills them.
sealed class WaveOutput : IDisposable {
    /// <summary>
    /// Mirrors WAVEFORMATEX packed to 18 bytes; Size stays 0 for plain PCM.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,Pack=1)]
    struct WaveFormat { public short FormatTag,Channels; public int SamplesPerSec,AvgBytesPerSec; public short BlockAlign,BitsPerSample,Size; }
    [StructLayout(LayoutKind.Sequential)]
    struct WaveHeader { public IntPtr Data; public int BufferLength,BytesRecorded; public IntPtr User; public int Flags,Loops; public IntPtr Next,Reserved; }
    [StructLayout(LayoutKind.Sequential,Pack=1)]
    struct MmTime { public int Type,Bytes,Extra; }
    /// <summary>
    /// WaveMapper lets the system choose the device, and TimeBytes asks waveOutGetPosition for a
    /// byte count.
    /// </summary>
    const int WaveMapper=-1,WhdrDone=1,TimeBytes=4,BufferCount=8;
    [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr device,int id,ref WaveFormat format,IntPtr callback,IntPtr instance,int flags);
    [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr device,IntPtr header,int size);
    [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr device,IntPtr header,int size);
    [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr device,IntPtr header,int size);
    [DllImport("winmm.dll")] static extern int waveOutPause(IntPtr device);
    [DllImport("winmm.dll")] static extern int waveOutRestart(IntPtr device);
    [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr device);
    [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr device);
    [DllImport("winmm.dll")] static extern int waveOutGetPosition(IntPtr device,ref MmTime time,int size);

    static readonly int HeaderSize=Marshal.SizeOf(typeof(WaveHeader));
    /// <summary>
    /// The driver updates Flags in the unmanaged header, so fields are read and written there at
    /// these offsets instead of round-tripping the struct.
    /// </summary>
    static readonly int FlagsOffset=(int)Marshal.OffsetOf(typeof(WaveHeader),"Flags");
    static readonly int LengthOffset=(int)Marshal.OffsetOf(typeof(WaveHeader),"BufferLength");
    readonly IPcmSource pcm;
    readonly IntPtr device;
    readonly IntPtr[] headers=new IntPtr[BufferCount];
    readonly IntPtr[] data=new IntPtr[BufferCount];
    /// <summary>
    /// A prepared header that was never written lacks the done flag, so this array separates
    /// buffers truly in play from idle ones.
    /// </summary>
    readonly bool[] queued=new bool[BufferCount];
    readonly byte[] buffer;
    readonly int bits,blockAlign,byteRate;
    readonly long end;
    long read;
    int next;
    double start;
    double gain=1;
    bool exhausted;

    public WaveOutput(IPcmSource pcm,int channels,int rate,int bits,double duration,double speed){
        this.pcm=pcm;this.bits=bits;
        blockAlign=channels*bits/8;byteRate=rate*blockAlign;
        // Truncated to whole frames: 2.5 s at 22050 Hz with 4-byte frames is 55125 frames, or
        // 220500 bytes.
        end=(long)(duration*rate)*blockAlign;
        // At speed 1.5 a 22050 Hz source is opened at 33075 Hz, so frames play faster and pitch
        // rises.
        var format=new WaveFormat{FormatTag=1,Channels=(short)channels,SamplesPerSec=(int)Math.Round(rate*speed),BlockAlign=(short)blockAlign,BitsPerSample=(short)bits};
        format.AvgBytesPerSec=format.SamplesPerSec*blockAlign;
        int result=waveOutOpen(out device,WaveMapper,ref format,IntPtr.Zero,IntPtr.Zero,0);
        // The constructor failed, so no caller can dispose this object; the source is released
        // here.
        if(result!=0){pcm.Dispose();throw new InvalidOperationException("The sound device could not be opened (waveOut error "+result+").");}
        // 44100 Hz with 4-byte frames gives 176400/10 = 17640 bytes, or 4410 frames; at least one
        // frame is kept.
        buffer=new byte[Math.Max(1,byteRate/10/blockAlign)*blockAlign];
        for(int i=0;i<BufferCount;i++){
            data[i]=Marshal.AllocHGlobal(buffer.Length);headers[i]=Marshal.AllocHGlobal(HeaderSize);
            // Each header is prepared once here and reused for the object's lifetime.
            Marshal.StructureToPtr(new WaveHeader{Data=data[i],BufferLength=buffer.Length},headers[i],false);
            waveOutPrepareHeader(device,headers[i],HeaderSize);
        }
    }
    /// <summary>
    /// Clamps to 0–199 percent, giving a gain of 0 to 1.99.
    /// </summary>
    public void Volume(int percent){gain=Math.Max(0,Math.Min(199,percent))/100.0;}
    public double Position{get{
        var time=new MmTime{Type=TimeBytes};
        waveOutGetPosition(device,ref time,Marshal.SizeOf(typeof(MmTime)));
        // The device counts bytes from its last reset, so start restores the absolute time.
        return start+time.Bytes/(double)byteRate;
    }}
    public bool Finished{get{
        if(!exhausted)return false;
        for(int i=0;i<BufferCount;i++)if(Queued(i))return false;
        return true;
    }}
    bool Queued(int i)=>queued[i]&&(Marshal.ReadInt32(headers[i],FlagsOffset)&WhdrDone)==0;
    public void Seek(double seconds,bool paused){
        waveOutReset(device);
        for(int i=0;i<BufferCount;i++)queued[i]=false;
        // Negative times become 0, and the offset is cut to a whole frame and capped at end: 1.3 s
        // at 176400 bytes per second is 229320 bytes.
        next=0;read=Math.Min(end,(long)(Math.Max(0,seconds)*byteRate)/blockAlign*blockAlign);
        start=read/(double)byteRate;exhausted=false;
        // Pausing before filling keeps queued buffers silent until all are written; playback
        // resumes only when not paused.
        waveOutPause(device);
        Pump();
        if(!paused)waveOutRestart(device);
    }
    public void Pause(bool paused){if(paused)waveOutPause(device);else waveOutRestart(device);}
    public void Pump(){
        while(!exhausted){
            int i=next;
            // Buffers complete in ring order, so a busy buffer means the later ones are busy too.
            if(Queued(i))return;
            int wanted=(int)Math.Min(buffer.Length,end-read);
            int count=wanted>0?pcm.Read(read,buffer,wanted)/blockAlign*blockAlign:0;
            // A short read marks the source exhausted but still queues the final partial buffer.
            if(count<buffer.Length)exhausted=true;
            if(count==0){queued[i]=false;return;}
            read+=count;Scale(count);
            Marshal.Copy(buffer,0,data[i],count);
            Marshal.WriteInt32(headers[i],LengthOffset,count);
            // Clearing the done flag makes Queued report the buffer busy straight after the write.
            Marshal.WriteInt32(headers[i],FlagsOffset,Marshal.ReadInt32(headers[i],FlagsOffset)&~WhdrDone);
            waveOutWrite(device,headers[i],HeaderSize);queued[i]=true;next=(i+1)%BufferCount;
        }
    }
    void Scale(int count){
        // Unity gain leaves samples untouched. 16-bit samples are signed little-endian: 20000 at
        // gain 1.99 gives 39800, clamped to 32767. 8-bit samples are unsigned around 128: 200 at
        // gain 0.5 becomes 128+36 = 164.
        if(gain==1)return;
        if(bits==16)for(int i=0;i+1<count;i+=2){
            int value=(int)Math.Round((short)(buffer[i]|buffer[i+1]<<8)*gain);
            value=Math.Max(short.MinValue,Math.Min(short.MaxValue,value));
            buffer[i]=(byte)value;buffer[i+1]=(byte)(value>>8);
        }else if(bits==8)for(int i=0;i<count;i++)buffer[i]=(byte)Math.Max(0,Math.Min(255,128+(int)Math.Round((buffer[i]-128)*gain)));
    }
    public void Dispose(){
        // Reset returns every queued buffer to the application, which must happen before the
        // headers are unprepared and their memory freed.
        waveOutReset(device);
        for(int i=0;i<BufferCount;i++){
            waveOutUnprepareHeader(device,headers[i],HeaderSize);
            Marshal.FreeHGlobal(headers[i]);Marshal.FreeHGlobal(data[i]);
        }
        waveOutClose(device);
        pcm.Dispose();
    }
}
