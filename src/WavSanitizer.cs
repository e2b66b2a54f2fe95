using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NAudio.Wave;

namespace RensaVel.Server;

// Canonicalizer for the inbound upload pipeline. Browsers (WebAudio
// MediaRecorder / decodeAudioData) produce IEEE Float32 WAV, so we parse the WAV
// ourselves and, only when needed, rewrite it as integer PCM.
internal static class WavSanitizer
{
    private const ushort WaveFormatPcm = 1;
    private const ushort WaveFormatIeeeFloat = 3;
    private const ushort WaveFormatExtensible = 0xFFFE;

    private static readonly HashSet<int> AcceptedSampleRates =
        new() { 5512, 8000, 11025, 16000, 22050, 44100, 48000, 96000 };
    private static readonly HashSet<int> AcceptedBitsPerSample = new() { 8, 16, 24, 32 };
    private static readonly HashSet<int> AcceptedChannels = new() { 1, 2 };

    /// <summary>
    /// Returns a path safe to feed to the mixer. If the source is already canonical integer PCM
    /// at an accepted rate/channel count, the source is returned unchanged. If it's Float32
    /// (the browser-capture path), a temporary WAV is written and its path returned. If the
    /// sample rate is not accepted, the file is resampled into a temporary WAV. If the format
    /// is unrecognizable or has unsupported parameters, returns null with
    /// <paramref name="reason"/> describing why.
    /// </summary>
    public static string? EnsureCanonicalPcm(string sourcePath, string tempDir, out string? reason, out string? rewrittenPath)
    {
        reason = null;
        rewrittenPath = null;
        using var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var br = new BinaryReader(fs);

        if (fs.Length < 44)
        {
            reason = "File is shorter than a minimal WAV header.";
            return null;
        }

        Span<byte> riff = stackalloc byte[12];
        if (br.Read(riff) != 12 || riff[0] != 'R' || riff[1] != 'I' || riff[2] != 'F' || riff[3] != 'F' ||
            riff[8] != 'W' || riff[9] != 'A' || riff[10] != 'V' || riff[11] != 'E')
        {
            reason = "Not a RIFF/WAVE file (extension may be misleading).";
            return null;
        }

        ushort fmtCodec = 0, channels = 0, bitsPerSample = 0;
        uint sampleRate = 0;
        long dataOffset = -1, dataLength = -1;
        long fmtOffset = -1;
        uint fmtChunkLength = 0;

        Span<byte> chunkHeader = stackalloc byte[8];
        while (fs.Position + 8 <= fs.Length)
        {
            if (br.Read(chunkHeader) != 8) break;
            var id = Encoding.ASCII.GetString(chunkHeader[..4]);
            uint size = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader[4..]);
            long chunkStart = fs.Position;

            if (id == "fmt ")
            {
                fmtOffset = chunkStart;
                fmtChunkLength = size;
                var fmt = br.ReadBytes((int)Math.Min(size, 40));
                if (fmt.Length < 16) { reason = "Truncated fmt chunk."; return null; }
                fmtCodec = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(0, 2));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2, 2));
                sampleRate = BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(4, 4));
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14, 2));
                if (fmtCodec == WaveFormatExtensible && fmt.Length >= 40)
                {
                    // WAVE_FORMAT_EXTENSIBLE: real codec sits inside the SubFormat GUID's first
                    // 2 bytes (offset 24 + 0). Browsers don't emit this, but a defensive read
                    // means we don't false-reject files produced by other tools.
                    fmtCodec = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(24, 2));
                }
                long skipped = fmt.Length;
                if (size > skipped) fs.Seek(size - skipped, SeekOrigin.Current);
                if ((size & 1) == 1) fs.Seek(1, SeekOrigin.Current);
            }
            else if (id == "data")
            {
                dataOffset = chunkStart;
                dataLength = size;
                fs.Seek(size + (size & 1), SeekOrigin.Current);
            }
            else
            {
                fs.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }

        if (fmtOffset < 0) { reason = "WAV file missing required 'fmt ' chunk."; return null; }
        if (dataOffset < 0) { reason = "WAV file missing required 'data' chunk."; return null; }

        if (fmtCodec != WaveFormatPcm && fmtCodec != WaveFormatIeeeFloat)
        {
            reason = $"WAV is not integer PCM or IEEE float (format code 0x{fmtCodec:X4}); transcode to 16-bit PCM.";
            return null;
        }

        bool isFloat = fmtCodec == WaveFormatIeeeFloat;
        if (isFloat && bitsPerSample != 32 && bitsPerSample != 64)
        {
            reason = $"IEEE float WAV has unsupported bit depth {bitsPerSample}; expected 32 or 64.";
            return null;
        }
        if (!isFloat && !AcceptedBitsPerSample.Contains(bitsPerSample))
        {
            reason = $"Bit depth {bitsPerSample} is not supported. Accepted: 8, 16, 24, 32.";
            return null;
        }

        if (!AcceptedChannels.Contains(channels))
        {
            reason = $"Channel count {channels} is not supported (must be mono or stereo).";
            return null;
        }

        // Sample rate is not a hard reject: an unaccepted rate is resampled via NAudio to an
        // accepted rate at or below the source. NAudio also writes 16-bit PCM output, so the
        // float→PCM rewrite below is not needed for resampled files.
        if (!AcceptedSampleRates.Contains((int)sampleRate))
        {
            fs.Dispose();
            int target = PickResampleTarget((int)sampleRate);
            if (target == 0)
            {
                reason = $"Sample rate {sampleRate} Hz is not supported and no compatible target rate is available.";
                return null;
            }

            try
            {
                rewrittenPath = ResampleToCanonicalPcm(sourcePath, tempDir, target);
                return rewrittenPath;
            }
            catch (Exception ex)
            {
                reason = $"Failed to resample {sampleRate} Hz WAV to {target} Hz: {ex.Message}";
                rewrittenPath = null;
                return null;
            }
        }

        bool isCanonicalPcm = !isFloat && fmtOffset == 20 && fmtChunkLength == 16 && dataOffset == 44;
        if (isCanonicalPcm)
        {
            return sourcePath;
        }

        Directory.CreateDirectory(tempDir);
        var tempPath = Path.Combine(tempDir, $"{Guid.NewGuid():N}.wav");

        ushort outBits = isFloat ? (ushort)16 : bitsPerSample;
        uint outByteRate = (uint)(channels * (outBits / 8)) * sampleRate;
        uint outBlockAlign = (uint)(channels * (outBits / 8));
        uint outDataLength;
        if (isFloat)
        {
            int floatBytes = bitsPerSample / 8;
            long samples = dataLength / floatBytes;
            outDataLength = (uint)(samples * 2);
        }
        else
        {
            outDataLength = (uint)dataLength;
        }
        uint outRiffLength = 36 + outDataLength;

        using (var outFs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var outBw = new BinaryWriter(outFs))
        {
            outBw.Write("RIFF"u8.ToArray());
            outBw.Write(outRiffLength);
            outBw.Write("WAVE"u8.ToArray());
            outBw.Write("fmt "u8.ToArray());
            outBw.Write(16u);
            outBw.Write(WaveFormatPcm);
            outBw.Write(channels);
            outBw.Write(sampleRate);
            outBw.Write(outByteRate);
            outBw.Write((ushort)outBlockAlign);
            outBw.Write(outBits);
            outBw.Write("data"u8.ToArray());
            outBw.Write(outDataLength);

            fs.Seek(dataOffset, SeekOrigin.Begin);

            if (!isFloat)
            {
                var buf = new byte[81920];
                long remaining = dataLength;
                while (remaining > 0)
                {
                    int toRead = (int)Math.Min(buf.Length, remaining);
                    int read = fs.Read(buf, 0, toRead);
                    if (read <= 0) break;
                    outFs.Write(buf, 0, read);
                    remaining -= read;
                }
            }
            else
            {
                int floatBytes = bitsPerSample / 8;
                const int chunkSize = 81920;
                var floatBuf = new byte[chunkSize - chunkSize % floatBytes];
                var pcmBuf = new byte[floatBuf.Length / floatBytes * 2];
                long remaining = dataLength;
                while (remaining > 0)
                {
                    int toRead = (int)Math.Min(floatBuf.Length, remaining);
                    toRead -= toRead % floatBytes;
                    if (toRead <= 0) break;
                    int read = fs.Read(floatBuf, 0, toRead);
                    if (read <= 0) break;
                    int samples = read / floatBytes;
                    int outPos = 0;
                    for (int i = 0; i < samples; i++)
                    {
                        double v = floatBytes == 4
                            ? BitConverter.ToSingle(floatBuf, i * 4)
                            : BitConverter.ToDouble(floatBuf, i * 8);
                        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
                        if (v > 1.0) v = 1.0;
                        else if (v < -1.0) v = -1.0;
                        short s16 = (short)Math.Round(v * 32767.0);
                        pcmBuf[outPos++] = (byte)(s16 & 0xFF);
                        pcmBuf[outPos++] = (byte)((s16 >> 8) & 0xFF);
                    }
                    outFs.Write(pcmBuf, 0, outPos);
                    remaining -= read;
                }
            }
        }

        rewrittenPath = tempPath;
        return tempPath;
    }

    // Prefers the highest accepted rate at or below the source that divides the source rate
    // evenly; otherwise takes the highest accepted rate at or below the source.
    private static int PickResampleTarget(int sourceRate)
    {
        var descendingBelow = AcceptedSampleRates
            .Where(r => r <= sourceRate)
            .OrderByDescending(r => r)
            .ToArray();
        foreach (var r in descendingBelow) if (sourceRate % r == 0) return r;
        return descendingBelow.FirstOrDefault(); // 0 if no compatible rate exists
    }

    // Output is canonical 16-bit PCM at the target rate, ready to bypass the float-rewrite path.
    private static string ResampleToCanonicalPcm(string sourcePath, string tempDir, int targetRate)
    {
        Directory.CreateDirectory(tempDir);
        var outPath = Path.Combine(tempDir, $"{Guid.NewGuid():N}.wav");

        using var reader = new NAudio.Wave.WaveFileReader(sourcePath);
        // NAudio's sample providers take no WAVE_FORMAT_EXTENSIBLE: read its data as the plain format of its SubFormat.
        var f = reader.WaveFormat;
        NAudio.Wave.WaveStream source = f is NAudio.Wave.WaveFormatExtraData { Encoding: NAudio.Wave.WaveFormatEncoding.Extensible, ExtraSize: >= 22 } x
            ? new NAudio.Wave.RawSourceWaveStream(reader, NAudio.Wave.WaveFormat.CreateCustomFormat((NAudio.Wave.WaveFormatEncoding)BitConverter.ToUInt16(x.ExtraData, 6),
                f.SampleRate, f.Channels, f.AverageBytesPerSecond, f.BlockAlign, f.BitsPerSample))
            : reader;
        NAudio.Wave.ISampleProvider provider = source.ToSampleProvider();

        if (reader.WaveFormat.SampleRate != targetRate)
        {
            provider = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(provider, targetRate);
        }

        var to16 = new NAudio.Wave.SampleProviders.SampleToWaveProvider16(provider);
        NAudio.Wave.WaveFileWriter.CreateWaveFile(outPath, to16);

        return outPath;
    }
}
