/*
 * Decodes an LZMA stream (a 5-byte properties header, then range-coded data) from a bounded region
 * of a seekable stream into a circular window, and hands output to a sink in pieces whenever the
 * window fills or a DecodeTo call ends. The constructor reads the header and primes the range
 * coder. DecodeTo can then be called again with larger targets, because the match state, the four
 * repeat distances and the last byte are saved in fields between calls. Bit, BitTree,
 * ReverseBitTree and DirectBits pull bits from the coder, and Literal, MatchedLiteral and Len
 * build bytes and lengths from them.
 */
using System;
using System.IO;

namespace IxviVik.Preloader;

// A minimal LZMA decoder: a raw stream preceded by its 5-byte properties header, decoded
// into a window no larger than the dictionary. This only consumes.
internal sealed class Lzma
{
    private const int States = 12;
    private const int PosStatesMax = 1 << 4;
    private const int LenToPosStates = 4;
    private const int AlignBits = 4;
    private const int StartPosModel = 4;
    private const int EndPosModel = 14;
    private const int FullDistances = 128;
    private const int MatchMinLen = 2;
    private const uint TopValue = 1 << 24;

    /// <summary>
    /// Indexed by (state &lt;&lt; 4) + posState, which gives 16 position states for each of the 12
    /// states.
    /// </summary>
    private readonly ushort[] _isMatch = new ushort[States << 4];
    private readonly ushort[] _isRep = new ushort[States];
    private readonly ushort[] _isRepG0 = new ushort[States];
    private readonly ushort[] _isRepG1 = new ushort[States];
    private readonly ushort[] _isRepG2 = new ushort[States];
    private readonly ushort[] _isRep0Long = new ushort[States << 4];
    /// <summary>
    /// There are four length contexts of 64 slot probabilities each, and the tree walk uses indexes
    /// 1..63 within each one.
    /// </summary>
    private readonly ushort[] _posSlot = new ushort[LenToPosStates << 6];
    /// <summary>
    /// Reverse-tree probabilities for slots 4 to 13, packed one after another and addressed by
    /// distance base minus slot minus 1.
    /// </summary>
    private readonly ushort[] _posDecoders = new ushort[FullDistances - EndPosModel];
    private readonly ushort[] _posAlign = new ushort[1 << AlignBits];
    private readonly Len _len = new Len();
    private readonly Len _repLen = new Len();
    /// <summary>
    /// Holds 0x300 probabilities for each literal context, and there are 2^(lc+lp) contexts.
    /// </summary>
    private readonly ushort[] _literals;
    private readonly int _lc, _lpMask, _pbMask;

    // Input comes in bounded reads instead of byte by byte.
    private readonly Stream _in;
    /// <summary>
    /// Absolute stream position where the next read starts. Refill seeks there before each read, so
    /// decoding does not depend on where the stream was left between reads.
    /// </summary>
    private long _inAt;
    /// <summary>
    /// Counts the bytes of the input region not yet read, so reads never pass inputLength.
    /// </summary>
    private long _inLeft;
    private readonly byte[] _inBuffer = new byte[ReadChunk];
    private int _inPos, _inEnd;
    private uint _range;
    private uint _code;

    // The last dictionary's worth of output, flushed in large pieces.
    private readonly byte[] _window;
    /// <summary>
    /// Next write index in _window. Flush sets it back to 0 once it reaches the end.
    /// </summary>
    private int _pos;
    /// <summary>
    /// Start of the bytes written but not yet handed to the sink.
    /// </summary>
    private int _flushed;
    private readonly Action<byte[], int, int> _sink;
    /// <summary>
    /// Expected output size. Decoding never goes past it, and a match that would overshoot it is
    /// cut short.
    /// </summary>
    private readonly long _size;
    private readonly Action<long> _progress;

    /// <summary>
    /// Total bytes decoded over all DecodeTo calls so far.
    /// </summary>
    public long Done { get; private set; }

