/*
 * Presents a file's audio chunks as one continuous byte range by loading an index of chunk offsets
 * and lengths, then maps any position in that range back to file offsets, reading across chunk
 * boundaries as needed.
 */
using System;
using System.IO;

namespace MovieSeeD;

// The PCM audio stream of an AVI, read through the audio-index.bin that stream_video.py writes:
// one record per audio chunk, int64 file offset and int32 length, little-endian.
sealed class DiscPcm : IPcmSource {
    readonly FileStream file;
    readonly long[] offsets;
    readonly int[] lengths;
    readonly long[] starts;

    public DiscPcm(string source,string indexPath){
        byte[] records=File.ReadAllBytes(indexPath);
        // Each record is 12 bytes, and trailing bytes short of a full record are ignored.
        int count=records.Length/12;
        offsets=new long[count];lengths=new int[count];starts=new long[count+1];
        for(int i=0;i<count;i++){
            offsets[i]=BitConverter.ToInt64(records,i*12);lengths[i]=BitConverter.ToInt32(records,i*12+8);
            // starts holds running totals with one more entry than there are chunks, so starts[i]
            // is where chunk i begins in the stream.
            starts[i+1]=starts[i]+lengths[i];
        }
        file=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
    }
    public int Read(long position,byte[] buffer,int length){
        int chunk=Array.BinarySearch(starts,position);
        // A miss returns the complement of the next larger entry, so subtracting one picks the
        // chunk holding the position: lengths 100 and 100 give starts 0, 100, 200, and position
        // 150 lands in chunk 1 at offset 50.
        if(chunk<0)chunk=~chunk-1;
        int done=0;
        for(;chunk>=0&&chunk<lengths.Length&&done<length;chunk++){
            long inside=position+done-starts[chunk];
            int count=(int)Math.Min(length-done,lengths[chunk]-inside);
            if(count<=0)continue;
            file.Position=offsets[chunk]+inside;
            int read=file.Read(buffer,done,count);
            done+=read;
            // A short file read ends the loop, and a position at or past the total returns 0.
            if(read<count)break;
        }
        return done;
    }
    public void Dispose(){file.Dispose();}
}
