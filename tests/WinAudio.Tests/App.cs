using System.Diagnostics;
using System.Text;
using System.Text.Json;
using NAudio.Wave;
using Xunit;

namespace WinAudio.Tests;

/// <summary>A temporary folder with an endpoints file and the WAVs it names.</summary>
internal sealed class Endpoints : IDisposable {
    public string Dir { get; } = Directory.CreateTempSubdirectory("win-audio-").FullName;
    public string File => Path.Combine(Dir, "endpoints.json");

    /// <summary>Writes a new file and moves it over the old, so no read sees half of it.</summary>
    public void Write(string? defaultConsole, string? defaultComms, params (string id, string state, string? wav)[] endpoints) {
        // The anonymous members serialize under these camelCase names. States go in as enum names
        // for the stub's string enum converter. WAV names stay relative to this folder.
        var json = JsonSerializer.Serialize(new { defaultConsole, defaultComms, endpoints = endpoints.Select(e => new { e.id, name = "Endpoint " + e.id, e.state, e.wav }) });
        System.IO.File.WriteAllText(File + ".new", json);
        System.IO.File.Move(File + ".new", File, true);
    }

    /// <summary>A WAV whose sample(frame, channel) lies in [-1, 1]; 32-bit extensible is float.</summary>
    public string Wav(string name, WaveFormat format, int frames, Func<int, int, double> sample) {
        using var writer = new WaveFileWriter(Path.Combine(Dir, name), format);
        int bytes = format.BitsPerSample / 8;
        // && binds tighter than ||, so 32-bit extensible counts as float while 32-bit plain PCM
        // stays integer.
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat || format.Encoding == WaveFormatEncoding.Extensible && bytes == 4;
        for (int f = 0; f < frames; f++) {
            for (int ch = 0; ch < format.Channels; ch++) {
                var s = sample(f, ch);
                // Writes the low bytes of the scaled long as two's complement. At 24 bits, -0.75 *
                // 8388607 rounds to -6291455, which takes three bytes.
                writer.Write(isFloat ? BitConverter.GetBytes((float)s) : BitConverter.GetBytes((long)Math.Round(s * ((1L << format.BitsPerSample - 1) - 1))), 0, bytes);
            }
        }
        return name;
    }

    /// <summary>A 1 kHz sine of 0.1 s, a whole number of cycles at 44.1 and 48 kHz, so it loops cleanly.</summary>
    public static Func<int, int, double> Tone(int rate, double amplitude = 0.5) => (f, _) => amplitude * Math.Sin(2 * Math.PI * 1000 * f / rate);

    public void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>win-audio started as the app starts it, with its stdout, stderr events and stdin.</summary>
internal sealed class App : IDisposable {
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
    private readonly Process _process;
    private readonly MemoryStream _stdout = new();
    private readonly List<JsonElement> _events = new();

    public App(Endpoints endpoints, params string[] args) {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "win-audio.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["WIN_AUDIO_ENDPOINTS"] = endpoints.File;
        _process = Process.Start(start)!;
        // Stderr carries one JSON event per line.
        _process.ErrorDataReceived += (_, e) => {
            if (e.Data is { } line) lock (_events) _events.Add(JsonDocument.Parse(line).RootElement.Clone());
        };
        _process.BeginErrorReadLine();
        // Stdout is read raw and on its own task: in capture mode it carries binary float frames,
        // and the child would block if the pipe filled.
        Task.Run(() => {
            var buffer = new byte[1 << 16];
            int n;
            while ((n = _process.StandardOutput.BaseStream.Read(buffer)) > 0) {
                lock (_stdout) _stdout.Write(buffer, 0, n);
            }
        });
    }

    public byte[] Stdout { get { lock (_stdout) return _stdout.ToArray(); } }

    public JsonElement Json => JsonDocument.Parse(Encoding.UTF8.GetString(Stdout)).RootElement;

    /// <summary>The last frames of the stream, interleaved left and right.</summary>
    public float[] Tail(int frames) {
        var bytes = Stdout;
        // Only whole stereo frames of 8 bytes are kept: 100 bytes give 24 floats, not 25.
        var floats = new float[Math.Min(frames * 2, bytes.Length / 4 & ~1)];
        // Counts back from the last whole frame, so a trailing partial frame is skipped. With 100
        // bytes and 5 frames, this copies bytes 56 to 96.
        Buffer.BlockCopy(bytes, (bytes.Length / 8 - floats.Length / 2) * 8, floats, 0, floats.Length * 4);
        return floats;
    }

    /// <summary>Waits for a stderr event of the type whose named members read as given.</summary>
    public JsonElement Event(string type, params (string key, string value)[] members) {
        var until = DateTime.UtcNow + Patience;
        while (DateTime.UtcNow < until) {
            lock (_events) {
                foreach (var e in _events) {
                    if (e.GetProperty("type").GetString() == type
                        && members.All(m => e.TryGetProperty(m.key, out var v) && v.ToString() == m.value)) return e;
                }
            }
            Thread.Sleep(20);
        }
        lock (_events) Assert.Fail($"no {type} {string.Join(",", members)} among {string.Join(" ", _events)}");
        // Not reached, because Assert.Fail throws.
        return default;
    }

    public void Send(string line) {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    /// <summary>Closes stdin, as the app does to end the sidecar, and returns the exit code.</summary>
    public int Exit() {
        _process.StandardInput.Close();
        Assert.True(_process.WaitForExit(Patience), "win-audio did not exit");
        // The timed wait is what fails the test; the untimed wait also lets the redirected stderr
        // events finish arriving.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose() {
        // A test that failed before Exit leaves the process running.
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }
}
