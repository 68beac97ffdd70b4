/*
 * Decompresses members of a fixed-layout archive with a bit-level LZ77 decoder and writes them as
 * files to a directory. Main checks the header, walks the directory records and calls Expand for
 * each member. Expand reads through one Bits cursor and two Codes prefix-code tables built from
 * fixed code-length lists. All members are expanded in memory before any file is written, so a bad
 * record aborts with nothing written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class DiscExtract
{
    /// <summary>
    /// Code lengths for the 16 length groups; Codes turns symbol 0 into the pattern "11" and symbol
    /// 1 into "101".
    /// </summary>
    private static Codes LengthCodes()
    {
        return new Codes(new[] { 2, 3, 3, 3, 4, 4, 4, 5, 5, 5, 5, 6, 6, 6, 7, 7 });
    }

    /// <summary>
    /// Code lengths for the 64 high parts of a distance: one of 2 bits, two of 4, four of 5,
    /// fifteen of 6, twenty-six of 7 and sixteen of 8.
    /// </summary>
    private static Codes DistanceCodes()
    {
        int[] l = new int[64];
        l[0]=2; l[1]=4; l[2]=4;
        for (int i=3; i<7; i++) l[i]=5;
        for (int i=7; i<22; i++) l[i]=6;
        for (int i=22; i<48; i++) l[i]=7;
        for (int i=48; i<64; i++) l[i]=8;
        return new Codes(l);
    }

    public static byte[] Expand(byte[] data, int offset, int packed, int size)
    {
        // Bounds are checked before allocating output. Packed must hold at least the two header
        // bytes, and the long cast keeps offset + packed from wrapping.
        if (size < 0 || size > 16777216 || offset < 0 || packed < 2 || (long)offset + packed > data.Length)
            throw new InvalidDataException("Archive member bounds");
        Bits bits = new Bits(data, offset, packed);
        if (bits.Read(8) != 0) throw new NotSupportedException("Only binary DCL literals are supported");
        // Number of raw low distance bits, so only 4, 5 or 6.
        int dict = bits.Read(8);
        if (dict < 4 || dict > 6) throw new InvalidDataException("Invalid dictionary size");
        Codes lengths = LengthCodes();
        Codes distances = DistanceCodes();
        // Groups above 7 add group-7 raw bits: group 9 gives 12 plus 2 bits, so 12..15, and group
        // 15 gives 264 plus 8 bits, up to 519.
        int[] lengthBases = new[] { 3, 2, 4, 5, 6, 7, 8, 9, 10, 12, 16, 24, 40, 72, 136, 264 };
        byte[] output = new byte[size];
        int outPos = 0;
        while (true)
        {
            // A 0 flag bit introduces an 8-bit literal; a 1 bit introduces a length/distance pair.
            if (bits.Read(1) == 0)
            {
                if (outPos == size) throw new InvalidDataException("Literal exceeds output size");
                output[outPos++] = (byte)bits.Read(8);
                continue;
            }
            int group = lengths.Read(bits);
            int length = lengthBases[group] + bits.Read(Math.Max(0, group - 7));
            // 519 is reachable only as group 15 with all extra bits set, and it marks the end of
            // the stream, so no distance follows it.
            if (length == 519) break;
            // Two-byte matches use 2 low bits, longer ones use dict bits. With dict 6, a high code
            // of 1 and low bits 5 give (1 << 6) + 5 + 1 = 70.
            int distanceExtra = length == 2 ? 2 : dict;
            int distance = (distances.Read(bits) << distanceExtra) + bits.Read(distanceExtra) + 1;
            if (distance > outPos || length > size - outPos)
                throw new InvalidDataException("Invalid back reference");
            // Copying one byte at a time lets an overlapping match repeat recent output: after
            // "AI", distance 2 and length 5 append "AIAIA".
            for (int i = 0; i < length; i++) { output[outPos] = output[outPos - distance]; outPos++; }
        }
        if (outPos != size) throw new InvalidDataException("Decompressed length mismatch");
        return output;
    }

    /// <summary>
    /// Rejects values above int.MaxValue so offsets and sizes stay non-negative ints.
    /// </summary>
    private static int U32(byte[] b, int p)
    {
        uint v = BitConverter.ToUInt32(b, p);
        if (v > int.MaxValue) throw new InvalidDataException("Integer overflow");
        return (int)v;
    }

    /// <summary>
    /// Exit code 0 means success, 2 a wrong argument count, and 1 any exception, whose message goes
    /// to standard error.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "--test")
            {
                byte[] test = new byte[] { 0, 4, 0x82, 0x24, 0x25, 0x8f, 0x80, 0x7f };
                string got = Encoding.ASCII.GetString(Expand(test, 0, test.Length, 13));
                if (got != "AIAIAIAIAIAIA") throw new Exception("DCL known vector failed");
                bool failed = false;
                // Only three bytes are readable, so decoding must run out of stream and throw.
                try { Expand(test, 0, 3, 13); } catch (InvalidDataException) { failed = true; }
                if (!failed) throw new Exception("Truncation test failed");
                Console.WriteLine("Known vector and truncation tests passed");
                return 0;
            }
            if (args.Length != 2) { Console.Error.WriteLine("DiscExtract archive output-directory"); return 2; }
            FileInfo info = new FileInfo(args[0]);
            // The size is checked before the file is read into memory, and the 64-byte minimum
            // covers the fixed header reads below.
            if (info.Length < 64 || info.Length > 32L * 1024 * 1024) throw new InvalidDataException("Archive size limit");
            byte[] archive = File.ReadAllBytes(args[0]);
            byte[] magic = new byte[] { 0x13, 0x5d, 0x65, 0x8c, 0x3a, 0x01, 0x02, 0x00 };
            for (int m = 0; m < magic.Length; m++)
            {
                if (archive[m] != magic[m])
                    throw new InvalidDataException("Not the supported InstallShield 3 archive");
            }
            int directory = U32(archive, 51);
            int count = BitConverter.ToUInt16(archive, 12);
            if (count < 1 || count > 256 || directory < 64 || directory >= archive.Length)
                throw new InvalidDataException("Archive directory bounds");
            List<KeyValuePair<string, byte[]>> extracted = new List<KeyValuePair<string, byte[]>>();
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            for (int i = 0; i < count; i++)
            {
                // Each record is a 30-byte fixed part plus its name. Because its length is at
                // least 30, the loop always moves forward.
                if (directory > archive.Length - 30) throw new InvalidDataException("Truncated file record");
                int length = BitConverter.ToUInt16(archive, directory + 23);
                int nameLength = archive[directory + 29];
                if (length < 30 + nameLength || directory > archive.Length - length)
                    throw new InvalidDataException("File record bounds");
                string name = Encoding.ASCII.GetString(archive, directory + 30, nameLength).TrimEnd('\0');
                // A name must be a bare file name, and the case-insensitive set rejects duplicates
                // such as a.txt and A.TXT.
                if (name.Length == 0 || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    name == "." || name == ".." || !names.Add(name)) throw new InvalidDataException("Unsafe or duplicate archive name");
                int unpacked = U32(archive, directory + 3);
                int packed = U32(archive, directory + 7);
                int data = U32(archive, directory + 11);
                total += unpacked;
                // This caps the running total across members; Expand caps each member separately.
                if (total > 64L * 1024 * 1024) throw new InvalidDataException("Total extraction size limit");
                byte[] member = Expand(archive, data, packed, unpacked);
                extracted.Add(new KeyValuePair<string, byte[]>(name, member));
                directory += length;
            }
            string root = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(root);
            // Every target is checked before any is written, and FileMode.CreateNew still refuses
            // a file that appears in between.
            foreach (KeyValuePair<string, byte[]> item in extracted)
            {
                if (File.Exists(Path.Combine(root, item.Key))) throw new IOException("Refusing to overwrite " + item.Key);
            }
            foreach (KeyValuePair<string, byte[]> item in extracted)
            {
                using (FileStream stream = new FileStream(Path.Combine(root, item.Key), FileMode.CreateNew, FileAccess.Write))
                    stream.Write(item.Value, 0, item.Value.Length);
                Console.WriteLine(item.Key + "\t" + item.Value.Length);
            }
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Bit cursor: pos is the current byte and bit is the next bit in it, read lowest bit first.
    /// </summary>
    private sealed class Bits
    {
        private readonly byte[] data;
        private readonly int end;
        private int pos, bit;
        public Bits(byte[] d, int offset, int length) { data = d; pos = offset; end = checked(offset + length); }
        /// <summary>
        /// The first bit read lands in bit 0 of the result, so Read(3) at the start of byte 0x06
        /// returns 6.
        /// </summary>
        public int Read(int count)
        {
            int r = 0;
            for (int i = 0; i < count; i++)
            {
                if (pos >= end) throw new InvalidDataException("Truncated compressed stream");
                r |= ((data[pos] >> bit) & 1) << i;
                bit++;
                if (bit == 8) { bit = 0; pos++; }
            }
            return r;
        }
    }

    /// <summary>
    /// Maps bit strings to symbols, with the first bit read as the leftmost character.
    /// </summary>
    private sealed class Codes
    {
        private readonly Dictionary<string, int> values = new Dictionary<string, int>();
        /// <summary>
        /// Symbols are taken by increasing length, then by index. Each gets the previous code plus
        /// one, shifted left by the length increase, and is stored with every bit inverted. For
        /// lengths {2,3,3} the codes 00, 010 and 011 are stored as "11", "101" and "100".
        /// </summary>
        public Codes(int[] lengths)
        {
            int code = 0, previous = 0;
            for (int length = 1; length <= 13; length++)
            {
                for (int symbol = 0; symbol < lengths.Length; symbol++)
                {
                    if (lengths[symbol] != length) continue;
                    code <<= (length - previous);
                    string pattern = Convert.ToString((1 << length) - 1 ^ code, 2).PadLeft(length, '0');
                    values.Add(pattern, symbol);
                    code++;
                    previous = length;
                }
            }
        }
        /// <summary>
        /// Reads one bit at a time and returns at the first match; these canonical codes are
        /// prefix-free, so at most one prefix can match.
        /// </summary>
        public int Read(Bits bits)
        {
            string prefix = "";
            for (int i = 0; i < 13; i++)
            {
                prefix += bits.Read(1) == 0 ? "0" : "1";
                int value;
                if (values.TryGetValue(prefix, out value)) return value;
            }
            throw new InvalidDataException("Invalid prefix code");
        }
    }
}
