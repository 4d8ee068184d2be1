// Stand-in, off Windows, for Windows Core Audio (the MMDevice API) as NAudio.Wasapi 2.2.1
// exposes it: only the members win-audio calls. The endpoints come from the JSON file named
// by WIN_AUDIO_ENDPOINTS, read afresh on each call; no variable means no endpoints.
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace NAudio.CoreAudioApi {
    public enum DataFlow { Render }

    public enum Role { Console, Communications = 2 }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8 }

    public enum AudioClientShareMode { Shared }

    public struct PropertyKey { }

    /// <summary>One endpoint of the file. Wav, the sound it renders in a loop, is null while idle.</summary>
    internal sealed record Endpoint(string Id, string Name, DeviceState State, string? Wav);

    /// <summary>One read of the endpoints file, with the WAV paths made absolute.</summary>
    internal sealed record EndpointSet(string? DefaultConsole, string? DefaultComms, List<Endpoint> Endpoints) {
        private static readonly JsonSerializerOptions Options = new() {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() },
        };

        public static EndpointSet Read() {
            var path = Environment.GetEnvironmentVariable("WIN_AUDIO_ENDPOINTS");
            if (string.IsNullOrEmpty(path)) return new(null, null, new());
            var set = JsonSerializer.Deserialize<EndpointSet>(File.ReadAllText(path), Options)!;
            var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
            return set with { Endpoints = set.Endpoints.Select(e => e.Wav == null ? e : e with { Wav = Path.Combine(dir, e.Wav) }).ToList() };
        }

        public Endpoint? Find(string? id) => Endpoints.Find(e => e.Id == id);

        public string? Default(Role role) => role == Role.Console ? DefaultConsole : DefaultComms;

        /// <summary>E_NOTFOUND, as Windows answers for an unknown id or a missing default.</summary>
        public static COMException NotFound() => new("Element not found.", unchecked((int)0x80070490));

        /// <summary>AUDCLNT_E_DEVICE_INVALIDATED.</summary>
        public static COMException Invalidated() => new("The audio endpoint device has been unplugged or disabled.", unchecked((int)0x88890004));
    }

    public sealed class MMDeviceEnumerator : IDisposable {
        private volatile IMMNotificationClient? _client;

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            EndpointSet.Read().Endpoints.Where(e => (e.State & dwStateMask) != 0).Select(e => new MMDevice(e)).ToList();

        public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) {
            var set = EndpointSet.Read();
            return set.Find(set.Default(role))?.State == DeviceState.Active;
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) {
            var set = EndpointSet.Read();
            return new MMDevice(set.Find(set.Default(role)) ?? throw EndpointSet.NotFound());
        }

        public MMDevice GetDevice(string id) => new(EndpointSet.Read().Find(id) ?? throw EndpointSet.NotFound());

        /// <summary>Polls the file every 100 ms and tells the client what changed since the last read.</summary>
        public int RegisterEndpointNotificationCallback(IMMNotificationClient client) {
            var before = EndpointSet.Read();
            // Here a second registration replaces the first and ends its polling thread; Windows
            // keeps each registered client.
            _client = client;
            new Thread(() => {
                while (_client == client) {
                    Thread.Sleep(100);
                    EndpointSet now;
                    try { now = EndpointSet.Read(); } catch { continue; }
                    foreach (var e in now.Endpoints) {
                        var old = before.Find(e.Id);
                        if (old == null) client.OnDeviceAdded(e.Id);
                        else if (old.State != e.State) client.OnDeviceStateChanged(e.Id, e.State);
                    }
                    foreach (var e in before.Endpoints.Where(e => now.Find(e.Id) == null)) client.OnDeviceRemoved(e.Id);
                    // Only these two roles are reported here; Windows also calls
                    // OnDefaultDeviceChanged for the multimedia role.
                    foreach (var role in new[] { Role.Console, Role.Communications }) {
                        if (now.Default(role) != before.Default(role)) client.OnDefaultDeviceChanged(DataFlow.Render, role, now.Default(role)!);
                    }
                    before = now;
                }
            }) { IsBackground = true }.Start();
            return 0;
        }

        /// <summary>
        /// The argument is ignored here and whichever client is registered is dropped; Windows
        /// removes only the client passed.
        /// </summary>
        public int UnregisterEndpointNotificationCallback(IMMNotificationClient client) {
            _client = null;
            return 0;
        }

        public void Dispose() => _client = null;
    }

    public sealed class MMDevice {
        internal MMDevice(Endpoint endpoint) {
            Endpoint = endpoint;
        }

        internal Endpoint Endpoint { get; }
        public string ID => Endpoint.Id;
        public string FriendlyName => Endpoint.Name;
        public DeviceState State => Endpoint.State;
        public AudioMeterInformation AudioMeterInformation => new(ID);
    }

    public sealed class AudioMeterInformation {
        private readonly string _id;

        internal AudioMeterInformation(string id) {
            _id = id;
        }

        /// <summary>Highest absolute sample of the endpoint's sound over the last 10 ms; 0 while idle or inactive.</summary>
        public float MasterPeakValue {
            get {
                var e = EndpointSet.Read().Find(_id);
                if (e?.State != DeviceState.Active || e.Wav == null) return 0f;
                var sound = new Sound(e.Wav);
                int frames = sound.Format.SampleRate / 100;
                var bytes = sound.Take(Sound.Clock(sound.Format.SampleRate) - frames, frames);
                var samples = new float[bytes.Length / (sound.Format.BitsPerSample / 8)];
                new RawSourceWaveStream(bytes, 0, bytes.Length, sound.Format.AsStandardWaveFormat()).ToSampleProvider().Read(samples, 0, samples.Length);
                return samples.Length == 0 ? 0f : samples.Max(Math.Abs);
            }
        }
    }
}

namespace NAudio.CoreAudioApi.Interfaces {
    public interface IMMNotificationClient {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
    }
}
