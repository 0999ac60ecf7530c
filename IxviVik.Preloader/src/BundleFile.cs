using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace IxviVik.Preloader;

/// An asset bundle in the UnityFS format.
///
/// Stored and LZ4 blocks are read on demand. LZMA blocks are unpacked in
/// order: the first part of the data into native memory (UnpackPrefix), the
/// rest into a pending buffer that is read in order.
internal sealed class BundleFile : System.IDisposable
{
    /// <summary>
    /// The low six bits pick the compression of the blocks info, with the same codes as
    /// Block.Compression.
    /// </summary>
    private const uint CompressionMask = 0x3f;
    private const uint InfoAtEnd = 0x80;       /// the blocks info sits at the end of the file
    private const uint InfoCombined = 0x40;
    private const uint NewPadding = 0x200;     /// the data blocks start on a 16 byte boundary
    private const uint NewEncryption = 0x400;  /// from 2020.3.34/2021.3.2/2022.1.1
    private const uint OldEncryption = 0x200;  /// before those versions
    private const uint OldWebPlugin = 0x100;

    /// The size of the buffers that stored data is copied through.
    private const int CopyBlockSize = 128 * 1024;

    /// <summary>
    /// Caps the blocks info and each LZ4 block so their sizes fit an int and a single array. LZMA
    /// blocks are streamed, so they are not capped.
    /// </summary>
    private const int MaxPackedBlock = 16 * 1024 * 1024;
    private readonly FileStream _file;
    private byte[] _unpacked;
    private byte[] _stored;
    public readonly uint Version;
    public readonly string UnityVersion;
    public readonly string UnityRevision;
    public readonly uint Flags;
    public readonly bool Padding;
    public readonly Block[] Blocks;
    public readonly Node[] Nodes;

    /// the length of the data blocks when unpacked
    public readonly long DataLength;

    /// some block is LZMA-packed
    public readonly bool HasLzma;

    /// The first part of the unpacked data, in native memory.
    /// 0 until UnpackPrefix is called.
    private nint _prefix;

    /// how much of the unpacked data the prefix holds
    private long _prefixLength;

    /// the unpacked data past the prefix that has not been read yet
    private int _pendingStart;
    private int _pendingCount;
    private byte[] _pending = System.Array.Empty<byte>();

    /// the data unpacked so far. The pending output ends this far into the data.
    private long _producedTo;

    /// the next block to unpack
    private int _produceBlock;

    /// the coder of the block that is being unpacked
    private Lzma _lzma;

    private System.Action<long> _progress;

    /// the cached block: the index of the block and its unpacked data
    private int _cached = -1;

