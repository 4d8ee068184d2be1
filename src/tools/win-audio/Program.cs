using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Dmo;
using NAudio.Wave;
using System.Text.Json;

namespace SprintWinAudio;

/// <summary>
/// Sprint Windows sidecar. Streaming loopback so ambient sound under the
/// sprint is available to activity gating and readiness.
///
/// stdout: raw PCM, float32 little-endian, 48 kHz stereo.
/// stderr: JSON lines.
/// stdin:  lifecycle. EOF means exit; a "device &lt;id&gt;" line switches the
///         captured endpoint and a bare "device" returns to the default.
///
/// Resilience: with no pick the capture follows the default render endpoint;
/// a pinned id keeps its name, falls back to the default while missing or
/// failing to open, and rebinds on its own when it returns. Endpoint
/// notifications and RecordingStopped both schedule a reopen.
/// </summary>
public static class Program {
    public static int Main(string[] args) {
        try {
            // --play is only recognised as the first argument. The other modes are found anywhere.
            if (args.Length > 0 && args[0] == "--play")
                return Play(args.Length > 1 ? args[1] : null);
            if (args.Contains("--list")) return Devices.List();
            var m = Array.IndexOf(args, "--meter");
            // A following argument that starts with "--" is another flag, not an id, so the
            // default endpoint is metered.
            if (m >= 0) return Devices.Meter(m + 1 < args.Length && !args[m + 1].StartsWith("--")
                ? args[m + 1] : null);
            if (args.Contains("--levels")) return Devices.Levels(TimeSpan.FromMilliseconds(500));

            var i = Array.IndexOf(args, "--device");
            // An empty --device value means the default endpoint.
            string? chosen = i >= 0 && i + 1 < args.Length && args[i + 1].Length > 0
                ? args[i + 1] : null;
            return new LoopbackStream(chosen).Run();
        } catch (Exception e) {
            Events.Write(new { type = "error", phase = "main", hr = Events.Hr(e), reason = e.GetType().Name });
            return 2;
        }
    }

    /// <summary>
    /// Plays a WAV file through the default output in shared mode and waits
    /// up to two minutes for it to finish. Exits 2 when the file is missing
    /// and 1 when playback fails.
    /// </summary>
    private static int Play(string? file) {
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return 2;
        try {
            using var reader = new WaveFileReader(file);
            using var output = new WasapiOut(AudioClientShareMode.Shared, 100);
            output.Init(reader);
            using var done = new ManualResetEventSlim();
            output.PlaybackStopped += (_, _) => done.Set();
            output.Play();
            // A timeout still returns 0.
            done.Wait(TimeSpan.FromMinutes(2));
            return 0;
        } catch {
            return 1;
        }
    }
}

/// <summary>
/// stderr JSON lines. Shared with Devices. Hr is the HRESULT rendered the way
/// winerror.h does, so a failure can be looked up directly.
/// </summary>
internal static class Events {
    private static readonly object Gate = new();

    /// <summary>
    /// Called from the main, capture and notification threads. The lock keeps each JSON line whole.
    /// </summary>
    public static void Write(object payload) {
        lock (Gate) {
            Console.Error.WriteLine(JsonSerializer.Serialize(payload));
            Console.Error.Flush();
        }
    }

    /// <summary>
    /// X8 prints a negative HResult in its unsigned form, for example -2147467259 as 0x80004005.
    /// Zero becomes a JSON null.
    /// </summary>
    public static string? Hr(Exception e) => e.HResult == 0 ? null : $"0x{e.HResult:X8}";
}

/// <summary>
/// Device identity shared with the app: the raw MMDevice endpoint id, which
/// is also what --device and the "device" command take.
/// </summary>
internal static class Devices {
    private static string? DefaultId(MMDeviceEnumerator en, Role role) {
        try {
            // Null when there is no default or the query fails. The matching flags then read false
            // for every device.
            return en.HasDefaultAudioEndpoint(DataFlow.Render, role)
                ? en.GetDefaultAudioEndpoint(DataFlow.Render, role).ID : null;
        } catch {
            return null;
        }
    }

    private static string Name(MMDevice d) {
        // FriendlyName can throw on a device that is mid-removal; the id alone
        // stays correct.
        try { return d.FriendlyName; } catch { return d.ID; }
    }

    public static int List() {
        using var en = new MMDeviceEnumerator();
        var console = DefaultId(en, Role.Console);
        var comms = DefaultId(en, Role.Communications);
        var devices = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
            .Select(d => new { id = d.ID, name = Name(d), isDefaultConsole = d.ID == console, isDefaultComms = d.ID == comms })
            .ToList();
        Console.Out.WriteLine(JsonSerializer.Serialize(new { devices }));
        return 0;
    }

