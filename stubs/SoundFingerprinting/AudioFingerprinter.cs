// Stand-in for the SoundFingerprinting library (not served here): audio fingerprinting (spectral-peak landmarks + min-hash).
using SoundFingerprinting.Data;

namespace SoundFingerprinting;

/// <summary>
/// Spectrogram peaks are paired into landmarks (f1, f2, Δt); every <see cref="StrideSeconds"/> a sub-fingerprint
/// min-hashes the landmarks anchored in the next <see cref="WindowSeconds"/> into 25 hash bins (one per LSH table).
/// </summary>
public static class AudioFingerprinter
{
    public const int SampleRate = 5512;

    internal const double StrideSeconds = 0.1;
    internal const double WindowSeconds = 2.0;

    private const int FrameSize = 1024;      // 186 ms Hann window
    private const int Hop = 64;              // 11.6 ms
    private const int MinBin = 19;           // ~100 Hz
    private const int MaxBin = 465;          // ~2500 Hz
    private const int PeakFrames = 9;        // peak = maximum within ±0.1 s ...
    private const int PeakBins = 9;          // ... and ±48 Hz
    private const float MinPeakDb = -20f;
    private const float MaxBelowFrameMaxDb = 30f;
    private const float MinAboveFrameMeanDb = 15f;
    private const int MaxPeaksPerSecond = 30;
    private const int MinPairFrames = 5;     // landmark targets 58 ms ..
    private const int MaxPairFrames = 86;    // .. 1 s after the anchor
    private const int MaxPairBins = 200;
    private const int FanOut = 8;
    private const int DtQuantum = 7;         // Δt in steps of 81 ms
    private const int MinLandmarks = 8;
    private const int Bins = 25;
    /// <summary>
    /// Each of the 25 bins here mixes two min-hashes, while the library's default hashing packs
    /// four min-hashes into each of its 25 LSH tables.
    /// </summary>
    private const int MinHashesPerBin = 2;

    private static readonly double[] Window = Enumerable.Range(0, FrameSize)
        .Select(i => 0.5 - 0.5 * System.Math.Cos(2 * System.Math.PI * i / FrameSize)).ToArray();

    private static readonly double[] Cos = Enumerable.Range(0, FrameSize / 2).Select(i => System.Math.Cos(-2 * System.Math.PI * i / FrameSize)).ToArray();
    private static readonly double[] Sin = Enumerable.Range(0, FrameSize / 2).Select(i => System.Math.Sin(-2 * System.Math.PI * i / FrameSize)).ToArray();
    private static readonly int[] BitReversed = Enumerable.Range(0, FrameSize).Select(ReverseBits).ToArray();

    private static readonly uint[] Seeds = Enumerable.Range(0, Bins * MinHashesPerBin)
        .Select(i => Mix((uint)i * 0x9E3779B9u + 0x1234567u)).ToArray();

    /// <summary>
    /// Builds each sub-fingerprint by min-hashing pairs of spectral peaks, whereas the library
    /// min-hashes the strongest Haar-wavelet coefficients of a spectrogram image, so bins made here
    /// and by the library do not correspond.
    /// </summary>
    public static Hashes Fingerprint(float[] monoSamples)
    {
        var spectrum = Spectrogram(monoSamples);
        var landmarks = Landmarks(FindPeaks(spectrum));
        var result = new List<HashedFingerprint>();
        var frameSeconds = Hop / (double)SampleRate;
        var lastEnd = (spectrum.Length - 1 - PeakFrames - MaxPairFrames) * frameSeconds;
        var hashes = new uint[landmarks.Count * Seeds.Length];
        for (var i = 0; i < landmarks.Count; i++)
        {
            for (var s = 0; s < Seeds.Length; s++)
            {
                hashes[i * Seeds.Length + s] = Mix(landmarks[i].Feature ^ Seeds[s]);
            }
        }

        int lo = 0, hi = 0;
        for (var k = 0; ; k++)
        {
            var start = PeakFrames * frameSeconds + k * StrideSeconds;
            var end = start + WindowSeconds;
            if (end > lastEnd)
            {
                break;
            }

            while (lo < landmarks.Count && landmarks[lo].Frame * frameSeconds < start)
            {
                lo++;
            }

            hi = System.Math.Max(hi, lo);
            while (hi < landmarks.Count && landmarks[hi].Frame * frameSeconds < end)
            {
                hi++;
            }

            if (hi - lo < MinLandmarks)
            {
                continue;
            }

            var bins = new int[Bins];
            for (var b = 0; b < Bins; b++)
            {
                uint bin = 0;
                for (var r = 0; r < MinHashesPerBin; r++)
                {
                    var s = b * MinHashesPerBin + r;
                    var min = uint.MaxValue;
                    for (var i = lo; i < hi; i++)
                    {
                        min = System.Math.Min(min, hashes[i * Seeds.Length + s]);
                    }

                    bin = Mix(bin * 31 + min);
                }

                bins[b] = (int)bin;
            }

            result.Add(new HashedFingerprint(bins, (uint)result.Count, (float)start, []));
        }

        return new Hashes(result, monoSamples.Length / (double)SampleRate, MediaType.Audio);
    }