    public BundleFile(string path)
    {
        // Other handles may write to or delete the file while it is open here.
        _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
        try
        {
            // The header has to fit in the first 1024 bytes. A longer one fails in Need or
            // CString.
            byte[] head = new byte[System.Math.Min(_file.Length, 1024)];
            ReadFile(0, head, 0, head.Length);
            int p = 0;
            if (CString(head, ref p) != "UnityFS") throw new InvalidDataException("not a UnityFS bundle");
            Version = U32(head, ref p);
            UnityVersion = CString(head, ref p);
            UnityRevision = CString(head, ref p);
            // This is read only to step past it. Bounds below come from the file length.
            I64(head, ref p);  /// the size of the whole bundle
            uint compressedInfoSize = U32(head, ref p);
            uint infoSize = U32(head, ref p);
            Flags = U32(head, ref p);

            // Bit 0x200 means padding in the revisions UsesNewFlags accepts and encryption before
            // them, so the revision decides which bit is tested.
            bool newFlags = UsesNewFlags(UnityRevision);
            if ((Flags & OldWebPlugin) != 0
                || (Flags & (newFlags ? NewEncryption : OldEncryption)) != 0)
                throw new InvalidDataException("encrypted bundle");
            // Old revisions never get padding, since their 0x200 has already thrown as encryption.
            Padding = newFlags && (Flags & NewPadding) != 0;

            long infoAt = p;
            // From version 7 the info starts on a 16 byte boundary. For example, a header ending
            // at 45 puts it at 48.
            if (Version >= 7) infoAt = Align16(infoAt);
            long data, infoPosition;
            // When the info is at the end it takes the file's last compressedInfoSize bytes and
            // the data follows the header. Otherwise the data follows the info.
            if ((Flags & InfoAtEnd) != 0)
            {
                infoPosition = _file.Length - compressedInfoSize;
                data = infoAt;
            }
            else
            {
                infoPosition = infoAt;
                data = infoAt + compressedInfoSize;
            }
            // with padding, the data blocks start on a 16 byte boundary
            if (Padding) data = Align16(data);

            // Checked before allocating. infoPosition goes negative when the info claims more
            // bytes than the file holds.
            if (compressedInfoSize > MaxPackedBlock || infoSize > MaxPackedBlock
                || infoPosition < 0 || infoPosition + compressedInfoSize > _file.Length)
                throw new InvalidDataException("bad header");
            byte[] packed = new byte[(int)compressedInfoSize];
            ReadFile(infoPosition, packed, 0, packed.Length);
            byte[] meta = Unpack(packed, (int)compressedInfoSize, (int)(Flags & CompressionMask), (int)infoSize);

            int q = 16;  /// the unpacked data's hash, then the blocks
            int count = I32(meta, ref q);
            // Bounds the array before it is allocated from a count read from the file.
            if (count < 0 || count > 1048576) throw new InvalidDataException("bad block count");
            Blocks = new Block[count];
            // Blocks lie back to back in both spaces: offset counts unpacked bytes and position
            // counts stored bytes. FindBlock relies on this order.
            long offset = 0;
            long position = data;
            for (int i = 0; i < count; i++)
            {
                Block block = new Block
                {
                    Size = U32(meta, ref q), StoredSize = U32(meta, ref q), Flags = U16(meta, ref q),
                    Offset = offset, FileOffset = position,
                };
                // A stored block must be as long unpacked as stored, because ReadBlocks copies it
                // straight from the file. LZ4 blocks are capped because Unpacked holds a whole one
                // in memory.
                if (block.Compression > 3 || (block.Compression is 2 or 3 && block.Size > MaxPackedBlock)
                    || (block.Compression == 0 && block.Size != block.StoredSize))
                    throw new InvalidDataException("bad block");
                if (block.Compression == 1) HasLzma = true;
                Blocks[i] = block;
                offset += block.Size;
                position += block.StoredSize;
            }
            DataLength = offset;
            // The blocks must end before the info when the info is at the end, otherwise before
            // the end of the file.
            if (position > ((Flags & InfoAtEnd) != 0 ? infoPosition : _file.Length))
                throw new InvalidDataException("blocks run past the end of the file");

            int nodes = I32(meta, ref q);
            if (nodes < 0 || nodes > 65536) throw new InvalidDataException("bad file count");
            Nodes = new Node[nodes];
            for (int i = 0; i < nodes; i++)
            {
                Node node = new Node { Offset = I64(meta, ref q), Size = I64(meta, ref q),
                                       Flags = U32(meta, ref q), Name = CString(meta, ref q) };
                // Every file has to lie inside the unpacked data.
                if (node.Offset < 0 || node.Size < 0 || node.Offset + node.Size > DataLength)
                    throw new InvalidDataException("bad file entry");
                Nodes[i] = node;
            }
        }
        catch
        {
            // The caller never gets the object, so nothing else would close the file.
            _file.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        _file.Dispose();
        // Zeroing the pointer keeps a second Dispose from freeing it again.
        if (_prefix != System.IntPtr.Zero) Marshal.FreeHGlobal(_prefix);
        _prefix = System.IntPtr.Zero;
    }

    /// The end of the last file in the data that is flagged as serialized.
    public long SerializedEnd
    {
        get
        {
            long end = 0;
            foreach (Node node in Nodes)
                if ((node.Flags & 4) != 0) end = System.Math.Max(end, node.Offset + node.Size);
            return end;
        }
    }

    /// Unpack the first upTo bytes of an LZMA bundle's data into native memory,
    /// so that Read can copy from there. Only once; progress gets the unpacked counts.
    public void UnpackPrefix(long upTo, System.Action<long> progress)
    {
        // The data is unpacked only once and in order, so a second call throws.
        if (!HasLzma || _prefix != System.IntPtr.Zero)
            throw new System.InvalidOperationException("only once, for an LZMA bundle");
        _progress = progress;
        // upTo past the end is clamped. At least one byte is allocated, so even a zero length
        // leaves a pointer that marks the call as done and that Dispose frees.
        _prefixLength = System.Math.Min(upTo, DataLength);
        _prefix = Marshal.AllocHGlobal((System.IntPtr)System.Math.Max(1L, _prefixLength));
        Produce(_prefixLength);
    }

    /// Unpack the data until upTo bytes of it are unpacked (or all of it).
    private void Produce(long upTo)
    {
        byte[] buffer = null;
        // Resumes where the last call stopped, since _produceBlock and _lzma keep the state
        // between calls.
        while (_producedTo < upTo && _produceBlock < Blocks.Length)
        {
            Block block = Blocks[_produceBlock];
            if (block.Compression == 1)
            {
                if (_lzma == null)
                {
                    // One coder reads the whole block, across as many calls as it takes.
                    _file.Position = block.FileOffset;
                    _lzma = new Lzma(_file, block.StoredSize, Accept, block.Size, _progress);
                }
                // The target counts from the block's start. For example, a block at 4 MiB of 8 MiB
                // with upTo 6 MiB is unpacked to 2 MiB.
                long target = System.Math.Min(block.Size, upTo - block.Offset);
                _lzma.DecodeTo(target);
                if (_lzma.Done < target) throw new InvalidDataException("LZMA data ended early");
                // A partly unpacked block stays current, so the next call goes on with the same
                // coder.
                if (_lzma.Done < block.Size) break;
                _lzma = null;
            }
            else
            {
                // Other blocks are produced whole, even past upTo, so more than was asked may land
                // in the pending buffer.
                buffer = buffer ?? new byte[CopyBlockSize];
                long position = _producedTo - block.Offset;
                while (position < block.Size)
                {
                    int count = (int)System.Math.Min(buffer.Length, block.Size - position);
                    ReadBlocks(block.Offset + position, buffer, 0, count);
                    Accept(buffer, 0, count);
                    _progress?.Invoke(count);
                    position += count;
                }
            }
            _produceBlock++;
        }
    }

    /// Take unpacked data: into the prefix until it is full, then into the
    /// pending output.
    private void Accept(byte[] data, int index, int count)
    {
        // Bytes fill the prefix first and only the rest goes to pending. The prefix thus always
        // holds the data from offset 0.
        if (_producedTo < _prefixLength)
        {
            int toPrefix = (int)System.Math.Min(count, _prefixLength - _producedTo);
            Marshal.Copy(data, index, (System.IntPtr)(_prefix + _producedTo), toPrefix);
            _producedTo += toPrefix;
            index += toPrefix;
            count -= toPrefix;
        }
        if (count == 0) return;
        // When there is no room after the pending bytes, they are moved to the front. The array
        // grows only when even that is too small, and then to at least 1 MiB. For example, a 1 MiB
        // array with 500 KiB pending from 600 KiB and 300 KiB arriving is compacted, not grown.
        if (_pendingStart + _pendingCount + count > _pending.Length)
        {
            // Resize keeps the bytes at the same index, so the move below still finds them at
            // _pendingStart.
            if (_pendingCount + count > _pending.Length)
                System.Array.Resize(ref _pending, System.Math.Max(_pendingCount + count, 1024 * 1024));
            System.Buffer.BlockCopy(_pending, _pendingStart, _pending, 0, _pendingCount);
            _pendingStart = 0;
        }
        System.Buffer.BlockCopy(data, index, _pending, _pendingStart + _pendingCount, count);
        _pendingCount += count;
        _producedTo += count;
    }

    /// Copy count bytes at offset from the data; for an LZMA bundle only from
    /// the prefix that UnpackPrefix unpacked.
    public void Read(long offset, byte[] buffer, int index, int count)
    {
        // Throws for any range outside the data, including a negative count.
        if (offset < 0 || count < 0 || offset + count > DataLength)
            throw new InvalidDataException("read past the end of the data");
        if (!HasLzma)
        {
            ReadBlocks(offset, buffer, index, count);
            return;
        }
        // Past the prefix an LZMA bundle has only the in-order pending stream, so reads by offset
        // stop here.
        if (offset + count > _prefixLength)
            throw new System.InvalidOperationException("read past the unpacked part");
        Marshal.Copy((System.IntPtr)(_prefix + offset), buffer, index, count);
    }

    /// Copy count bytes of the data at offset into the start of buffer. For an
    /// LZMA bundle, the reads past the prefix have to come in order; the data
    /// is unpacked further as they need it.
    private void Next(long offset, byte[] buffer, int count)
    {
        if (!HasLzma)
        {
            ReadBlocks(offset, buffer, 0, count);
            return;
        }
        int done = 0;
        if (offset < _prefixLength)
        {
            int inPrefix = (int)System.Math.Min(count, _prefixLength - offset);
            Marshal.Copy((System.IntPtr)(_prefix + offset), buffer, 0, inPrefix);
            done = inPrefix;
            offset += inPrefix;
            count -= inPrefix;
        }
        if (count == 0) return;
        if (offset != _producedTo - _pendingCount)
            throw new System.InvalidOperationException("the data stream has to be read in order");
        if (_pendingCount < count) Produce(System.Math.Min(DataLength, offset + System.Math.Max(count, 1024 * 1024)));
        if (_pendingCount < count) throw new InvalidDataException("data ended early");
        System.Buffer.BlockCopy(_pending, _pendingStart, buffer, done, count);
        _pendingStart += count;
        _pendingCount -= count;
    }

    private void ReadBlocks(long offset, byte[] buffer, int index, int count)
    {
        while (count > 0)
        {
            // A read may span several blocks. Each step takes what is left of the current one.
            int block = FindBlock(offset);
            Block info = Blocks[block];
            long within = offset - info.Offset;
            int take = (int)System.Math.Min(count, info.Size - within);
            // Stored bytes equal unpacked ones, so the same relative position is read from the
            // file.
            if (info.Compression == 0)
                ReadFile(info.FileOffset + within, buffer, index, take);
            else
                System.Buffer.BlockCopy(Unpacked(block), (int)within, buffer, index, take);
            offset += take;
            index += take;
            count -= take;
        }
    }

    /// the index of the block that holds the offset, by binary search
    public int FindBlock(long offset)
    {
        // Relies on the constructor laying the blocks out sorted and back to back. A block of size
        // 0 is never returned.
        int low = 0, high = Blocks.Length - 1;
        while (low <= high)
        {
            int middle = (low + high) >> 1;
            if (offset < Blocks[middle].Offset) high = middle - 1;
            else if (offset >= Blocks[middle].Offset + Blocks[middle].Size) low = middle + 1;
            else return middle;
        }
        // Also reached for a bundle with no blocks.
        throw new InvalidDataException("offset outside the data");
    }

    /// the unpacked data of a block, in a buffer that stays cached between
    /// reads. Nothing reads more than one block at a time and keeps the earlier
    /// one, so the caller has to use it before taking the next one.
    /// LZMA blocks are unpacked in order in Produce, and not here.
    private byte[] Unpacked(int i)
    {
        // Only the last block is kept, so alternating between two blocks unpacks each one every
        // time.
        if (_cached == i) return _unpacked;
        Block block = Blocks[i];
        if (block.Compression == 1) throw new System.InvalidOperationException("LZMA blocks are unpacked in order");
        // Both buffers only grow and never drop below 128 KiB, so most blocks reuse them.
        if (_stored == null || _stored.Length < block.StoredSize) _stored = new byte[System.Math.Max((int)block.StoredSize, CopyBlockSize)];
        if (_unpacked == null || _unpacked.Length < block.Size)
            _unpacked = new byte[System.Math.Max((int)block.Size, CopyBlockSize)];
        // Cleared first, so that if the read or decode throws, the half-written buffer is not
        // served as the old block.
        _cached = -1;
        ReadFile(block.FileOffset, _stored, 0, (int)block.StoredSize);
        // The length must match exactly. A shorter result means a cut or damaged block.
        if (Lz4.Decode(_stored, (int)block.StoredSize, _unpacked, (int)block.Size) != block.Size)
            throw new InvalidDataException("block unpacked to the wrong size");
        _cached = i;
        return _unpacked;
    }

    /// Check a copy of this bundle: the same data length, file list and block
    /// layout, and a matching fingerprint for every block. Passthrough blocks
    /// are fingerprinted as stored, the others as unpacked.
    public void Verify(string path, CopyCheck check, System.Action<long> progress)
    {
        // Blocks are matched to fingerprints by index. A null Passthrough compares every block
        // unpacked.
        ulong[] expected = check.Fingerprints;
        bool[] passthrough = check.Passthrough;
        using (BundleFile copy = new BundleFile(path))
        {
            // The block count is checked against the fingerprints, not against this bundle.
            if (copy.DataLength != DataLength || copy.Nodes.Length != Nodes.Length
                || copy.Blocks.Length != expected.Length)
                throw new InvalidDataException("the copy's layout differs");
            for (int i = 0; i < Nodes.Length; i++)
            {
                Node a = Nodes[i], b = copy.Nodes[i];
                if (a.Offset != b.Offset || a.Size != b.Size || a.Flags != b.Flags || a.Name != b.Name)
                    throw new InvalidDataException("the copy's file list differs");
            }
            byte[] buffer = null;
            long offset = 0;
            for (int i = 0; i < expected.Length; i++)
            {
                Block block = copy.Blocks[i];
                if (block.Offset != offset) throw new InvalidDataException("the copy's blocks differ");
                offset += block.Size;
                if (passthrough != null && passthrough[i])
                {
                    // compared as the stored bytes
                    int count = (int)block.StoredSize;
                    if (buffer == null || buffer.Length < count) buffer = new byte[System.Math.Max(count, CopyBlockSize)];
                    // Hashed as stored, so the copy must hold these blocks byte for byte,
                    // compression included.
                    copy.ReadFile(block.FileOffset, buffer, 0, count);
                    if (Fingerprint(buffer, count) != expected[i])
                        throw new InvalidDataException("a block of the copy differs");
                }
                else
                {
                    int count = (int)block.Size;
                    if (buffer == null || buffer.Length < count) buffer = new byte[System.Math.Max(count, CopyBlockSize)];
                    copy.Read(block.Offset, buffer, 0, count);
                    if (Fingerprint(buffer, count) != expected[i])
                        throw new InvalidDataException("a block of the copy differs");
                }
                // Progress counts the unpacked size, even for a block hashed as stored.
                progress?.Invoke(block.Size);
            }
        }
    }

    /// Write a copy of this bundle whose unpacked data equals this bundle's,
    /// but with the byte at each key of keep set to its value, and return what
    /// Verify checks the copy against. A block without a change is copied as
    /// stored; one with a change is unpacked, patched and packed again as LZ4.
    /// An LZMA bundle's data is read in order and cut into LZ4 blocks of
    /// CopyBlockSize. progress gets the unpacked bytes of each block written,
    /// throttle the bytes written to the file.
    public CopyCheck WriteCopy(string path, SortedDictionary<long, byte> keep, System.Action<long> progress, System.Action<long> throttle)
    {
        int count = HasLzma ? (int)((DataLength + CopyBlockSize - 1) / CopyBlockSize) : Blocks.Length;
        Block[] blocks = new Block[count];
        CopyCheck check = new CopyCheck { Fingerprints = new ulong[count], Passthrough = new bool[count] };
        // The blocks info is written uncompressed and right after the header; 0x40 and 0x200 stay.
        uint flags = Flags & ~(CompressionMask | InfoAtEnd);
        using (IEnumerator<KeyValuePair<long, byte>> change = keep.GetEnumerator())
        using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
        {
            // Written first with empty blocks to make room, and again once their sizes are known;
            // the blocks info's length depends only on the number of blocks.
            WriteHeader(output, flags, blocks, 0);
            bool more = change.MoveNext();
            byte[] buffer = null, packed = null;
            long offset = 0;
            for (int i = 0; i < count; i++)
            {
                int size = HasLzma ? (int)System.Math.Min(CopyBlockSize, DataLength - offset) : (int)Blocks[i].Size;
                if (!HasLzma && !(more && change.Current.Key < offset + size))
                {
                    // Passed through byte for byte, and fingerprinted as stored.
                    blocks[i] = Blocks[i];
                    int stored = (int)blocks[i].StoredSize;
                    if (buffer == null || buffer.Length < stored) buffer = new byte[System.Math.Max(stored, CopyBlockSize)];
                    ReadFile(blocks[i].FileOffset, buffer, 0, stored);
                    output.Write(buffer, 0, stored);
                    check.Passthrough[i] = true;
                    check.Fingerprints[i] = Fingerprint(buffer, stored);
                }
                else
                {
                    if (buffer == null || buffer.Length < size) buffer = new byte[System.Math.Max(size, CopyBlockSize)];
                    Next(offset, buffer, size);
                    // The keys come in order, so each block takes those that fall inside it.
                    for (; more && change.Current.Key < offset + size; more = change.MoveNext())
                        buffer[change.Current.Key - offset] = change.Current.Value;
                    check.Fingerprints[i] = Fingerprint(buffer, size);
                    if (packed == null || packed.Length < Lz4.MaxPackedSize(size)) packed = new byte[Lz4.MaxPackedSize(size)];
                    int stored = Lz4.Encode(buffer, size, packed);
                    output.Write(packed, 0, stored);
                    ushort kept = HasLzma ? (ushort)0 : (ushort)(Blocks[i].Flags & ~CompressionMask);
                    blocks[i] = new Block { Size = (uint)size, StoredSize = (uint)stored, Flags = (ushort)(kept | 2) };
                }
                progress?.Invoke(size);
                throttle?.Invoke(blocks[i].StoredSize);
                offset += size;
            }
            output.Position = 0;
            WriteHeader(output, flags, blocks, output.Length);
        }
        return check;
    }

    /// The header and the uncompressed blocks info of a copy, padded as the
    /// constructor reads them.
    private void WriteHeader(Stream output, uint flags, Block[] blocks, long total)
    {
        byte[] info = BlocksInfo(blocks);
        PutCString(output, "UnityFS");
        PutU32(output, Version);
        PutCString(output, UnityVersion);
        PutCString(output, UnityRevision);
        PutI64(output, total);
        PutU32(output, (uint)info.Length);
        PutU32(output, (uint)info.Length);
        PutU32(output, flags);
        if (Version >= 7) PadTo16(output);
        output.Write(info, 0, info.Length);
        if (Padding) PadTo16(output);
    }

    private static ulong Fingerprint(byte[] data, int count)
    {
        // The length is mixed into the seed, so inputs of different lengths start apart.
        ulong hash = 11400714819323198485UL ^ (ulong)count;
        int i = 0;
        for (; i + 8 <= count; i += 8)
        {
            // BitConverter uses the machine's byte order, so fingerprints match only ones made
            // with the same order.
            hash = (hash ^ System.BitConverter.ToUInt64(data, i)) * 0xff51afd7ed558ccdUL;
            hash ^= hash >> 32;
        }
        // The last count % 8 bytes go in one at a time.
        for (; i < count; i++) hash = (hash ^ data[i]) * 1099511628211UL;
        return hash;
    }

    private byte[] BlocksInfo(Block[] blocks)
    {
        MemoryStream meta = new MemoryStream();
        meta.Write(new byte[16]);  /// the unpacked data's hash, left zero
        PutI32(meta, blocks.Length);
        foreach (Block block in blocks)
        {
            PutU32(meta, block.Size);
            PutU32(meta, block.StoredSize);
            meta.WriteByte((byte)(block.Flags >> 8));
            meta.WriteByte((byte)block.Flags);
        }
        PutI32(meta, Nodes.Length);
        foreach (Node node in Nodes)
        {
            PutI64(meta, node.Offset);
            PutI64(meta, node.Size);
            PutU32(meta, node.Flags);
            PutCString(meta, node.Name);
        }
        return meta.ToArray();
    }

    /// <summary>
    /// Size is the unpacked length and StoredSize the length in the file.
    /// </summary>
    internal struct Block
    {
        public uint Size;
        public uint StoredSize;
        public ushort Flags;
        public long Offset;      /// position in the unpacked data
        public long FileOffset;  /// position of the stored data in the file
        public int Compression => Flags & 0x3f;  /// 0:none 1:LZMA 2:LZ4 3:LZ4HC
    }

    internal struct Node
    {
        public long Offset;
        public long Size;
        public uint Flags;
        public string Name;
    }

    /// <summary>What Verify compares a copy against: a fingerprint for every
    /// block, and the blocks that are compared as stored instead of unpacked.</summary>
    internal sealed class CopyCheck
    {
        public ulong[] Fingerprints;
        public bool[] Passthrough;
    }

    /// <summary>Unpack the blocks info with the bundle's compression.</summary>
    private static byte[] Unpack(byte[] data, int length, int compression, int size)
    {
        switch (compression)
        {
            case 0:
                if (length != size) throw new InvalidDataException("bad blocks info size");
                // Returns the input array itself, which holds exactly size bytes here.
                return data;
            case 1:
                return Lzma.DecodeArray(data, length, size);
            case 2 or 3:
                byte[] output = new byte[size];
                if (Lz4.Decode(data, length, output, size) != size)
                    throw new InvalidDataException("blocks info unpacked to the wrong size");
                return output;
            default:
                throw new InvalidDataException($"compression {compression}");
        }
    }

    private static bool UsesNewFlags(string revision)
    {
        // For example, "2021.3.2f1" splits into 2021, 3 and "2f1", whose leading digits give patch
        // 2.
        string[] tokens = revision.Split('.');
        if (tokens.Length < 3 || !int.TryParse(tokens[0], out int year) || !int.TryParse(tokens[1], out int version))
            throw new InvalidDataException("unknown Unity version " + revision);
        int i = 0;
        while (i < tokens[2].Length && System.Char.IsDigit(tokens[2][i])) i++;
        // A third part with no leading digits counts as patch 0.
        int patch = i > 0 ? int.Parse(tokens[2].Substring(0, i)) : 0;
        var v = (year, version, patch);
        if (year < 2020) return false;
        // For example, 2020.3.33 keeps the old flags and 2020.3.34 uses the new ones.
        if (year == 2020) return v.CompareTo((2020, 3, 34)) >= 0;
        if (year == 2021) return v.CompareTo((2021, 3, 2)) >= 0;
        // Every year after 2022 uses the new flags.
        return year != 2022 || v.CompareTo((2022, 1, 1)) >= 0;  /// 2022.1.1 and later use the new flags
    }

    private void ReadFile(long at, byte[] buffer, int index, int count)
    {
        _file.Position = at;
        // Loops because a read may return fewer bytes than asked. A return of 0 means the file
        // ended early.
        while (count > 0)
        {
            int done = _file.Read(buffer, index, count);
            if (done <= 0) throw new EndOfStreamException();
            index += done;
            count -= done;
        }
    }

    /// <summary>
    /// For example, 17 becomes 32 and 32 stays 32.
    /// </summary>
    private static long Align16(long value) => (value + 15) & ~15L;

    private static void PadTo16(Stream output)
    {
        while (output.Position % 16 != 0) output.WriteByte(0);
    }

    private static void Need(byte[] b, int p, int n)
    {
        if (p < 0 || p + n > b.Length) throw new InvalidDataException("header cut short");
    }

    /// <summary>
    /// Values in the header and blocks info are big-endian.
    /// </summary>
    private static ushort U16(byte[] b, ref int p)
    { Need(b, p, 2); ushort v = (ushort)((b[p] << 8) | b[p + 1]); p += 2; return v; }

    private static uint U32(byte[] b, ref int p)
    { Need(b, p, 4); int v = (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]; p += 4; return (uint)v; }

    private static int I32(byte[] b, ref int p) => (int)U32(b, ref p);

    /// <summary>
    /// C# evaluates operands left to right, so the first four bytes form the high half.
    /// </summary>
    private static long I64(byte[] b, ref int p) => ((long)U32(b, ref p) << 32) | U32(b, ref p);

    private static string CString(byte[] b, ref int p)
    {
        int end = p;
        while (end < b.Length && b[end] != 0) end++;
        // A string must end with a zero byte inside the buffer. p is left just past that byte.
        if (end >= b.Length) throw new InvalidDataException("unterminated string");
        string value = Encoding.UTF8.GetString(b, p, end - p);
        p = end + 1;
        return value;
    }

    private static void PutU32(Stream s, uint v)
    {
        s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
    }

    private static void PutI32(Stream s, int v) => PutU32(s, (uint)v);

    private static void PutI64(Stream s, long v) { PutU32(s, (uint)((ulong)v >> 32)); PutU32(s, (uint)v); }

    private static void PutCString(Stream s, string v)
    {
        byte[] b = Encoding.UTF8.GetBytes(v);
        s.Write(b, 0, b.Length);
        s.WriteByte(0);
    }
}
