using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace IxviVik.Preloader;

/// A sound that unpacks into RAM: an AudioClip whose load type is
/// DecompressOnLoad.
internal sealed class Sound
{
    public string Name;

    /// length x frequency, rounded
    public long Samples;

    /// <summary>
    /// Two bytes a sample and channel, as GameSounds counts.
    /// </summary>
    public long Unpacked;

    /// the packed sound's bytes (m_Resource.m_Size)
    public long Compressed;
    public double Seconds;
    public bool Preload;

    /// Positions in the bundle's unpacked data of m_LoadType's low byte, of
    /// m_PreloadAudioData and of m_LoadInBackground (in a file of its own,
    /// positions in that file).
    public long LoadTypeAt, PreloadAt, BackgroundAt;
}

/// Finds the sounds that unpack into RAM in Unity's serialized files: one of
/// the game's data files, or the serialized files inside a bundle.
internal static class SoundScan
{
    private const int AudioClipClass = 83;
    private const int AssetBundleClass = 142;
    private const int MonoBehaviourClass = 114;

    /// <summary>
    /// Versions 13 (Unity 5.0) to 22 and later lay out the metadata as read here. The upper bound
    /// only tells a serialized file from other data.
    /// </summary>
    private const uint OldestVersion = 13;
    private const uint NewestVersion = 50;

    /// Copy count bytes at offset, counted from the serialized file's start.
    private delegate void ReadAt(long offset, byte[] buffer, int count);

    /// The sounds in one serialized file of the game's data folder.
    public static List<Sound> FindSounds(string path)
    {
        using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
        List<Sound> sounds = new();
        Scan(file.Length, (offset, buffer, count) =>
        {
            file.Position = offset;
            // A read may return fewer bytes than asked; 0 means the file ended early.
            for (int done = 0, n; done < count; done += n)
                if ((n = file.Read(buffer, done, count - done)) <= 0) throw new EndOfStreamException();
        }, 0, sounds, out _);
        return sounds;
    }

    /// The sounds in every serialized file of a bundle, and the bundle's own
    /// name (its AssetBundle object's m_Name), or null where there is none.
    /// An LZMA bundle must have unpacked them first (UnpackPrefix up to
    /// SerializedEnd).
    public static List<Sound> FindSounds(BundleFile file, out string name)
    {
        name = null;
        List<Sound> sounds = new();
        foreach (BundleFile.Node node in file.Nodes)
        {
            if ((node.Flags & 4) == 0) continue;
            long start = node.Offset;
            Scan(node.Size, (offset, buffer, count) => file.Read(start + offset, buffer, 0, count), start, sounds, out string found);
            name ??= found;
        }
        return sounds;
    }

    /// <summary>
    /// at is where the serialized file starts in the bundle's data (0 for a file of its own).
    /// </summary>
    private static void Scan(long length, ReadAt read, long at, List<Sound> sounds, out string name)
    {
        name = null;
        if (length < 48) throw new InvalidDataException("not a serialized file");
        // The header is big-endian whatever the file's own byte order.
        Reader r = new(Bytes(read, 0, 48), true);
        long metadataSize = r.U32(), fileSize = r.U32();
        long version = r.U32();
        long dataOffset = r.U32();
        if (version < OldestVersion || version > NewestVersion) throw new InvalidDataException("not a serialized file");
        bool big = r.U8() != 0;
        r.Skip(3);
        if (version >= 22)
        {
            metadataSize = r.U32();
            fileSize = r.I64();
            dataOffset = r.I64();
            r.Skip(8);
        }
        int metaStart = r.Position;
        if (fileSize > length || metadataSize <= 0 || dataOffset > fileSize || metaStart + metadataSize > fileSize
            || metaStart + metadataSize > int.MaxValue)
            throw new InvalidDataException("not a serialized file");

        // Read from the file's start, so that positions align as they do in the file.
        r = new Reader(Bytes(read, 0, (int)(metaStart + metadataSize)), big) { Position = metaStart };
        r.CString();  /// the Unity version
        r.I32();      /// the target platform
        bool typeTrees = r.U8() != 0;
        int typeCount = r.Count();
        int[] classes = new int[typeCount];
        for (int i = 0; i < typeCount; i++)
        {
            int classId = classes[i] = r.I32();
            if (version >= 16) r.Skip(1);  /// stripped
            if (version >= 17) r.Skip(2);  /// script type index
            // A script hash only for MonoBehaviours (before 16: negative class ids), then the type hash.
            if (version < 16 ? classId < 0 : classId == MonoBehaviourClass) r.Skip(16);
            r.Skip(16);
            if (typeTrees)
            {
                int nodes = r.Count(), strings = r.Count();
                r.Skip((long)nodes * (version >= 19 ? 32 : 24) + strings);
                if (version >= 21) r.Skip(4L * r.Count());  /// type dependencies
            }
        }
        if (version < 14) r.I32();  /// big ids

        int objects = r.Count();
        for (int i = 0; i < objects; i++)
        {
            if (version >= 14) r.Align4();
            r.Skip(version >= 14 ? 8 : 4);  /// path id
            long start = version >= 22 ? r.I64() : r.U32();
            long size = r.U32();
            int classId;
            if (version >= 16)
            {
                int index = r.I32();
                classId = index >= 0 && index < typeCount ? classes[index] : -1;
            }
            else
            {
                r.I32();  /// type id
                classId = r.U16();
                r.Skip(version == 15 ? 3 : 2);  /// script type index, and stripped in 15
            }
            if (classId != AudioClipClass && (classId != AssetBundleClass || name != null)) continue;

            long from = dataOffset + start;
            if (start < 0 || size > fileSize - from || size > 16 << 20) throw new InvalidDataException("bad object entry");
            Reader o = new(Bytes(read, from, (int)size), big);
            if (classId == AssetBundleClass)
            {
                name = o.String();
                continue;
            }
            Sound sound = Clip(o);
            if (sound == null) continue;
            // The byte that tells a load type apart is the low one, the last in big-endian order.
            sound.LoadTypeAt += at + from + (big ? 3 : 0);
            sound.PreloadAt += at + from;
            sound.BackgroundAt += at + from;
            sounds.Add(sound);
        }
    }

