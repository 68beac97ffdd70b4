"""Reading MovieCD AVIs and decoding their video through the imported Video for Windows codec.
Shared by stream_video.py and export_video.py."""
import ctypes
import struct

DRV_LOAD, DRV_ENABLE, DRV_OPEN, DRV_CLOSE, DRV_DISABLE, DRV_FREE = 1, 2, 3, 4, 5, 6
ICM_DECOMPRESS_BEGIN, ICM_DECOMPRESS, ICM_DECOMPRESS_END = 0x400C, 0x400D, 0x400E
ICMODE_DECOMPRESS = 2
ICDECOMPRESS_NOTKEYFRAME = 0x08000000
AVIIF_KEYFRAME = 0x10


class AviError(Exception):
    pass


class Avi:
    """The streams of an AVI file: video chunks (offset, size), key frames, and PCM audio chunks."""

    def __init__(self, path):
        self.path = path
        self.video = []
        self.audio = []
        self.keys = set()
        self.streams = []
        with open(path, "rb") as f:
            f.seek(0, 2)
            self.length = f.tell()
            f.seek(0)
            riff = f.read(12)
            if len(riff) < 12 or riff[:4] != b"RIFF" or riff[8:12] != b"AVI ":
                raise AviError("%s is not an AVI file." % path)
            index = b""
            for fourcc, start, size in self._chunks(f, 12, min(self.length, 8 + struct.unpack_from("<I", riff, 4)[0])):
                f.seek(start)
                kind = f.read(4)
                if fourcc == b"LIST" and kind == b"hdrl":
                    self._header(f, start + 4, start + size)
                elif fourcc == b"LIST" and kind == b"movi":
                    self._movi(f, start + 4, start + size)
                elif fourcc == b"idx1":
                    index = kind + f.read(size - 4)
        video = [s for s in self.streams if s[0] == b"vids"]
        audio = [s for s in self.streams if s[0] == b"auds" and len(s[2]) >= 16 and struct.unpack_from("<H", s[2])[0] == 1]
        if not video or not audio:
            raise AviError("%s has no %s stream." % (path, "video" if not video else "PCM audio"))
        _, self.handler, self.format, scale, rate, self.video_id = video[0]
        self.fps = rate / scale if scale else 0
        self.width, height = struct.unpack_from("<ii", self.format, 4)
        self.height = abs(height)
        self.channels, self.rate, _, _, self.bits = struct.unpack_from("<HIIHH", audio[0][2], 2)
        if self.fps <= 0 or self.width < 1 or self.height < 1 or self.channels < 1 or self.bits not in (8, 16):
            raise AviError("%s has an unsupported stream format." % path)
        self.video = [(o, s) for ck, o, s in self.video if ck[:2] == self.video_id]
        self.audio = [(o, s) for ck, o, s in self.audio if ck[:2] == audio[0][5]]
        if not self.video:
            raise AviError("%s holds no video frames." % path)
        if index:
            entries = [struct.unpack_from("<4sI", index, i) for i in range(0, len(index) - 15, 16)]
            video_entries = [flags for ck, flags in entries if ck[:2] == self.video_id and ck[2:] in (b"dc", b"db")]
            self.keys = {n for n, flags in enumerate(video_entries) if flags & AVIIF_KEYFRAME}
        self.keys.add(0)
        self.frame_size = ((self.width * 2 + 3) & ~3) * self.height

    def _chunks(self, f, position, end):
        while position + 8 <= end:
            f.seek(position)
            fourcc, size = struct.unpack("<4sI", f.read(8))
            if position + 8 + size > self.length:
                raise AviError("%s is truncated." % self.path)
            yield fourcc, position + 8, size
            position += 8 + size + (size & 1)

    def _header(self, f, start, end):
        for fourcc, position, size in self._chunks(f, start, end):
            f.seek(position)
            if fourcc != b"LIST" or f.read(4) != b"strl":
                continue
            parts = {}
            for kind, inner, length in self._chunks(f, position + 4, position + size):
                f.seek(inner)
                parts[kind] = f.read(length)
            header, fmt = parts.get(b"strh", b""), parts.get(b"strf", b"")
            if len(header) >= 28:
                scale, rate = struct.unpack_from("<II", header, 20)
                self.streams.append((header[:4], header[4:8], fmt, scale, rate, b"%02d" % len(self.streams)))

    def _movi(self, f, start, end):
        for fourcc, position, size in self._chunks(f, start, end):
            if fourcc == b"LIST":
                f.seek(position)
                if f.read(4) == b"rec ":
                    self._movi(f, position + 4, position + size)
            elif fourcc[2:] in (b"dc", b"db"):
                self.video.append((fourcc, position, size))
            elif fourcc[2:] == b"wb":
                self.audio.append((fourcc, position, size))


