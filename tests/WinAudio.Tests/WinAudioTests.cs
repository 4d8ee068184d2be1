using System.Diagnostics;
using System.Text;
using System.Text.Json;
using NAudio.Wave;
using Xunit;

namespace WinAudio.Tests;

public class WinAudioTests : IDisposable {
    private readonly Endpoints _endpoints = new();
    private readonly string _tone;

    public WinAudioTests() {
        // The tone has 4,410 frames at 44.1 kHz, so 0.1 s or 100 cycles at amplitude 0.5, which is
        // why peaks are checked against 0.45 to 0.55.
        _tone = _endpoints.Wav("tone.wav", new WaveFormat(44_100, 16, 2), 4_410, Endpoints.Tone(44_100));
    }

    public void Dispose() => _endpoints.Dispose();

    /// <summary>
    /// Even indices are left and odd are right; Max throws on an empty tail, so a stream with no
    /// frames fails here.
    /// </summary>
    private static float Peak(float[] samples, int channel) => samples.Where((_, i) => i % 2 == channel).Max(Math.Abs);

    [Fact]
    public void ListGivesActiveEndpointsWithTheirDefaults() {
        // The unplugged endpoint c must not be listed; a is the console default and b the
        // communications default.
        _endpoints.Write("a", "b", ("a", "Active", null), ("b", "Active", null), ("c", "Unplugged", null));
        using var app = new App(_endpoints, "--list");
        Assert.Equal(0, app.Exit());
        var devices = app.Json.GetProperty("devices").EnumerateArray()
            .Select(d => $"{d.GetProperty("id")} {d.GetProperty("isDefaultConsole")} {d.GetProperty("isDefaultComms")}");
        Assert.Equal(["a True False", "b False True"], devices);
    }

    [Fact]
    public void LevelsGivesEachEndpointsPeak() {
        _endpoints.Write("t", "t", ("t", "Active", _tone), ("idle", "Active", null));
        using var app = new App(_endpoints, "--levels");
        Assert.Equal(0, app.Exit());
        var peaks = app.Json.GetProperty("devices").EnumerateArray().ToDictionary(d => d.GetProperty("id").GetString()!, d => d.GetProperty("peak").GetSingle());
        Assert.InRange(peaks["t"], 0.45f, 0.55f);
        Assert.Equal(0f, peaks["idle"]);
    }

    [Fact]
    public void MeterStreamsPeaksUntilStdinClosesAndRejectsAnUnknownId() {
        _endpoints.Write("idle", null, ("t", "Active", _tone), ("idle", "Active", null));
        using (var app = new App(_endpoints, "--meter", "t")) {
            // SpinUntil returns false on timeout, and the test goes on to Exit either way; the
            // parse below then checks the first line.
            SpinWait.SpinUntil(() => app.Stdout.Count(b => b == '\n') >= 3, TimeSpan.FromSeconds(20));
            Assert.Equal(0, app.Exit());
            var first = JsonDocument.Parse(Encoding.UTF8.GetString(app.Stdout).Split('\n')[0]);
            Assert.InRange(first.RootElement.GetProperty("peak").GetSingle(), 0.45f, 0.55f);
        }
        using var unknown = new App(_endpoints, "--meter", "nope");
        Assert.Equal(2, unknown.Exit());
        unknown.Event("error", ("phase", "meter"), ("hr", "0x80070490"));
    }

