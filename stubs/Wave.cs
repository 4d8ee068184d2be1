// Stand-in, off Windows, for Windows Core Audio (WASAPI loopback capture and shared-mode
// output) as NAudio.Wasapi 2.2.1 exposes it: only the members win-audio calls. An endpoint's
// sound is its WAV from the endpoints file, looped on the wall clock.
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace NAudio.Wave {
    /// <summary>A WAV file's frames in the format that Windows would report as the mix format.</summary>
    internal sealed class Sound {
        public Sound(string path) {
            using var reader = new WaveFileReader(path);
            Format = MixFormat(reader.WaveFormat);
            Data = new byte[reader.Length - reader.Length % Format.BlockAlign];
            reader.ReadExactly(Data);
        }

        public WaveFormat Format { get; }
        public byte[] Data { get; }

        /// <summary>The frame the wall clock is at, so separate processes agree on the loop's place.</summary>
        public static long Clock(int rate) => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * rate / 1000;

        /// <summary>Frames [from, from + count) of the sound looped.</summary>
        public byte[] Take(long from, int count) {
            var block = Format.BlockAlign;
            var bytes = new byte[Data.Length == 0 ? 0 : count * block];
            for (int i = 0; i < bytes.Length; i += block) {
                Buffer.BlockCopy(Data, (int)((from + i / block) % (Data.Length / block)) * block, bytes, i, block);
            }
            return bytes;
        }

        /// <summary>
        /// WaveFileReader reports an extensible header as plain extra data; Windows hands
        /// the mix format over as a WaveFormatExtensible, which is what the caller tests for.
        /// </summary>
        private static WaveFormat MixFormat(WaveFormat format) {
            if (format.Encoding != WaveFormatEncoding.Extensible) return format;
            using var chunk = new MemoryStream();
            format.Serialize(new BinaryWriter(chunk));
            var handle = GCHandle.Alloc(chunk.ToArray(), GCHandleType.Pinned);
            try {
                // Serialize starts with the chunk's length; the structure follows it.
                return WaveFormat.MarshalFromPtr(handle.AddrOfPinnedObject() + 4);
            } finally {
                handle.Free();
            }
        }
    }

    public sealed class WasapiLoopbackCapture : IDisposable {
        private readonly string _id;
        private readonly Sound? _sound;
        private volatile bool _recording;

        public WasapiLoopbackCapture(MMDevice captureDevice) {
            if (captureDevice.State != DeviceState.Active) throw EndpointSet.Invalidated();
            _id = captureDevice.ID;
            _sound = captureDevice.Endpoint.Wav is { } wav ? new Sound(wav) : null;
            WaveFormat = _sound?.Format ?? WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
        }

        public WaveFormat WaveFormat { get; }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording() {
            _recording = true;
            new Thread(Record) { IsBackground = true }.Start();
        }

        /// <summary>Every ~10 ms, the whole frames due since the last round; nothing while idle.</summary>
        private void Record() {
            var position = Sound.Clock(WaveFormat.SampleRate);
            Exception? error = null;
            while (_recording) {
                Thread.Sleep(10);
                EndpointSet set;
                try { set = EndpointSet.Read(); } catch { continue; }
                if (set.Find(_id)?.State != DeviceState.Active) {
                    error = EndpointSet.Invalidated();
                    break;
                }
                var now = Sound.Clock(WaveFormat.SampleRate);
                var bytes = _sound?.Take(position, (int)(now - position)) ?? [];
                position = now;
                if (bytes.Length > 0) DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
            }
            _recording = false;
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void StopRecording() => _recording = false;

        public void Dispose() => StopRecording();
    }

    public sealed class WasapiOut : IDisposable {
        private readonly int _latency;
        private IWaveProvider? _source;
        private volatile bool _playing;

        public WasapiOut(AudioClientShareMode shareMode, int latency) {
            _latency = latency;
        }

        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        /// <summary>Binds the default console endpoint, as shared-mode output does.</summary>
        public void Init(IWaveProvider waveProvider) {
            using var en = new MMDeviceEnumerator();
            en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            _source = waveProvider;
        }

        /// <summary>Pulls the source in latency-sized chunks at its real-time pace until it ends.</summary>
        public void Play() {
            var source = _source!;
            _playing = true;
            // Nothing reaches an endpoint in this stub: the source is only read and slept through
            // at its byte rate, whereas NAudio's WasapiOut renders it.
            new Thread(() => {
                var chunk = new byte[source.WaveFormat.ConvertLatencyToByteSize(_latency)];
                int read;
                while (_playing && (read = source.Read(chunk, 0, chunk.Length)) > 0) {
                    Thread.Sleep(TimeSpan.FromSeconds((double)read / source.WaveFormat.AverageBytesPerSecond));
                }
                PlaybackStopped?.Invoke(this, new StoppedEventArgs());
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _playing = false;
    }
}
