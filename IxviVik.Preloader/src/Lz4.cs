/*
 * Packs and unpacks the LZ4 block format. Encode hashes the four bytes at each position into a
 * per-thread table of last positions; when the remembered position is within 65535 bytes and
 * really matches, it extends the match and has Sequence emit the pending literals plus the match,
 * and it ends with a literals-only sequence for the tail. Decode walks the tokens and checks every
 * literal run, offset and match length against both buffers before copying, so bad input throws
 * instead of writing out of range.
 */
using System;
using System.IO;

namespace IxviVik.Preloader;

/// The LZ4 block format (what Unity writes with LZ4 and LZ4HC): a greedy
/// encoder and a checked decoder.
internal static class Lz4
{
    private const int MinMatch = 4;
    private const int LastLiterals = 5;
    /// <summary>
    /// No match starts in the last 12 bytes, and a match ends at least 5 bytes before the end, so
    /// every block ends with literals as the format requires.
    /// </summary>
    private const int MatchLimit = 12;
    private const int HashBits = 16;
    private const int MaxDistance = 0xffff;

    /// <summary>
    /// One table per thread, so encodes on different threads don't share it; each Encode clears it
    /// first.
    /// </summary>
    [System.ThreadStatic] private static int[] _table;

    /// <summary>
    /// The worst case for input that doesn't compress: all literals, one extra length byte per 255
    /// of them, and room for the token.
    /// </summary>
    public static int MaxPackedSize(int length) => length + (length / 255) + 16;

    public static int Encode(byte[] src, int length, byte[] dst)
    {
        int[] table = _table ?? (_table = new int[1 << HashBits]);
        System.Array.Clear(table, 0, table.Length);
        int position = 0, anchor = 0, output = 0, last = length - MatchLimit;
        while (position < last)
        {
            uint value = U32(src, position);
            int h = (int)((value * 0x9e3779b1u) >> (32 - HashBits));
            // Slots hold position + 1, so a cleared slot reads back as -1, meaning no candidate.
            int candidate = table[h] - 1;
            table[h] = position + 1;
            // Different values can share a hash slot, so the four bytes are compared again before
            // a match is taken.
            if (candidate < 0 || position - candidate > MaxDistance || U32(src, candidate) != value)
            {
                position++;
                continue;
            }
            int matchLength = MinMatch;
            int limit = length - LastLiterals - position;
            while (matchLength < limit && src[candidate + matchLength] == src[position + matchLength])
                matchLength++;
            output = Sequence(src, anchor, position - anchor, dst, output, position - candidate, matchLength);
            position += matchLength;
            anchor = position;
        }
        return Sequence(src, anchor, length - anchor, dst, output, 0, 0);
    }

    private static int Sequence(byte[] src, int from, int literals, byte[] dst, int d, int distance, int matchLength)
    {
        int encodedMatch = matchLength - MinMatch;
        // With 20 literals and a 10 byte match the token is 0xF6 (15 << 4 | 6), followed by one
        // length byte of 5 for the literals.
        dst[d++] = (byte)((System.Math.Min(literals, 15) << 4) | (matchLength == 0 ? 0 : System.Math.Min(encodedMatch, 15)));
        if (literals >= 15) d = Length(dst, d, literals - 15);
        System.Buffer.BlockCopy(src, from, dst, d, literals);
        d += literals;
        if (matchLength == 0) return d;
        dst[d++] = (byte)distance;
        dst[d++] = (byte)(distance >> 8);
        if (encodedMatch >= 15) d = Length(dst, d, encodedMatch - 15);
        return d;
    }

    private static int Length(byte[] dst, int d, int value)
    {
        // A length is written as bytes of 255 and then the rest: 300 becomes 255, 45.
        for (; value >= 255; value -= 255) dst[d++] = 255;
        dst[d++] = (byte)value;
        return d;
    }

    private static uint U32(byte[] b, int i) => (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24));

    /// Unpack srcLength bytes of src into dst, at most dstLength bytes; returns
    /// the unpacked length.
    public static int Decode(byte[] src, int srcLength, byte[] dst, int dstLength)
    {
        int s = 0, d = 0;
        while (s < srcLength)
        {
            int token = src[s++];
            int literals = token >> 4;
            // ReadLength adds up bytes until one is under 255, the reverse of Length.
            if (literals == 15) literals += ReadLength(src, srcLength, ref s);
            if (literals > srcLength - s || literals > dstLength - d)
                throw new InvalidDataException("bad LZ4 literals");
            System.Buffer.BlockCopy(src, s, dst, d, literals);
            s += literals;
            d += literals;
            // The last sequence carries only literals, so input that ends here is complete.
            if (s == srcLength) break;
            if (srcLength - s < 2) throw new InvalidDataException("bad LZ4 match");
            int distance = src[s] | (src[s + 1] << 8);
            s += 2;
            if (distance == 0 || distance > d) throw new InvalidDataException("bad LZ4 match");
            int matchLength = token & 15;
            if (matchLength == 15) matchLength += ReadLength(src, srcLength, ref s);
            matchLength += MinMatch;
            if (matchLength > dstLength - d) throw new InvalidDataException("bad LZ4 match");
            int from = d - distance;
            // When the match overlaps its own output, as with distance 1 and length 8 repeating
            // one byte, the copy has to run forward byte by byte so that it reads the bytes it has
            // just written.
            if (distance >= matchLength)
            {
                System.Buffer.BlockCopy(dst, from, dst, d, matchLength);
                d += matchLength;
            }
            else
            {
                for (int k = 0; k < matchLength; k++) dst[d++] = dst[from + k];
            }
        }
        return d;
    }

    private static int ReadLength(byte[] src, int srcLength, ref int s)
    {
        int length = 0, value;
        do
        {
            if (s >= srcLength) throw new InvalidDataException("bad LZ4 length");
            value = src[s++];
            length += value;
        } while (value == 255);
        return length;
    }
}
