using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using NAudio.Wave;

namespace RensaVel.Server.Tests;

/// <summary>Music-like test audio: a seeded melody of random notes with harmonics and note envelopes.</summary>
internal static class TestAudio
{
    public const int Rate = 22050;

    public static float[] Melody(int seed, double seconds, int rate = Rate)
    {
        var rng = new Random(seed);
        var samples = new float[(int)(seconds * rate)];
        var pos = 0;
        while (pos < samples.Length)
        {
            // Notes last 0.15 to 0.5 s, or 3307 to 11025 samples at 22050 Hz.
            var length = (int)(rate * (0.15 + rng.NextDouble() * 0.35));
            // Note numbers 45 to 80, with 69 as 440 Hz, give 110 Hz up to about 831 Hz.
            var freq = 440 * Math.Pow(2, (rng.Next(45, 81) - 69) / 12.0);
            for (var i = 0; i < length && pos + i < samples.Length; i++)
            {
                var t = (double)i / rate;
                // A 10 ms linear attack avoids clicks at note starts. The decay leaves exp(-1.5) ≈
                // 0.22 at the longest note's end.
                var envelope = Math.Min(1, t / 0.01) * Math.Exp(-3 * t);
                var v = 0.0;
                for (var h = 1; h <= 4; h++)
                    v += Math.Sin(2 * Math.PI * freq * h * t) / h;
                // The harmonics sum to at most 1 + 1/2 + 1/3 + 1/4 ≈ 2.08, so peaks stay below 0.3
                // × 2.08 ≈ 0.63 and 16-bit output does not clip.
                samples[pos + i] = (float)(0.3 * envelope * v);
            }
            pos += length;
        }
        return samples;
    }

    public static string WriteWav(string path, float[] samples, int rate = Rate)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, 1));
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    /// <summary>Encode with ffmpeg (e.g. to .mp3 at 128 kbps, or with the output options given) and return the new path.</summary>
    public static string Encode(string source, string target, params string[] options)
    {
        string[] output = options.Length > 0 ? options : ["-b:a", "128k"];
        using var p = Process.Start(new ProcessStartInfo("ffmpeg", ["-hide_banner", "-loglevel", "error", "-y", "-i", source, .. output, target])
        {
            RedirectStandardError = true
        })!;
        // Read stderr before waiting, so a full pipe cannot stall ffmpeg.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return target;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rensavel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The real server over the test host, with its own fresh data folder.</summary>
internal sealed class ServerFactory : WebApplicationFactory<Program>
{
    public string Root { get; } = TestAudio.TempDir();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Storage:DataDirectory", Path.Combine(Root, "data"));
        builder.UseSetting("Storage:DatabaseFile", Path.Combine(Root, "data", "fingerprints.db"));
        builder.UseSetting("Recording:DefaultDirectory", Path.Combine(Root, "recordings"));
    }
}

/// <summary>Serves the files of a folder over HTTP on 127.0.0.1 at a live pace (a stream source for the monitor and recorder).</summary>
internal sealed class StaticFileServer : IDisposable
{
    private readonly HttpListener listener = new();

    public StaticFileServer(string folder)
    {
        // Binding port 0 lets the OS pick a free port, which HttpListener cannot do itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // This throws once Dispose closes the listener, which ends the loop.
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                // GetFileName drops any directories in the URL, so only files directly in the
                // folder are served.
                _ = Task.Run(() => ServeAsync(ctx, Path.Combine(folder, Path.GetFileName(ctx.Request.Url!.AbsolutePath))));
            }
        });
    }

    private static async Task ServeAsync(HttpListenerContext ctx, string path)
    {
        try
        {
            if (File.Exists(path))
            {
                ctx.Response.ContentType = "audio/mpeg";
                // Like a live stream of 128 kbps audio: about 16 s at once (as a live HLS player starts a few segments
                // back), then real time.
                await using var fs = File.OpenRead(path);
                var chunk = new byte[4000];
                int n;
                for (var sent = 0; (n = await fs.ReadAsync(chunk)) > 0; sent++)
                {
                    await ctx.Response.OutputStream.WriteAsync(chunk.AsMemory(0, n));
                    // Each 4000-byte chunk is 0.25 s of 128 kbps audio (16000 bytes/s), so the 250
                    // ms pause keeps real time. The first 67 chunks go out unpaused: 268000 bytes,
                    // about 16.75 s.
                    if (sent >= 66)
                        await Task.Delay(250);
                }
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
            ctx.Response.Close();
        }
        catch
        {
            // client hung up
        }
    }

    public string BaseUrl { get; }

    public void Dispose() => listener.Close();
}