    /// <summary>
    /// Peak of the endpoint's meter, polled at 50 ms and written to stdout as
    /// JSON lines until stdin closes. Binds the same default endpoint as the
    /// capture when no id is given.
    /// </summary>
    public static int Meter(string? id) {
        using var en = new MMDeviceEnumerator();
        MMDevice dev;
        try {
            dev = id != null ? en.GetDevice(id) : en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
        } catch (Exception e) {
            Events.Write(new { type = "error", phase = "meter", hr = Events.Hr(e), reason = e.GetType().Name });
            return 2;
        }

        // Stdin EOF ends metering, as it ends the capture.
        var stop = false;
        new Thread(() => {
            // Reading stdin to EOF is the only stop signal. Metering also ends when a stdout write
            // fails.
            try { Console.OpenStandardInput().CopyTo(Stream.Null); } catch { /* peer gone */ }
            stop = true;
        }) {
            IsBackground = true,
        }.Start();

        var stdout = Console.Out;
        while (!stop) {
            float peak;
            try {
                // An unreadable meter reports 0 rather than ending the stream.
                peak = dev.AudioMeterInformation.MasterPeakValue;
            } catch {
                peak = 0f;
            }
            try {
                stdout.WriteLine(JsonSerializer.Serialize(new { peak }));
                stdout.Flush();
            } catch {
                break;
            }
            Thread.Sleep(50);
        }
        return 0;
    }

    /// <summary>
    /// Highest meter peak of every active render endpoint over the window,
    /// sampled every 50 ms, written to stdout as one JSON document.
    /// </summary>
    public static int Levels(TimeSpan window) {
        using var en = new MMDeviceEnumerator();
        var console = DefaultId(en, Role.Console);
        var comms = DefaultId(en, Role.Communications);
        var active = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        var peaks = new float[active.Count];

        var start = DateTime.UtcNow;
        // Sampling runs at least once even for a zero window. At 500 ms that is about ten polls.
        while (true) {
            for (var i = 0; i < active.Count; i++) {
                try { peaks[i] = Math.Max(peaks[i], active[i].AudioMeterInformation.MasterPeakValue); } catch { /* device lost between calls */ }
            }
            if (DateTime.UtcNow - start >= window) break;
            Thread.Sleep(50);
        }

        var devices = active
            .Select((d, i) => new { id = d.ID, name = Name(d), isDefaultConsole = d.ID == console, isDefaultComms = d.ID == comms, peak = peaks[i] })
            .ToList();
        Console.Out.WriteLine(JsonSerializer.Serialize(new { devices }));
        return 0;
    }
}

internal sealed class LoopbackStream : IMMNotificationClient {
    private const int OutRate = 48_000;
    private const int FrameBytes = 2 * sizeof(float);

    /// <summary>
    /// null is the default endpoint, which is what "system" means. A pick is
    /// remembered and falls back rather than replacing itself: the user asked
    /// for a specific device, and having it quietly become another is both
    /// wrong and indistinguishable from what they chose.
    /// </summary>
    private string? _chosen;
    private bool _onFallback;

    private WasapiLoopbackCapture? _capture;
    private WaveFormat? _format;
    /// <summary>Set when stdin closes or stdout breaks. The main loop spins on this.</summary>
    private volatile bool _stop;
    /// <summary>
    /// One second of stereo float output, 384,000 bytes. It grows when a chunk is larger.
    /// </summary>
    private byte[] _scratch = new byte[OutRate * FrameBytes];
    private readonly object _gate = new();
    private readonly Stream _stdout = Console.OpenStandardOutput();
    private readonly MMDeviceEnumerator _en = new();
    private readonly LinearResampler _resampler = new();

    private volatile bool _reopen;
    private string _reason = "";
    private DateTime _retryAt = DateTime.MinValue;
    private DateTime _startedAt;
    private long _written;
    private DateTime _lastData = DateTime.UtcNow;
    private bool _outageReported;

    public LoopbackStream(string? chosen) {
        _chosen = chosen;
    }