    [Fact]
    public void PlayWaitsForTheSoundAndTellsMissingFromBrokenFiles() {
        _endpoints.Write("t", null, ("t", "Active", null));
        // 22,050 frames at 44.1 kHz last 0.5 s, which gives the lower bound on the elapsed time.
        var clip = Path.Combine(_endpoints.Dir, _endpoints.Wav("clip.wav", new WaveFormat(44_100, 16, 2), 22_050, Endpoints.Tone(44_100)));
        var clock = Stopwatch.StartNew();
        using (var app = new App(_endpoints, "--play", clip)) Assert.Equal(0, app.Exit());
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.5), $"played in {clock.Elapsed}");

        using (var app = new App(_endpoints, "--play", Path.Combine(_endpoints.Dir, "none.wav"))) Assert.Equal(2, app.Exit());
        // The endpoints file exists but is not a WAV, so this exit code, 1, differs from the 2 for
        // a missing file.
        using (var app = new App(_endpoints, "--play", _endpoints.File)) Assert.Equal(1, app.Exit());
    }

    [Fact]
    public void CaptureDownmixesTheDefaultEndpointToFloatStereoWithoutTheLfe() {
        // 5.1: the front-left tone goes left only; the LFE tone is left out.
        var tone = Endpoints.Tone(44_100);
        var wav = _endpoints.Wav("surround.wav", new WaveFormatExtensible(44_100, 16, 6), 4_410, (f, ch) => ch is 0 or 3 ? tone(f, ch) : 0);
        _endpoints.Write("s", null, ("s", "Active", wav));
        using var app = new App(_endpoints);
        // started reports the source format, 6 channels at 44.1 kHz, while stdout is still float
        // stereo.
        app.Event("started", ("ch", "6"), ("rate", "44100"), ("device", "default"));
        Thread.Sleep(500);
        // 9,600 frames are 0.2 s at 48 kHz, taken after half a second of streaming.
        var tail = app.Tail(9_600);
        Assert.Equal(0, app.Exit());
        Assert.InRange(Peak(tail, 0), 0.45f, 0.55f);
        Assert.Equal(0f, Peak(tail, 1));
    }

    [Fact]
    public void DeviceLinesSwitchTheCaptureAndReturnToTheDefault() {
        // The default has no WAV, so the tone can only come from the chosen endpoint t.
        _endpoints.Write("idle", null, ("idle", "Active", null), ("t", "Active", _tone));
        using var app = new App(_endpoints);
        app.Event("started", ("device", "default"));
        app.Send("device t");
        app.Event("reopened", ("reason", "switched"), ("device", "chosen"));
        Thread.Sleep(500);
        Assert.InRange(Peak(app.Tail(4_800), 0), 0.45f, 0.55f);
        app.Send("device");
        app.Event("reopened", ("reason", "switched"), ("device", "default"));
        Thread.Sleep(500);
        // Back on the idle default, the last 0.1 s must hold no trace of t's tone.
        Assert.Equal(0f, Peak(app.Tail(4_800), 0));
        Assert.Equal(0, app.Exit());
    }

    [Fact]
    public void APinnedEndpointFallsBackWhileUnpluggedAndIsRestored() {
        _endpoints.Write("idle", null, ("idle", "Active", null), ("p", "Active", _tone));
        using var app = new App(_endpoints, "--device", "p");
        app.Event("started", ("device", "chosen"));
        _endpoints.Write("idle", null, ("idle", "Active", null), ("p", "Unplugged", _tone));
        app.Event("lost", ("hr", "0x88890004"));
        app.Event("fallback", ("to", "missing"));
        app.Event("reopened", ("device", "fallback"));
        // The stand-in polls the file every 100 ms: let it see the unplug before the return.
        Thread.Sleep(1_000);
        _endpoints.Write("idle", null, ("idle", "Active", null), ("p", "Active", _tone));
        app.Event("reopened", ("reason", "restored"), ("device", "chosen"));
        // Lost with the default gone too: the failure is told, and retried until the default is back.
        _endpoints.Write("idle", null, ("idle", "Unplugged", null), ("p", "Unplugged", _tone));
        app.Event("reopen_failed");
        // Windows' default now becomes t, whose 44.1 kHz tone makes the reopen report rate 44100
        // rather than the 48 kHz of an idle endpoint.
        _endpoints.Write("t", null, ("idle", "Unplugged", null), ("p", "Unplugged", _tone), ("t", "Active", _tone));
        app.Event("reopened", ("reason", "lost"), ("device", "fallback"), ("rate", "44100"));
        Assert.Equal(0, app.Exit());
    }

    [Fact]
    public void TheDefaultIsFollowedWhenItChanges() {
        _endpoints.Write("a", null, ("a", "Active", null), ("b", "Active", _tone));
        using var app = new App(_endpoints);
        app.Event("started", ("device", "default"), ("rate", "48000"));
        _endpoints.Write("b", null, ("a", "Active", null), ("b", "Active", _tone));
        app.Event("reopened", ("reason", "default_changed"), ("device", "default"), ("rate", "44100"));
        Assert.Equal(0, app.Exit());
    }

    [Theory]
    [InlineData("absent", "missing")]
    [InlineData("broken", "open_failed")]
    public void APickThatWillNotOpenStartsOnTheDefault(string pick, string device) {
        File.WriteAllText(Path.Combine(_endpoints.Dir, "broken.wav"), "not a wav");
        // absent is not in the file and is not found, while broken is listed but its WAV fails to
        // parse when capture opens; both cases start on t at 44.1 kHz.
        _endpoints.Write("t", null, ("t", "Active", _tone), ("broken", "Active", "broken.wav"));
        using var app = new App(_endpoints, "--device", pick);
        app.Event("started", ("device", device), ("rate", "44100"));
        Assert.Equal(0, app.Exit());
    }

    /// <summary>
    /// The six-channel case checks the 5.1 mix: left is 0.1 + 0.707 * (0.3 + 0.05) ≈ 0.347 and
    /// right is 0.2 + 0.707 * (0.3 + 0.06) ≈ 0.455, with centre and surround scaled by 0.707 and
    /// the LFE's 0.4 dropped; the mono case copies -0.5 to both sides.
    /// </summary>
    [Theory]
    [InlineData(24, false, new[] { -0.75, 0.25 }, -0.75, 0.25)]
    [InlineData(32, false, new[] { -0.75, 0.25 }, -0.75, 0.25)]
    [InlineData(32, true, new[] { -0.75, 0.25 }, -0.75, 0.25)]
    [InlineData(16, false, new[] { -0.5 }, -0.5, -0.5)]
    [InlineData(16, false, new[] { 0.1, 0.2, 0.3, 0.4, 0.05, 0.06 }, 0.1 + 0.707 * 0.35, 0.2 + 0.707 * 0.36)]
    public void SamplesAreConvertedAndDownmixed(int bits, bool extensible, double[] channels, double left, double right) {
        var format = extensible ? new WaveFormatExtensible(48_000, bits, channels.Length) : new WaveFormat(48_000, bits, channels.Length);
        _endpoints.Write("c", null, ("c", "Active", _endpoints.Wav("c.wav", format, 4_800, (_, ch) => channels[ch])));
        using var app = new App(_endpoints);
        app.Event("started");
        Thread.Sleep(500);
        // All-zero frames are skipped, and more than 4,800 must remain, which is over half of the
        // 0.2 s tail.
        var frames = app.Tail(9_600).Chunk(2).Where(f => f[0] != 0 || f[1] != 0).ToList();
        Assert.Equal(0, app.Exit());
        Assert.True(frames.Count > 4_800, $"{frames.Count} frames of sound");
        Assert.All(frames, f => {
            Assert.Equal(left, f[0], 0.001);
            Assert.Equal(right, f[1], 0.001);
        });
    }

    [Fact]
    public void ResamplingTo48kHzIsSmoothAcrossChunks() {
        _endpoints.Write("t", null, ("t", "Active", _tone));
        using var app = new App(_endpoints);
        app.Event("started");
        Thread.Sleep(1_500);
        // 48,000 frames are the last second at 48 kHz, taken after 1.5 s so that resampled output
        // fills it.
        var left = app.Tail(48_000).Where((_, i) => i % 2 == 0).ToArray();
        Assert.Equal(0, app.Exit());
        // A 1 kHz sine at 48 kHz: 2000 zero crossings a second, and a second difference
        // of at most 0.5 * (2 pi / 48)^2 ~ 0.009. A join that drops or repeats a frame jumps.
        var crossings = Enumerable.Range(1, left.Length - 1).Count(i => left[i - 1] < 0 != left[i] < 0);
        // 2,000 crossings with 3% slack for the edges and clock jitter.
        Assert.InRange(crossings, 1_940, 2_060);
        // 0.03 is about three times the sine's largest second difference of 0.009, so only a
        // dropped or repeated frame exceeds it.
        var jumps = Enumerable.Range(1, left.Length - 2).Count(i => Math.Abs(left[i + 1] - 2 * left[i] + left[i - 1]) > 0.03);
        Assert.True(jumps < 10, $"{jumps} jumps in a second of 1 kHz sine");
    }

    [Fact]
    public void SilenceKeepsTheStreamOnTheClockWhileTheEndpointIsIdle() {
        _endpoints.Write("idle", null, ("idle", "Active", null));
        using var app = new App(_endpoints);
        app.Event("started");
        var clock = Stopwatch.StartNew();
        var before = app.Stdout.Length / 8;
        Thread.Sleep(2_000);
        // Stdout bytes divided by 8 gives stereo float frames; silence must still arrive at about
        // 48,000 frames a second, within 15%.
        var frames = app.Stdout.Length / 8 - before;
        Assert.Equal(0, app.Exit());
        Assert.InRange(frames / 48_000.0 / clock.Elapsed.TotalSeconds, 0.85, 1.15);
    }
}