    public Lzma(Stream input, long inputLength, Action<byte[], int, int> sink, long size,
                Action<long> progress)
    {
        _in = input;
        _inAt = input.Position;
        _inLeft = inputLength;
        _sink = sink;
        _size = size;
        _progress = progress;
        var properties = new byte[5];
        for (var i = 0; i < properties.Length; i++) properties[i] = NextByte();

        // The properties byte is (pb * 5 + lp) * 9 + lc. For example, 0x5D = 93 gives lc = 3, then
        // 93 / 9 = 10, so lp = 0 and pb = 2.
        var p = properties[0];
        if (p >= 9 * 5 * 5) throw new InvalidDataException("bad LZMA properties");
        _lc = p % 9; p /= 9;
        var lp = p % 5; var pb = p / 5;
        if (pb > 4) throw new InvalidDataException("bad LZMA properties");
        // Header bytes 1 to 4 hold the dictionary size, and anything above 64 MiB is refused.
        var dictionary = BitConverter.ToUInt32(properties, 1);
        if (dictionary > 0x4000000) throw new InvalidDataException("LZMA dictionary too big");
        _lpMask = (1 << lp) - 1;
        _pbMask = (1 << pb) - 1;

        // The window is the smaller of the dictionary and the expected size, but at least 4096
        // bytes. A size of 0 counts as 1. With an 8 MiB dictionary and size 100000, the window is
        // 100000 bytes.
        _window = new byte[Math.Max(4096, (int)Math.Min(dictionary, Math.Max(size, 1)))];
        // Shifts by (lc + lp), because + binds tighter than <<. With lc = 3 and lp = 0 this gives
        // 0x300 << 3 = 6144 probabilities.
        _literals = new ushort[0x300 << _lc + lp];
        foreach (var probs in new[]
        {
            _isMatch, _isRep, _isRepG0, _isRepG1, _isRepG2, _isRep0Long,
            _posSlot, _posDecoders, _posAlign, _literals,
        })
            Reset(probs);
        _len.Reset();
        _repLen.Reset();
        _range = 0xFFFFFFFF;
        // The first five data bytes fill the 32-bit code, so the first of them is shifted out.
        for (var i = 0; i < 5; i++) _code = _code << 8 | NextByte();
    }

    /// <summary>
    /// Decodes the first length bytes of data into exactly size bytes, and throws if an end marker
    /// or bad data gives any other length.
    /// </summary>
    public static byte[] DecodeArray(byte[] data, int length, int size)
    {
        var output = new MemoryStream(size);
        new Lzma(new MemoryStream(data, 0, length), length, output.Write, size, null)
            .DecodeTo(size);
        if (output.Length != size) throw new InvalidDataException("LZMA data unpacked to the wrong size");
        return output.ToArray();
    }