    public int Run() {
        var (bound, err) = OpenTarget(_chosen);
        // This checks the capture rather than the error, because a pinned device that failed with
        // a working fallback returns an error but still leaves a live capture.
        if (_capture == null) {
            Events.Write(new { type = "error", phase = "open", hr = err is { } ? Events.Hr(err) : null, reason = err?.GetType().Name });
            return 2;
        }
        // A chosen id that resolved but will not open is the same situation as
        // one that did not resolve: the user asked for a device that is not the
        // one we are capturing.
        _onFallback = bound == "missing" || bound == "open_failed";
        Events.Write(new { type = "started", ch = _format!.Channels, rate = _format!.SampleRate, device = bound, fallbackReason = err is { } ? Events.Hr(err) : null });

        // Registered unconditionally, not only when bound to the default:
        // pinning must not be what makes removal silent.
        try { _en.RegisterEndpointNotificationCallback(this); } catch { /* we find out at reopen */ }

        new Thread(ReadCommands) { IsBackground = true }.Start();

        _startedAt = DateTime.UtcNow;
        while (!_stop) {
            Thread.Sleep(10);
            // Reopen runs here on the main loop, never on the notification or capture thread.
            if (_reopen && DateTime.UtcNow >= _retryAt) Reopen();
            // Loopback capture delivers nothing while the render endpoint is
            // idle, so silence is filled in to keep the stream's clock true.
            if ((DateTime.UtcNow - _lastData).TotalMilliseconds > 60) FillSilence();
        }

        try { _en.UnregisterEndpointNotificationCallback(this); } catch { /* noop */ }
        CloseCapture();
        return 0;
    }

    /// <summary>
    /// What "acquire" and "reopen" share: open the chosen device if there is
    /// one, falling back to the default endpoint otherwise. Reports which kind
    /// of device was actually opened ("default", "chosen", "missing" or
    /// "open_failed") together with the error that caused any fallback.
    /// </summary>
    private (string bound, Exception? error) OpenTarget(string? chosen) {
        if (chosen == null) return ("default", OpenDevice(null));
        var err = OpenDevice(chosen);
        if (err == null) return ("chosen", null);

        // Gone entirely versus failing to open are different situations and
        // should read differently on the app's side.
        var missing = !IsActive(chosen);
        var fb = OpenDevice(null);
        // When the fallback also fails, its error is returned and _capture stays unchanged.
        // Otherwise the error that caused the fallback is returned.
        return (missing ? "missing" : "open_failed", fb ?? err);
    }

    private bool IsActive(string id) {
        try { return _en.GetDevice(id).State == DeviceState.Active; } catch { return false; }
    }

