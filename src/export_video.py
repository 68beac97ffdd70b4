"""Converts a MovieCD AVI, or with --disc a whole disc folder, to MP4 (H.264 or H.265, AAC) or AVI (MJPEG, PCM)
with ffmpeg. Usage: export_video.py INPUT CODEC OUTPUT --cancel FILE [--overwrite] --format h264|h265|avi [--disc]"""
import argparse
import os
import subprocess
import sys
import tempfile
import time
import wave

from avi_codec import Avi, AviError, Decoder

FORMATS = {
    "h264": ["-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-f", "mp4"],
    "h265": ["-c:v", "libx265", "-pix_fmt", "yuv420p", "-tag:v", "hvc1", "-c:a", "aac", "-f", "mp4"],
    "avi": ["-c:v", "mjpeg", "-q:v", "3", "-pix_fmt", "yuvj420p", "-f", "avi"],
}


class Cancelled(Exception):
    pass


def disc_videos(folder):
    """The disc's videos as Player's DiscVideos takes them: *.avi in the root and in VIDEOS, in name order."""
    found = {}
    for directory in (folder, os.path.join(folder, "VIDEOS")):
        if os.path.isdir(directory):
            for name in os.listdir(directory):
                path = os.path.join(directory, name)
                if name.lower().endswith(".avi") and os.path.isfile(path):
                    found.setdefault(path.lower(), path)
    return sorted(found.values(), key=str.lower)


def convert(args, videos, partial):
    print("PHASE Reading %d video%s" % (len(videos), "" if len(videos) == 1 else "s"), flush=True)
    avis = [Avi(path) for path in videos]
    first = avis[0]
    for avi in avis[1:]:
        if (avi.width, avi.height) != (first.width, first.height) or \
                (avi.channels, avi.rate, avi.bits) != (first.channels, first.rate, first.bits):
            raise AviError("%s differs in picture size or audio format from %s; convert it on its own."
                           % (os.path.basename(avi.path), os.path.basename(first.path)))
    total = sum(len(avi.video) for avi in avis)
    with tempfile.TemporaryDirectory() as temporary:
        sound = os.path.join(temporary, "audio.wav")
        with wave.open(sound, "wb") as out:
            out.setnchannels(first.channels)
            out.setsampwidth(first.bits // 8)
            out.setframerate(first.rate)
            for avi in avis:
                with open(avi.path, "rb") as f:
                    for offset, size in avi.audio:
                        f.seek(offset)
                        out.writeframesraw(f.read(size))
        audio_codec = ["-c:a", "pcm_u8" if first.bits == 8 else "pcm_s16le"] if args.format == "avi" else []
        log = tempfile.TemporaryFile("w+")  # outside the temporary folder, which is removed while it is open
        ffmpeg = subprocess.Popen(
            ["ffmpeg", "-y", "-loglevel", "error", "-f", "rawvideo", "-pix_fmt", "rgb555le",
             "-s", "%dx%d" % (first.width, first.height), "-r", repr(float(first.fps)), "-i", "pipe:0", "-i", sound,
             "-map", "0:v", "-map", "1:a"] + FORMATS[args.format] + audio_codec + [partial],
            stdin=subprocess.PIPE, stderr=log)
        try:
            done, started, shown = 0, time.time(), 0
            stride, row = (first.width * 2 + 3) & ~3, first.width * 2
            for number, avi in enumerate(avis, 1):
                print("PHASE Converting %s (%d of %d)" % (os.path.basename(avi.path), number, len(avis)), flush=True)
                decoder = Decoder(args.codec, avi)
                for n in range(len(avi.video)):
                    if os.path.exists(args.cancel):
                        raise Cancelled()
                    frame = decoder.decode(n)
                    ffmpeg.stdin.write(b"".join(frame[y * stride:y * stride + row] for y in range(avi.height - 1, -1, -1)))
                    done += 1
                    if time.time() - shown >= 0.5 or done == total:
                        shown = time.time()
                        print("PROGRESS %d/%d %.1f fps" % (done, total, done / max(0.001, shown - started)), flush=True)
                decoder.close()
            print("PHASE Finishing " + os.path.basename(args.output), flush=True)
            ffmpeg.stdin.close()
            while ffmpeg.poll() is None:
                if os.path.exists(args.cancel):
                    raise Cancelled()
                time.sleep(0.1)
        except BrokenPipeError:
            ffmpeg.wait()
        finally:
            if ffmpeg.poll() is None:
                ffmpeg.kill()
                ffmpeg.wait()
        if ffmpeg.returncode != 0:
            log.seek(0)
            raise AviError("ffmpeg failed: " + " ".join(log.read().split()[-40:]))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("input")
    parser.add_argument("codec")
    parser.add_argument("output")
    parser.add_argument("--cancel", required=True)
    parser.add_argument("--overwrite", action="store_true")
    parser.add_argument("--format", choices=sorted(FORMATS), default="h264")
    parser.add_argument("--disc", action="store_true")
    args = parser.parse_args()
    videos = disc_videos(args.input) if args.disc else [args.input]
    if not videos:
        raise AviError("No AVI movie was found in the disc root or VIDEOS folder.")
    if os.path.exists(args.output) and not args.overwrite:
        raise AviError("%s exists already." % args.output)
    partial = args.output + ".part"
    try:
        convert(args, videos, partial)
        os.replace(partial, args.output)
    finally:
        if os.path.exists(partial):
            os.remove(partial)


if __name__ == "__main__":
    try:
        main()
    except Cancelled:
        print("Conversion cancelled; the unfinished file was removed.", file=sys.stderr)
        sys.exit(1)
    except (AviError, OSError, ValueError) as error:
        print(str(error).replace("\n", " "), file=sys.stderr)
        sys.exit(1)