    // Decodes until at least `target` bytes are out, or until the stream's end marker.
    public void DecodeTo(long target)
    {
        // A target past the expected size is clamped to it.
        target = Math.Min(target, _size);
        var at = Done;
        var state = _state;
        var rep0 = _rep0;
        var rep1 = _rep1;
        var rep2 = _rep2;
        var rep3 = _rep3;
        var previous = _previous;

        while (at < target)
        {
            // The low pb bits of the output position select the position state.
            int posState = (int)at & _pbMask;
            if (Bit(_isMatch, (state << 4) + posState) == 0)
            {
                // The literal context comes from the low lp bits of the position and the top lc
                // bits of the previous byte. With lc = 3, lp = 0 and previous 0xE5, this is 0x300
                // * 7 = 5376.
                var probOffset = 0x300 * ((((int)at & _lpMask) << _lc) + (previous >> 8 - _lc));
                // After a match (state 7 or above), the literal is decoded against the byte at
                // distance rep0.
                previous = state < 7 ? Literal(probOffset) : MatchedLiteral(probOffset, Get(rep0));
                Put(previous);
                // Maps states 0 to 3 to 0, states 4 to 9 to state − 3, and states 10 and 11 to
                // state − 6.
                state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                at++;
                continue;
            }

            uint length;
            if (Bit(_isRep, state) == 1)
            {
                // A repeat needs an earlier byte to copy.
                if (at == 0) throw new InvalidDataException("bad LZMA data");
                if (Bit(_isRepG0, state) == 0)
                {
                    // A short repeat copies exactly one byte from rep0.
                    if (Bit(_isRep0Long, (state << 4) + posState) == 0)
                    {
                        state = state < 7 ? 9 : 11;
                        previous = Get(rep0);
                        Put(previous);
                        at++;
                        continue;
                    }
                }
                else
                {
                    // The chosen distance moves to rep0 and the ones before it shift down one
                    // place. Choosing rep2 turns (rep0, rep1, rep2) into (rep2, rep0, rep1), and
                    // rep3 stays as it is.
                    uint distance;
                    if (Bit(_isRepG1, state) == 0) { distance = rep1; }
                    else
                    {
                        if (Bit(_isRepG2, state) == 0) { distance = rep2; }
                        else { distance = rep3; rep3 = rep2; }
                        rep2 = rep1;
                    }
                    rep1 = rep0;
                    rep0 = distance;
                }
                length = _repLen.Decode(this, posState) + MatchMinLen;
                state = state < 7 ? 8 : 11;
            }
            else
            {
                rep3 = rep2;
                rep2 = rep1;
                rep1 = rep0;
                length = MatchMinLen + _len.Decode(this, posState);
                state = state < 7 ? 7 : 10;
                // Lengths 2, 3 and 4 each get their own slot context, and every longer length
                // shares the fourth.
                var slot = (int)BitTree(_posSlot,
                    (int)Math.Min(length - MatchMinLen, LenToPosStates - 1) << 6, 6);
                if (slot >= StartPosModel)
                {
                    // A slot of 4 or more gives the top two distance bits, followed by slot/2 − 1
                    // low bits. Slot 9 gives base 24 plus 3 reverse-tree bits at offset 24 − 9 − 1
                    // = 14, so distances 24 to 31. From slot 14 on, direct bits are followed by 4
                    // aligned bits.
                    var extra = (slot >> 1) - 1;
                    rep0 = (uint)((2 | slot & 1) << extra);
                    if (slot < EndPosModel)
                        rep0 += ReverseBitTree(_posDecoders, (int)rep0 - slot - 1, extra);
                    else
                    {
                        rep0 += DirectBits(extra - AlignBits) << AlignBits;
                        rep0 += ReverseBitTree(_posAlign, 0, AlignBits);
                    }
                }
                else
                    rep0 = (uint)slot;
            }

            // A distance must reach only bytes already written and still in the window.
            // uint.MaxValue is the end marker, which stops the decoding at the current position.
            if (rep0 >= at || rep0 >= _window.Length)
            {
                // If the end marker arrives before the expected size and the full size was the
                // target, the check after the loop throws.
                if (rep0 == uint.MaxValue) break; // end-of-stream marker
                throw new InvalidDataException("bad LZMA distance");
            }
            // A match may carry the position past target, but never past the expected size.
            var n = Math.Min((long)length, _size - at);
            // Copying byte by byte lets a match overlap its own output. With rep0 = 0 and length
            // 5, the last byte is repeated five times.
            for (long j = 0; j < n; j++) Put(Get(rep0));
            at += n;
            // Distance 0 is the byte just written.
            previous = Get(0);
        }

        Done = at;
        _state = state;
        _rep0 = rep0; _rep1 = rep1; _rep2 = rep2; _rep3 = rep3;
        _previous = previous;
        // Hands out everything this call produced, even when the window is not full.
        Flush();
        if (target == _size && at != _size)
            throw new InvalidDataException("LZMA data ended early");
    }

    private static void Reset(ushort[] probs)
    {
        // 1024 out of 2048 is an even chance for 0 and 1.
        for (var i = 0; i < probs.Length; i++) probs[i] = 1 << 10;
    }

    // The scalars the decode loop threads through itself live here between calls.
    private uint _rep0, _rep1, _rep2, _rep3;
    private int _state;
    private byte _previous;

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private byte NextByte()
    {
        if (_inPos == _inEnd) Refill();
        return _inBuffer[_inPos++];
    }

    // A read per this many bytes instead of per byte.
    private const int ReadChunk = 1 << 16;