    /// <summary>
    /// Starts a loopback capture on the device (or the default endpoint) and
    /// swaps it in for the current one. Returns the failure, or null.
    /// </summary>
    private Exception? OpenDevice(string? id) {
        try {
            var device = id != null ? _en.GetDevice(id) : _en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);

            // The new capture starts before the swap, so the old one keeps running until this
            // succeeds. If anything throws, _capture is left untouched.
            var fresh = new WasapiLoopbackCapture(device);
            fresh.DataAvailable += OnData;
            fresh.RecordingStopped += OnStopped;
            fresh.StartRecording();

            WasapiLoopbackCapture? old;
            // The swap and resampler reset happen under _gate so they cannot land in the middle of
            // a WriteFrames call.
            lock (_gate) {
                old = _capture;
                _capture = fresh;
                _format = fresh.WaveFormat;
                _resampler.Reset(_format.SampleRate, OutRate);
            }
            Close(old);
            return null;
        } catch (Exception e) {
            return e;
        }
    }

    private void CloseCapture() {
        var c = _capture;
        _capture = null;
        Close(c);
    }

    private void Close(WasapiLoopbackCapture? c) {
        if (c == null) return;
        c.DataAvailable -= OnData;
        c.RecordingStopped -= OnStopped;
        try { c.StopRecording(); } catch { /* noop */ }
        try { c.Dispose(); } catch { /* noop */ }
    }

    private void ReadCommands() {
        try {
            using var stdin = new StreamReader(Console.OpenStandardInput());
            while (stdin.ReadLine() is { } raw) {
                var line = raw.Trim();
                if (line == "device" || line.StartsWith("device ")) {
                    // null restores following the OS default, which is how "system" is
                    // spelled here and elsewhere. A device id from the app's picker.
                    var arg = line.Length > 6 ? line[6..].Trim() : "";
                    _chosen = arg.Length > 0 ? arg : null;
                    // Cleared so the next reopen tries the new pick before falling back.
                    _onFallback = false;
                    Schedule("switched");
                }
            }
        } catch { /* noop */ }
        // Stdin EOF or a read failure ends the main loop.
        _stop = true;
    }

    private void OnData(object? sender, WaveInEventArgs e) {
        // A replaced capture can still deliver buffers, so only the current one writes. Empty
        // buffers are dropped.
        if (sender != _capture || e.BytesRecorded == 0) return;

        var format = _format!;
        int channels = format.Channels;
        int bytes = format.BitsPerSample / 8;
        // Integer division drops any partial trailing frame.
        int frames = e.BytesRecorded / (bytes * channels);
        var stereo = new float[frames * 2];
        bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
            || (format is WaveFormatExtensible ext && ext.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);

        for (int f = 0; f < frames; f++) {
            float left = 0f, right = 0f;
            for (int ch = 0; ch < channels; ch++) {
                float s = Sample(e.Buffer, (f * channels + ch) * bytes, bytes, isFloat);
                if (channels == 1) {
                    left = s;
                    right = s;
                } else if (ch == 0) {
                    left += s;
                } else if (ch == 1) {
                    right += s;
                } else if (ch == 2) {
                    // 0.707 is about 1/√2, which splits the centre equally across both sides
                    // without raising its power.
                    left += 0.707f * s;
                    right += 0.707f * s;
                } else if (ch != 3 || channels < 6) {
                    // Channel 3 of a 5.1 or wider layout is the LFE and is left out.
                    if (ch % 2 == 0) left += 0.707f * s;
                    else right += 0.707f * s;
                }
            }
            // Summed channels can pass full scale: front, centre and side at 1.0 give 1 + 0.707 +
            // 0.707 = 2.414 on one side.
            stereo[f * 2] = Math.Clamp(left, -1f, 1f);
            stereo[f * 2 + 1] = Math.Clamp(right, -1f, 1f);
        }

        var output = _resampler.Process(stereo);
        _lastData = DateTime.UtcNow;
        WriteFrames(output);
    }

    private static float Sample(byte[] buf, int offset, int bytes, bool isFloat) {
        if (isFloat && bytes == 4) return BitConverter.ToSingle(buf, offset);
        switch (bytes) {
            case 2:
                return BitConverter.ToInt16(buf, offset) / 32768f;
            case 3:
                // Casting the top byte to sbyte sign-extends the 24-bit sample, and 2^23 scales it
                // to [-1, 1).
                return (buf[offset] | buf[offset + 1] << 8 | (sbyte)buf[offset + 2] << 16) / 8388608f;
            case 4:
                return BitConverter.ToInt32(buf, offset) / 2147483648f;
            default:
                return 0f;
        }
    }

    private void WriteFrames(float[] interleaved) {
        int count = interleaved.Length * sizeof(float);
        // The capture thread and the main loop both write here. The lock keeps frames from
        // interleaving and guards the shared _scratch buffer.
        lock (_gate) {
            if (_scratch.Length < count) _scratch = new byte[count];
            Buffer.BlockCopy(interleaved, 0, _scratch, 0, count);
            try {
                _stdout.Write(_scratch, 0, count);
                _stdout.Flush();
            } catch {
                _stop = true;
            }
            // Counts stereo frames, the unit FillSilence compares against.
            _written += interleaved.Length / 2;
        }
    }

    private void FillSilence() {
        // Expected frames at wall-clock time minus frames written. For example, 2 s after start
        // with 90,000 written, 6,000 zero frames are owed. When capture ran ahead the result is
        // negative and nothing is written.
        var missing = (long)((DateTime.UtcNow - _startedAt).TotalSeconds * OutRate) - _written;
        while (missing > 0 && !_stop) {
            // Silence is written in blocks of at most 4,800 frames (100 ms), so a long gap never
            // needs one huge buffer and _stop is checked between blocks.
            var frames = (int)Math.Min(missing, OutRate / 10);
            WriteFrames(new float[frames * 2]);
            missing -= frames;
        }
    }

    // Reopen the moment a capture stops with an error rather than waiting on
    // an endpoint notification that may never come.
    private void OnStopped(object? sender, StoppedEventArgs e) {
        if (_stop) return;
        // The old capture raises this after being replaced; only the current
        // one counts.
        if (sender != _capture) return;
        // A null exception is an ordinary stop and needs no reopen.
        if (e.Exception == null)
            return;

        Events.Write(new { type = "lost", hr = Events.Hr(e.Exception), reason = e.Exception.GetType().Name });
        Schedule("lost");
    }

    /// <summary>
    /// Rings the door rather than opening it: the notification runs on the COM
    /// thread that delivered the event and must not block on audio state.
    /// </summary>
    private void Schedule(string reason) {
        // _reopen is volatile and written last, so the main loop sees _reason and _retryAt before
        // it sees the flag.
        _reason = reason;
        _retryAt = DateTime.UtcNow;
        _reopen = true;
    }

    private void Reopen() {
        _reopen = false;
        // While on fallback, reopens target the default. The pin is retried only after
        // OnDeviceStateChanged reports it active again and clears _onFallback.
        var target = _onFallback ? null : _chosen;
        var before = _capture;
        var (bound, err) = OpenTarget(target);

        // Nothing new opened: neither the target nor its fallback.
        if (_capture == before) {
            if (!_outageReported) {
                Events.Write(new { type = "reopen_failed", hr = err is { } ? Events.Hr(err) : null, reason = err?.GetType().Name });
                _outageReported = true;
            }
            // Retries once a second. Only the first failure of an outage is reported.
            _retryAt = DateTime.UtcNow.AddSeconds(1);
            _reopen = true;
            return;
        }

        var tripped = bound == "missing" || bound == "open_failed";
        if (tripped) {
            // Only a pinned device has a fallback that means something else, so
            // only that case is a behaviour change worth reporting.
            Events.Write(new { type = "fallback", to = bound, hr = err is { } ? Events.Hr(err) : null });
            _onFallback = true;
        }

        // A successful reopen ends the outage, so the next failure is reported again.
        _outageReported = false;

        // While on fallback the device reads "fallback", including after a default-device change.
        Events.Write(new { type = "reopened", reason = _reason, ch = _format!.Channels, rate = _format!.SampleRate, device = _onFallback ? "fallback" : bound });
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) {
        // Only the console render default is followed, and only when no device is pinned or the
        // pin is on fallback.
        if (flow == DataFlow.Render && role == Role.Console && (_chosen == null || _onFallback)) {
            Schedule("default_changed");
        }
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) {
        // Notifications for any device other than the pin are ignored.
        if (_chosen == null || deviceId != _chosen) return;
        if (_onFallback && newState == DeviceState.Active) {
            _onFallback = false;
            Schedule("restored");
            return;
        }
        // Disabled, unplugged and not-present all mean the pinned device is gone.
        if (!_onFallback && newState != DeviceState.Active) {
            Schedule("lost");
        }
    }

    public void OnDeviceAdded(string pwstrDeviceId) { }

    public void OnDeviceRemoved(string deviceId) {
        if (deviceId == _chosen && !_onFallback) Schedule("lost");
    }

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
}

