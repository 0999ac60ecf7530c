using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

namespace IxviVik
{
    // Makes SoundAPI stream the long sounds of its sound packs from their files while they play,
    // instead of unpacking them into RAM when it loads them at start. SoundAPI sends each sound's
    // request as soon as it makes it, so its call of GetAudioClip is swapped for one that sets
    // streamAudio first.
    internal static class SoundStreaming
    {
        private const string PipelineName = "loaforcsSoundAPI.SoundPacks.SoundPackLoadPipeline";

        // Bytes the streamed sounds would take unpacked.
        private static long _streamedSaving;

        internal static long StreamedSaving => Interlocked.Read(ref _streamedSaving);

        internal static void Apply(Harmony harmony)
        {
            // SoundAPI is read by name, since it is optional.
            if (!Settings.StreamSoundApi.Value || AccessTools.TypeByName("loaforcsSoundAPI.SoundPacks.SoundPackDataHandler") == null)
            {
                return;
            }
            Type pipeline = AccessTools.TypeByName(PipelineName);
            MethodInfo load = pipeline == null ? null : AccessTools.Method(pipeline, "StartWebRequestOperation");
            if (load == null)
            {
                Plugin.Log.LogWarning("SoundStreaming: this SoundAPI version's loading method wasn't found, so its sounds are unpacked as usual");
                return;
            }
            harmony.Patch(load, transpiler: new HarmonyMethod(typeof(SoundStreaming), nameof(Transpiler)));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo original = AccessTools.Method(typeof(UnityWebRequestMultimedia), nameof(UnityWebRequestMultimedia.GetAudioClip), new Type[] { typeof(string), typeof(AudioType) });
            bool found = false;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original))
                {
                    instruction.operand = AccessTools.Method(typeof(SoundStreaming), nameof(GetAudioClip));
                    found = true;
                }
                yield return instruction;
            }
            if (!found)
            {
                Plugin.Log.LogWarning("SoundStreaming: SoundAPI's loading method makes no audio request, so its sounds are unpacked as usual");
            }
        }

        // Stands in for SoundAPI's call, before the request is sent. uri is the sound's file.
        private static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, audioType);
            try
            {
                // A sound whose length can't be read is left to unpack as usual.
                if (request.downloadHandler is DownloadHandlerAudioClip handler && Length(uri, audioType, out long samples, out int channels, out int frequency)
                    && samples >= (long)Settings.ShortestSeconds.Value * frequency)
                {
                    handler.streamAudio = true;
                    // Two bytes a sample and channel, as GameSounds counts.
                    Interlocked.Add(ref _streamedSaving, samples * channels * 2L);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"SoundStreaming: couldn't read the length of {Path.GetFileName(uri)}, so it is unpacked as usual: {e.Message}");
            }
            return request;
        }

        // The length of a sound file from its headers: WAV from its fmt and data chunks, Ogg Vorbis
        // from its identification header and last page, MP3 by counting its frames.
        private static bool Length(string path, AudioType type, out long samples, out int channels, out int frequency)
        {
            samples = channels = frequency = 0;
            using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using BinaryReader reader = new(file, Encoding.ASCII);
            if (type == AudioType.WAV)
            {
                byte[] riff = reader.ReadBytes(12);
                if (riff.Length < 12 || Encoding.ASCII.GetString(riff, 0, 4) != "RIFF" || Encoding.ASCII.GetString(riff, 8, 4) != "WAVE")
                {
                    return false;
                }
                int frameBytes = 0;
                // Chunks are padded to an even length.
                while (file.Position + 8 <= file.Length)
                {
                    string id = new string(reader.ReadChars(4));
                    long size = reader.ReadUInt32();
                    long next = file.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        reader.ReadInt16();
                        channels = reader.ReadInt16();
                        frequency = reader.ReadInt32();
                        reader.ReadInt32();
                        frameBytes = reader.ReadInt16();
                    }
                    else if (id == "data" && frameBytes > 0)
                    {
                        samples = Math.Min(size, file.Length - file.Position) / frameBytes;
                        return frequency > 0;
                    }
                    file.Position = next;
                }
                return false;
            }
            if (type == AudioType.OGGVORBIS)
            {
                // The first page holds the identification header: packet type 1, "vorbis", version,
                // channels, rate.
                byte[] head = reader.ReadBytes(64);
                if (head.Length < 64 || Encoding.ASCII.GetString(head, 0, 4) != "OggS")
                {
                    return false;
                }
                int packet = 27 + head[26];
                if (packet + 16 > head.Length || head[packet] != 1 || Encoding.ASCII.GetString(head, packet + 1, 6) != "vorbis")
                {
                    return false;
                }
                channels = head[packet + 11];
                frequency = BitConverter.ToInt32(head, packet + 12);
                // The last page's granule position is the stream's length in samples.
                file.Position = Math.Max(0, file.Length - 65536);
                byte[] tail = reader.ReadBytes(65536);
                for (int at = tail.Length - 27; at >= 0; at--)
                {
                    if (tail[at] == 'O' && tail[at + 1] == 'g' && tail[at + 2] == 'g' && tail[at + 3] == 'S')
                    {
                        samples = BitConverter.ToInt64(tail, at + 6);
                        return frequency > 0 && samples > 0;
                    }
                }
                return false;
            }
            if (type == AudioType.MPEG)
            {
                // An ID3v2 tag comes first; its size is four 7-bit bytes.
                byte[] id3 = reader.ReadBytes(10);
                file.Position = id3.Length == 10 && id3[0] == 'I' && id3[1] == 'D' && id3[2] == '3'
                    ? 10 + ((id3[6] << 21) | (id3[7] << 14) | (id3[8] << 7) | id3[9]) : 0;
                int[] rates1 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
                int[] rates2 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
                // Layer III frames: 1152 samples each in MPEG 1, 576 in MPEG 2 and 2.5.
                while (file.Position + 4 <= file.Length)
                {
                    byte[] h = reader.ReadBytes(4);
                    int version = (h[1] >> 3) & 3, bitrate = h[2] >> 4, rate = (h[2] >> 2) & 3;
                    if (h[0] != 0xFF || (h[1] & 0xE0) != 0xE0 || version == 1 || ((h[1] >> 1) & 3) != 1 || bitrate == 0 || bitrate == 15 || rate == 3)
                    {
                        break;
                    }
                    bool mpeg1 = version == 3;
                    frequency = new[] { 44100, 48000, 32000 }[rate] >> (mpeg1 ? 0 : version == 2 ? 1 : 2);
                    channels = (h[3] >> 6) == 3 ? 1 : 2;
                    int perFrame = mpeg1 ? 1152 : 576;
                    samples += perFrame;
                    file.Position += perFrame / 8 * (mpeg1 ? rates1 : rates2)[bitrate] * 1000 / frequency + ((h[2] >> 1) & 1) - 4;
                }
                return samples > 0;
            }
            return false;
        }
    }
}