class BitmapHeader(ctypes.Structure):
    _fields_ = [("size", ctypes.c_uint32), ("width", ctypes.c_int32), ("height", ctypes.c_int32),
                ("planes", ctypes.c_uint16), ("bits", ctypes.c_uint16), ("compression", ctypes.c_uint32),
                ("image_size", ctypes.c_uint32), ("x_per_meter", ctypes.c_int32), ("y_per_meter", ctypes.c_int32),
                ("used", ctypes.c_uint32), ("important", ctypes.c_uint32)]


class IcOpen(ctypes.Structure):
    _fields_ = [("size", ctypes.c_uint32), ("type", ctypes.c_uint32), ("handler", ctypes.c_uint32),
                ("version", ctypes.c_uint32), ("flags", ctypes.c_uint32), ("error", ctypes.c_ssize_t),
                ("reserved1", ctypes.c_void_p), ("reserved2", ctypes.c_void_p), ("dev_node", ctypes.c_uint32)]


class IcDecompress(ctypes.Structure):
    _fields_ = [("flags", ctypes.c_uint32), ("input_format", ctypes.c_void_p), ("input", ctypes.c_void_p),
                ("output_format", ctypes.c_void_p), ("output", ctypes.c_void_p), ("ckid", ctypes.c_uint32)]


class Decoder:
    """Decodes an Avi's video chunks to bottom-up RGB555 frames through the codec's DriverProc."""

    def __init__(self, codec, avi):
        self.avi = avi
        library = getattr(ctypes, "WinDLL", ctypes.CDLL)(codec)
        self.proc = library.DriverProc
        self.proc.restype = ctypes.c_ssize_t
        self.proc.argtypes = [ctypes.c_size_t, ctypes.c_void_p, ctypes.c_uint, ctypes.c_ssize_t, ctypes.c_ssize_t]
        self.file = open(avi.path, "rb")
        self.id = 0
        self.send(0, DRV_LOAD)
        self.send(0, DRV_ENABLE)
        self.open = IcOpen(ctypes.sizeof(IcOpen), struct.unpack("<I", b"vidc")[0], struct.unpack("<I", avi.handler)[0],
                           0, ICMODE_DECOMPRESS)
        self.id = self.send(0, DRV_OPEN, 0, ctypes.addressof(self.open))
        if not self.id:
            raise AviError("The codec refused to open the %s video." % avi.handler.decode("ascii", "replace"))
        self.input_format = ctypes.create_string_buffer(avi.format, max(len(avi.format), ctypes.sizeof(BitmapHeader)))
        self.input_header = BitmapHeader.from_buffer(self.input_format)
        self.output_format = BitmapHeader(ctypes.sizeof(BitmapHeader), avi.width, avi.height, 1, 16, 0, avi.frame_size)
        self.output = ctypes.create_string_buffer(avi.frame_size)
        self.input = ctypes.create_string_buffer(max([size for _, size in avi.video] + [1]))
        self.check(self.send(self.id, ICM_DECOMPRESS_BEGIN, ctypes.addressof(self.input_format), ctypes.addressof(self.output_format)))

    def send(self, driver_id, message, p1=0, p2=0):
        return self.proc(driver_id, 1, message, p1, p2)

    @staticmethod
    def check(result):
        if result != 0:
            raise AviError("The codec could not decode this video (error %d)." % result)

    def decode(self, n):
        """Decodes frame n (frames must come in order from a key frame) and returns the codec's output buffer."""
        offset, size = self.avi.video[n]
        if size:
            self.file.seek(offset)
            ctypes.memmove(self.input, self.file.read(size), size)
            self.input_header.image_size = size
            request = IcDecompress(0 if n in self.avi.keys else ICDECOMPRESS_NOTKEYFRAME, ctypes.addressof(self.input_format),
                                   ctypes.addressof(self.input), ctypes.addressof(self.output_format),
                                   ctypes.addressof(self.output), struct.unpack("<I", self.avi.video_id + b"dc")[0])
            self.check(self.send(self.id, ICM_DECOMPRESS, ctypes.addressof(request), ctypes.sizeof(request)))
        return self.output.raw

    def close(self):
        self.send(self.id, ICM_DECOMPRESS_END)
        self.send(self.id, DRV_CLOSE)
        self.send(0, DRV_DISABLE)
        self.send(0, DRV_FREE)
        self.file.close()