    private void Refill()
    {
        // Throws once the region is used up or the stream returns no bytes.
        if (_inLeft <= 0) throw new EndOfStreamException("LZMA data cut short");
        _in.Position = _inAt;
        _inEnd = _in.Read(_inBuffer, 0, (int)Math.Min(_inBuffer.Length, _inLeft));
        if (_inEnd <= 0) throw new EndOfStreamException("LZMA data cut short");
        _inAt += _inEnd;
        _inLeft -= _inEnd;
        _inPos = 0;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private uint Bit(ushort[] probs, int index)
    {
        var prob = probs[index];
        // The range is split at prob/2048. Each probability then moves 1/32 of the way toward the
        // decoded bit, so 1024 becomes 1056 after a 0.
        var bound = (_range >> 11) * prob;
        uint bit;
        if (_code < bound)
        {
            _range = bound;
            probs[index] = (ushort)(prob + ((1 << 11) - prob >> 5));
            bit = 0;
        }
        else
        {
            _range -= bound;
            _code -= bound;
            probs[index] = (ushort)(prob - (prob >> 5));
            bit = 1;
        }
        // Once the range drops below 2^24, another input byte is shifted in.
        if (_range < TopValue)
        {
            _code = _code << 8 | NextByte();
            _range <<= 8;
        }
        return bit;
    }

    /// <summary>
    /// Decodes bits with a fixed even chance. If the code is below the halved range, the
    /// subtraction wraps, t becomes 1 and the bit is 0. Otherwise the half is subtracted and the
    /// bit is 1.
    /// </summary>
    private uint DirectBits(int count)
    {
        uint result = 0;
        for (var i = count; i > 0; i--)
        {
            _range >>= 1;
            var t = _code - _range >> 31;
            _code -= _range & (t - 1);
            result = result << 1 | 1 - t;
            if (_range < TopValue)
            {
                _code = _code << 8 | NextByte();
                _range <<= 8;
            }
        }
        return result;
    }

    /// <summary>
    /// Reads the most significant bit first, walking the nodes from 1. Bits 1, 0, 1 take m through
    /// 3, 6 and 13, and 13 − 8 = 5.
    /// </summary>
    private uint BitTree(ushort[] probs, int offset, int bits)
    {
        uint m = 1;
        for (var i = 0; i < bits; i++) m = (m << 1) + Bit(probs, offset + (int)m);
        return m - ((uint)1 << bits);
    }

    /// <summary>
    /// Uses the same node walk as BitTree but fills the result from bit 0 upward, so bits 1, 1, 0
    /// give 3.
    /// </summary>
    private uint ReverseBitTree(ushort[] probs, int offset, int bits)
    {
        uint m = 1, result = 0;
        for (var i = 0; i < bits; i++)
        {
            var bit = Bit(probs, offset + (int)m);
            m = (m << 1) + bit;
            result |= bit << i;
        }
        return result;
    }

    /// <summary>
    /// Builds the symbol from 1 up to 0x100–0x1FF, and the cast drops the leading marker bit.
    /// </summary>
    private byte Literal(int offset)
    {
        uint symbol = 1;
        while (symbol < 0x100) symbol = symbol << 1 | Bit(_literals, offset + (int)symbol);
        return (byte)symbol;
    }

    /// <summary>
    /// While the decoded bits match the match byte, it uses the probability set at 0x100 or 0x200
    /// chosen by the match bit. At the first mismatch it finishes with the plain literal tree.
    /// </summary>
    private byte MatchedLiteral(int offset, byte match)
    {
        uint symbol = 1;
        do
        {
            var matchBit = (uint)(match >> 7 & 1);
            match <<= 1;
            var bit = Bit(_literals, offset + ((1 + (int)matchBit << 8) + (int)symbol));
            symbol = symbol << 1 | bit;
            if (matchBit != bit)
            {
                while (symbol < 0x100) symbol = symbol << 1 | Bit(_literals, offset + (int)symbol);
                break;
            }
        } while (symbol < 0x100);
        return (byte)symbol;
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private byte Get(uint distance)
    {
        // Distance 0 is the newest byte, and positions before 0 wrap to the end of the circular
        // window.
        var at = _pos - (int)distance - 1;
        if (at < 0) at += _window.Length;
        return _window[at];
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void Put(byte b)
    {
        _window[_pos++] = b;
        if (_pos == _window.Length) Flush();
    }

    /// <summary>
    /// The sink gets a slice of the window that is overwritten once output wraps around, so the
    /// slice is valid only during that call.
    /// </summary>
    private void Flush()
    {
        var count = _pos - _flushed;
        if (count > 0)
        {
            _sink(_window, _flushed, count);
            _progress?.Invoke(count);
        }
        if (_pos == _window.Length) _pos = 0;
        _flushed = _pos;
    }

    /// <summary>
    /// Decodes lengths 0 to 7 from _low and 8 to 15 from _mid, each per position state, and 16 to
    /// 271 from the shared _high. Callers add MatchMinLen, which makes the range 2 to 273.
    /// </summary>
    private sealed class Len
    {
        private readonly ushort[] _choice = new ushort[2];
        private readonly ushort[] _low = new ushort[PosStatesMax << 3];
        private readonly ushort[] _mid = new ushort[PosStatesMax << 3];
        private readonly ushort[] _high = new ushort[1 << 8];

        public void Reset()
        {
            Lzma.Reset(_choice); Lzma.Reset(_low); Lzma.Reset(_mid); Lzma.Reset(_high);
        }

        public uint Decode(Lzma d, int posState)
        {
            if (d.Bit(_choice, 0) == 0)
                return d.BitTree(_low, posState << 3, 3);
            if (d.Bit(_choice, 1) == 0)
                return 8 + d.BitTree(_mid, posState << 3, 3);
            return 16 + d.BitTree(_high, 0, 8);
        }
    }
}