    // Log power (dB) of bins 0..MaxBin+PeakBins per frame.
    private static float[][] Spectrogram(float[] x)
    {
        if (x.Length < FrameSize)
        {
            return [];
        }

        var frames = (x.Length - FrameSize) / Hop + 1;
        var result = new float[frames][];
        var re = new double[FrameSize];
        var im = new double[FrameSize];
        for (var t = 0; t < frames; t++)
        {
            var offset = t * Hop;
            for (var i = 0; i < FrameSize; i++)
            {
                re[BitReversed[i]] = x[offset + i] * Window[i];
                im[i] = 0;
            }

            Fft(re, im);
            var db = new float[MaxBin + PeakBins + 1];
            for (var f = 0; f < db.Length; f++)
            {
                db[f] = 10 * MathF.Log10((float)(re[f] * re[f] + im[f] * im[f]) + 1e-12f);
            }

            result[t] = db;
        }

        return result;
    }

    private static List<(int Frame, int Bin)> FindPeaks(float[][] s)
    {
        var peaks = new List<(int Frame, int Bin)>();
        for (var t = PeakFrames; t < s.Length - PeakFrames; t++)
        {
            var row = s[t];
            var frameMax = float.MinValue;
            var frameMean = 0f;
            for (var f = MinBin; f <= MaxBin; f++)
            {
                frameMax = System.Math.Max(frameMax, row[f]);
                frameMean += row[f];
            }

            var threshold = System.Math.Max(MinPeakDb,
                System.Math.Max(frameMax - MaxBelowFrameMaxDb, frameMean / (MaxBin - MinBin + 1) + MinAboveFrameMeanDb));
            for (var f = MinBin; f <= MaxBin; f++)
            {
                var v = row[f];
                if (v < threshold || !IsMaxInRow(row, f, v, 0))
                {
                    continue;
                }

                var isPeak = true;
                for (var d = 1; d <= PeakFrames && isPeak; d++)
                {
                    isPeak = IsMaxInRow(s[t - d], f, v, -1) && IsMaxInRow(s[t + d], f, v, 1);
                }

                if (isPeak)
                {
                    peaks.Add((t, f));
                }
            }
        }

        // Keep a peak only if fewer than MaxPeaksPerSecond stronger ones lie within ±0.5 s of it.
        var half = SampleRate / 2 / Hop;
        var kept = new List<(int Frame, int Bin)>();
        for (var i = 0; i < peaks.Count; i++)
        {
            var v = s[peaks[i].Frame][peaks[i].Bin];
            var stronger = 0;
            for (var j = i - 1; j >= 0 && peaks[j].Frame >= peaks[i].Frame - half; j--)
            {
                stronger += s[peaks[j].Frame][peaks[j].Bin] >= v ? 1 : 0;
            }

            for (var j = i + 1; j < peaks.Count && peaks[j].Frame <= peaks[i].Frame + half; j++)
            {
                stronger += s[peaks[j].Frame][peaks[j].Bin] > v ? 1 : 0;
            }

            if (stronger < MaxPeaksPerSecond)
            {
                kept.Add(peaks[i]);
            }
        }

        return kept;
    }

    // which: -1 earlier frame, 0 same frame, 1 later frame. Strict against earlier positions so ties pick one.
    private static bool IsMaxInRow(float[] row, int f, float v, int which)
    {
        var from = System.Math.Max(0, f - PeakBins);
        var to = System.Math.Min(row.Length - 1, f + PeakBins);
        for (var g = from; g <= to; g++)
        {
            var earlier = which < 0 || (which == 0 && g < f);
            if (earlier ? row[g] >= v : row[g] > v)
            {
                return false;
            }
        }

        return true;
    }

    private static List<(int Frame, uint Feature)> Landmarks(List<(int Frame, int Bin)> peaks)
    {
        var result = new List<(int, uint)>();
        for (var i = 0; i < peaks.Count; i++)
        {
            var (t1, f1) = peaks[i];
            var taken = 0;
            for (var j = i + 1; j < peaks.Count && taken < FanOut; j++)
            {
                var (t2, f2) = peaks[j];
                if (t2 - t1 > MaxPairFrames)
                {
                    break;
                }

                if (t2 - t1 < MinPairFrames || System.Math.Abs(f2 - f1) > MaxPairBins)
                {
                    continue;
                }

                var dt = (uint)((t2 - t1 + DtQuantum / 2) / DtQuantum);
                result.Add((t1, (uint)f1 | ((uint)f2 << 9) | (dt << 18)));
                taken++;
            }
        }

        return result;
    }

    private static uint Mix(uint h)
    {
        h ^= h >> 16;
        h *= 0x85EBCA6Bu;
        h ^= h >> 13;
        h *= 0xC2B2AE35u;
        h ^= h >> 16;
        return h;
    }

    private static int ReverseBits(int i)
    {
        var r = 0;
        for (var n = FrameSize; n > 1; n >>= 1, i >>= 1)
        {
            r = (r << 1) | (i & 1);
        }

        return r;
    }

    // In-place radix-2 FFT; input already in bit-reversed order.
    private static void Fft(double[] re, double[] im)
    {
        for (var len = 2; len <= FrameSize; len <<= 1)
        {
            var half = len / 2;
            var step = FrameSize / len;
            for (var i = 0; i < FrameSize; i += len)
            {
                for (var k = 0; k < half; k++)
                {
                    double wr = Cos[k * step], wi = Sin[k * step];
                    int a = i + k, b = a + half;
                    var xr = re[b] * wr - im[b] * wi;
                    var xi = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - xr;
                    im[b] = im[a] - xi;
                    re[a] += xr;
                    im[a] += xi;
                }
            }
        }
    }
}