    /// <summary>
    /// The AudioClip object's fields, as Unity 2017 to 2022 write them; null unless it is
    /// DecompressOnLoad. The positions are left relative to the object's start.
    /// </summary>
    private static Sound Clip(Reader o)
    {
        Sound sound = new() { Name = o.String(), LoadTypeAt = o.Position };
        if (o.I32() != 0) return null;  /// DecompressOnLoad is 0
        int channels = o.I32(), frequency = o.I32();
        o.I32();  /// bits per sample
        sound.Seconds = o.F32();
        o.Skip(2);  /// tracker format, ambisonic
        o.Align4();
        o.I32();  /// subsound index
        sound.PreloadAt = o.Position;
        sound.Preload = o.U8() != 0;
        sound.BackgroundAt = o.Position;
        o.Skip(2);  /// load in background, legacy 3D
        o.Align4();
        o.String();  /// the resource's file
        o.Skip(8);   /// its offset
        sound.Compressed = o.I64();
        sound.Samples = (long)Math.Round(sound.Seconds * frequency);
        sound.Unpacked = sound.Samples * channels * 2;
        return sound;
    }

    private static byte[] Bytes(ReadAt read, long offset, int count)
    {
        byte[] buffer = new byte[count];
        read(offset, buffer, count);
        return buffer;
    }

    /// Reads values in the file's byte order from a buffer, and throws when
    /// they run past its end.
    private sealed class Reader
    {
        private readonly byte[] _b;
        private readonly bool _big;
        public int Position;

        public Reader(byte[] b, bool big)
        {
            _b = b;
            _big = big;
        }

        private ReadOnlySpan<byte> Take(long n)
        {
            if (n < 0 || Position + n > _b.Length) throw new InvalidDataException("serialized file cut short");
            ReadOnlySpan<byte> span = new(_b, Position, (int)n);
            Position += (int)n;
            return span;
        }

        public void Skip(long n) => Take(n);
        public void Align4() => Skip((4 - Position % 4) % 4);
        public byte U8() => Take(1)[0];
        public int U16() => _big ? BinaryPrimitives.ReadUInt16BigEndian(Take(2)) : BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int I32() => _big ? BinaryPrimitives.ReadInt32BigEndian(Take(4)) : BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public long U32() => (uint)I32();
        public long I64() => _big ? BinaryPrimitives.ReadInt64BigEndian(Take(8)) : BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public float F32() => BitConverter.Int32BitsToSingle(I32());

        /// A count read from the file, bounded by what the buffer could hold.
        public int Count()
        {
            int n = I32();
            if (n < 0 || n > _b.Length) throw new InvalidDataException("bad count");
            return n;
        }

        /// A string with its length before it, aligned to 4 after.
        public string String()
        {
            int n = Count();
            string s = Encoding.UTF8.GetString(Take(n));
            Align4();
            return s;
        }

        public string CString()
        {
            int end = Array.IndexOf(_b, (byte)0, Position);
            if (end < 0) throw new InvalidDataException("unterminated string");
            string s = Encoding.UTF8.GetString(_b, Position, end - Position);
            Position = end + 1;
            return s;
        }
    }
}