/// <summary>
/// Linear interpolation across chunk boundaries. WASAPI delivers whatever frame
/// count the engine period dictates, so per-chunk resampling would need both a
/// rate conversion and a carry mechanism.
/// </summary>
internal sealed class LinearResampler {
    private double _ratio = 1;
    private double _pos;
    private float _prevL, _prevR;
    private bool _hasPrev;

    public void Reset(int inRate, int outRate) {
        // The ratio is input frames per output frame. At 44.1 kHz into 48 kHz it is 0.91875, so
        // each input frame yields about 1.088 output frames.
        _ratio = (double)inRate / outRate;
        _pos = 0;
        _hasPrev = false;
    }

    /// <summary>
    /// Plain linear interpolation without anti-aliasing, accepted for ambient
    /// capture. Input at the output rate passes through unchanged.
    /// </summary>
    public float[] Process(float[] stereo) {
        int frames = stereo.Length / 2;
        // At the output rate the same array is returned untouched, and the position and saved
        // frame are not updated.
        if (Math.Abs(_ratio - 1.0) < 1e-9) return stereo;

        // This is only a capacity hint. With 1024 frames at ratio 0.91875 it is 1114 frames, or
        // 2228 floats plus 4.
        var output = new List<float>((int)(frames / _ratio) * 2 + 4);
        while (true) {
            int i = (int)Math.Floor(_pos);
            int next = i + 1;
            if (next >= frames) break;
            double frac = _pos - i;

            // An index of -1 means the previous chunk's last frame, kept in _prevL/_prevR.
            float al = i < 0 ? _prevL : stereo[i * 2];
            float ar = i < 0 ? _prevR : stereo[i * 2 + 1];
            // With no earlier frame saved, the chunk's own first frame stands in for it.
            if (i < 0 && !_hasPrev) { al = stereo[0]; ar = stereo[1]; }
            float bl = stereo[next * 2];
            float br = stereo[next * 2 + 1];

            output.Add((float)(al + (bl - al) * frac));
            output.Add((float)(ar + (br - ar) * frac));
            _pos += _ratio;
        }
        // Rebasing the position makes it relative to the next chunk. The loop stops once the
        // position reaches the last frame, so here it lies between -1 and -1 + ratio, and the next
        // call interpolates from the saved last frame (index -1) into that chunk's first frame.
        _pos -= frames;
        if (frames > 0) {
            _prevL = stereo[(frames - 1) * 2];
            _prevR = stereo[(frames - 1) * 2 + 1];
            _hasPrev = true;
        }
        return output.ToArray();
    }
}
