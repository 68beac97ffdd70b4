"""Generates an SRT file offline with the user's own whisper.cpp executable and model.
Usage: generate_subtitles.py SOURCE WHISPER-CLI MODEL OUTPUT.srt --cancel FILE"""
import argparse
import os
import shutil
import subprocess
import sys
import tempfile
import time


class Failed(Exception):
    pass


def run(command, cancel, name):
    """Runs a tool, stopping it when the cancel file appears; its message becomes the error when it fails."""
    with tempfile.TemporaryFile("w+") as log:
        tool = subprocess.Popen(command, stdout=log, stderr=subprocess.STDOUT)
        while tool.poll() is None:
            if os.path.exists(cancel):
                tool.kill()
                tool.wait()
                raise Failed("Subtitle generation cancelled.")
            time.sleep(0.1)
        if tool.returncode != 0:
            log.seek(0)
            lines = [line.strip() for line in log.read().splitlines() if line.strip()]
            raise Failed("%s failed: %s" % (name, lines[-1] if lines else "exit code %d" % tool.returncode))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("source")
    parser.add_argument("whisper")
    parser.add_argument("model")
    parser.add_argument("output")
    parser.add_argument("--cancel", required=True)
    args = parser.parse_args()
    with tempfile.TemporaryDirectory() as temporary:
        print("PHASE Extracting the audio", flush=True)
        sound = os.path.join(temporary, "audio.wav")
        run(["ffmpeg", "-y", "-loglevel", "error", "-i", args.source, "-vn", "-ac", "1", "-ar", "16000",
             "-c:a", "pcm_s16le", sound], args.cancel, "ffmpeg")
        print("PHASE Recognising speech with whisper.cpp", flush=True)
        base = os.path.join(temporary, "subtitles")
        run([args.whisper, "-m", args.model, "-f", sound, "-osrt", "-of", base], args.cancel, "whisper.cpp")
        if not os.path.exists(base + ".srt"):
            raise Failed("whisper.cpp wrote no subtitles.")
        print("PHASE Saving " + os.path.basename(args.output), flush=True)
        shutil.move(base + ".srt", args.output)


if __name__ == "__main__":
    try:
        main()
    except (Failed, OSError) as error:
        print(str(error).replace("\n", " "), file=sys.stderr)
        sys.exit(1)
