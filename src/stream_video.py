"""Decodes a MovieCD AVI into Player's session folder: audio-index.bin, the frames.bin ring with its frames.idx,
and stream.ini last. Usage: stream_video.py SOURCE CODEC SESSION --first N"""
import argparse
import os
import struct
import sys
import time

from avi_codec import Avi, AviError, Decoder

RING_SECONDS = 8


def write_ini(path, values):
    with open(path + ".tmp", "w") as f:
        f.write("".join("%s=%s\n" % item for item in values.items()))
    os.replace(path + ".tmp", path)


def position(session, default):
    try:
        with open(os.path.join(session, "position.bin"), "rb") as f:
            return struct.unpack("<i", f.read(4))[0]
    except (OSError, struct.error):
        return default


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("source")
    parser.add_argument("codec")
    parser.add_argument("session")
    parser.add_argument("--first", type=int, default=0)
    args = parser.parse_args()
    avi = Avi(args.source)
    total = len(avi.video)
    first = max(0, min(total - 1, args.first))
    capacity = max(4, min(total, int(avi.fps * RING_SECONDS)))
    with open(os.path.join(args.session, "audio-index.bin"), "wb") as f:
        f.write(b"".join(struct.pack("<qi", offset, size) for offset, size in avi.audio))
    frames = open(os.path.join(args.session, "frames.bin"), "wb", buffering=0)
    frames.truncate(capacity * avi.frame_size)
    index = open(os.path.join(args.session, "frames.idx"), "wb", buffering=0)
    index.write(struct.pack("<%di" % capacity, *[-1] * capacity))
    decoder = Decoder(args.codec, avi)
    write_ini(os.path.join(args.session, "stream.ini"), {
        "width": avi.width, "height": avi.height, "fps": repr(float(avi.fps)), "total": total, "capacity": capacity,
        "frame_size": avi.frame_size, "channels": avi.channels, "rate": avi.rate, "bits": avi.bits})
    for n in range(max(k for k in avi.keys if k <= first), total):
        output = decoder.decode(n)
        if n < first:
            continue
        while n - position(args.session, first) > capacity // 2:
            time.sleep(0.02)
        slot = n % capacity
        index.seek(slot * 4)
        index.write(struct.pack("<i", -1))
        frames.seek(slot * avi.frame_size)
        frames.write(output)
        index.seek(slot * 4)
        index.write(struct.pack("<i", n))
    decoder.close()


if __name__ == "__main__":
    try:
        main()
    except (AviError, OSError, ValueError, struct.error) as error:
        print(str(error).replace("\n", " "), file=sys.stderr)
        sys.exit(1)
