#!/usr/bin/env python3
"""Stand-in for a MovieCD: writes OUTPUT-FOLDER/VIDEOS/video01.avi ... as MVI2 AVIs in the codec stand-in's
bitstream (the decoded bottom-up RGB555 frame), with 16-bit mono PCM audio and an idx1 index (every 10th frame a
key frame). Everything is computed from the video number v (1, 2, ...) and the frame number n:
- top half of frame n: RGB555 red = n % 32, green = n // 32 % 32, blue = v; bottom half: white (31, 31, 31);
- sound: a 440*v Hz sine (amplitude 8000) during even seconds (0-1, 2-3, ...), silence during odd seconds.
Usage: make_moviecd.py OUTPUT-FOLDER [--videos N] [--seconds S] [--width W] [--height H] [--fps F]"""
import argparse
import math
import os
import struct

RATE = 22050


def chunk(fourcc, data):
    return fourcc + struct.pack("<I", len(data)) + data + b"\0" * (len(data) & 1)


def frame(v, n, width, height):
    stride = (width * 2 + 3) & ~3
    top = struct.pack("<H", (n % 32) << 10 | (n // 32 % 32) << 5 | v % 32) * width
    bottom = struct.pack("<H", 0x7FFF) * width
    pad = b"\0" * (stride - width * 2)
    # rows bottom-up: the bottom half comes first
    return (bottom + pad) * (height - height // 2) + (top + pad) * (height // 2)


def video(v, frames, width, height, fps):
    per_frame = RATE // fps
    header = struct.pack("<IIIIIIIIII16x", 1000000 // fps, 0, 0, 0x10, frames, 0, 2, 0, width, height)
    vids = struct.pack("<4s4sIHHIIIIIIIIhhhh", b"vids", b"MVI2", 0, 0, 0, 0, 1, fps, 0, frames, 0, 0xFFFFFFFF, 0,
                       0, 0, width, height)
    bih = struct.pack("<IiiHH4sIiiII", 40, width, height, 1, 16, b"MVI2", ((width * 2 + 3) & ~3) * height, 0, 0, 0, 0)
    auds = struct.pack("<4s4sIHHIIIIIIIIhhhh", b"auds", b"\0\0\0\0", 0, 0, 0, 0, 2, RATE * 2, 0, frames * per_frame,
                       0, 0xFFFFFFFF, 2, 0, 0, 0, 0)
    wave = struct.pack("<HHIIHHH", 1, 1, RATE, RATE * 2, 2, 16, 0)
    hdrl = b"hdrl" + chunk(b"avih", header) + chunk(b"LIST", b"strl" + chunk(b"strh", vids) + chunk(b"strf", bih)) \
        + chunk(b"LIST", b"strl" + chunk(b"strh", auds) + chunk(b"strf", wave))
    movi, index = [b"movi"], []
    position = 4
    for n in range(frames):
        samples = range(n * per_frame, (n + 1) * per_frame)
        sound = struct.pack("<%dh" % per_frame, *(int(8000 * math.sin(2 * math.pi * 440 * v * i / RATE))
                                                  if i // RATE % 2 == 0 else 0 for i in samples))
        for fourcc, data, flags in ((b"00dc", frame(v, n, width, height), 0x10 if n % 10 == 0 else 0),
                                    (b"01wb", sound, 0x10)):
            movi.append(chunk(fourcc, data))
            index.append(struct.pack("<4sIII", fourcc, flags, position, len(data)))
            position += len(movi[-1])
    body = b"AVI " + chunk(b"LIST", hdrl) + chunk(b"LIST", b"".join(movi)) + chunk(b"idx1", b"".join(index))
    return b"RIFF" + struct.pack("<I", len(body)) + body


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("output")
    parser.add_argument("--videos", type=int, default=3)
    parser.add_argument("--seconds", type=int, default=4)
    parser.add_argument("--width", type=int, default=160)
    parser.add_argument("--height", type=int, default=120)
    parser.add_argument("--fps", type=int, default=15)
    args = parser.parse_args()
    os.makedirs(os.path.join(args.output, "VIDEOS"), exist_ok=True)
    for v in range(1, args.videos + 1):
        with open(os.path.join(args.output, "VIDEOS", "video%02d.avi" % v), "wb") as f:
            f.write(video(v, args.seconds * args.fps, args.width, args.height, args.fps))


if __name__ == "__main__":
    main()
