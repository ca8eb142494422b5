// Stand-in for the phone's hardware and storage APIs: camera (Windows.Phone.Media.Capture, Microsoft.Devices),
// accelerometer, XNA sound, and the isolated-store application settings.
// A plain device: a back camera with focus whose preview is a synthetic frame, and a phone lying still unless shaken.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using Windows.Foundation;
using Windows.Phone.Media.Capture;

namespace Windows.Phone.Media.Capture
{
    public enum CameraSensorLocation { Back, Front }
    public enum CameraFocusStatus { Locked, NotLocked }
    public enum VideoTorchMode { Off, Auto, On }
    public enum AutoFocusRange { Normal, Macro, FullRange, Infinity, Hyperfocal }

    public static class KnownCameraPhotoProperties
    {
        public static Guid FocusIlluminationMode { get { return new Guid("1a7a3f5e-8a2f-4c5d-9b2a-0c6f3e2a0001"); } }
    }

    public static class KnownCameraAudioVideoProperties
    {
        public static Guid VideoTorchMode { get { return new Guid("1a7a3f5e-8a2f-4c5d-9b2a-0c6f3e2a0002"); } }
    }

    public static class KnownCameraGeneralProperties
    {
        public static Guid AutoFocusRange { get { return new Guid("1a7a3f5e-8a2f-4c5d-9b2a-0c6f3e2a0003"); } }
    }

    public interface ICameraCaptureDevice : IDisposable
    {
        Size PreviewResolution { get; }
        uint SensorRotationInDegrees { get; }
        CameraSensorLocation SensorLocation { get; }
        event TypedEventHandler<ICameraCaptureDevice, object> PreviewFrameAvailable;
        void GetPreviewBufferArgb(int[] pixels);
        Task<CameraFocusStatus> FocusAsync();
        void SetProperty(Guid propertyId, object value);
        Task SetPreviewResolutionAsync(Size value);
    }

    /// <summary>
    /// The back camera. Once its preview is shown it delivers about ten frames a second from its own thread;
    /// a frame is a plain synthetic picture of a light sheet.
    /// </summary>
    public sealed class PhotoCaptureDevice : ICameraCaptureDevice
    {
        private static readonly Size[] previewResolutions = { new Size(640, 480), new Size(800, 480) };
        private static readonly Size[] captureResolutions = { new Size(640, 480), new Size(1280, 768), new Size(2048, 1536) };

        private readonly Dictionary<Guid, object> properties = new Dictionary<Guid, object>();
        private readonly object frameLock = new object();
        private Timer frameTimer;

        private PhotoCaptureDevice(CameraSensorLocation location)
        {
            SensorLocation = location;
            PreviewResolution = previewResolutions[0];
        }

        public static IReadOnlyList<CameraSensorLocation> AvailableSensorLocations
        {
            get { return WindowsPhone.Phone.HasCamera ? new[] { CameraSensorLocation.Back } : new CameraSensorLocation[0]; }
        }

        public static IReadOnlyList<Size> GetAvailablePreviewResolutions(CameraSensorLocation sensor)
        {
            return previewResolutions;
        }

        public static IReadOnlyList<Size> GetAvailableCaptureResolutions(CameraSensorLocation sensor)
        {
            return captureResolutions;
        }

        public static bool IsFocusSupported(CameraSensorLocation sensor)
        {
            return true;
        }

        public static IReadOnlyList<object> GetSupportedPropertyValues(CameraSensorLocation sensor, Guid propertyId)
        {
            return new object[] { (uint)VideoTorchMode.Off, (uint)VideoTorchMode.On };
        }

        public static Task<PhotoCaptureDevice> OpenAsync(CameraSensorLocation sensor, Size initialResolution)
        {
            if (!AvailableSensorLocations.Contains(sensor))
            {
                throw new ArgumentException("No camera at " + sensor);
            }
            // Opening takes a while: the caller's code after the await runs later, after the current layout.
            return Task.Run(() => new PhotoCaptureDevice(sensor));
        }

        public Size PreviewResolution { get; private set; }
        /// <summary>
        /// This is a fixed 90 degrees in this stub. The real device reports the rotation of its own
        /// sensor.
        /// </summary>
        public uint SensorRotationInDegrees { get { return 90; } }
        public CameraSensorLocation SensorLocation { get; private set; }

        public event TypedEventHandler<ICameraCaptureDevice, object> PreviewFrameAvailable;

        public Task SetPreviewResolutionAsync(Size value)
        {
            if (!previewResolutions.Contains(value))
            {
                throw new ArgumentException("Unsupported preview resolution " + value);
            }
            PreviewResolution = value;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Values are only stored in this stub, and nothing acts on them. On a real device, setting
        /// the torch mode to On lights the torch.
        /// </summary>
        public void SetProperty(Guid propertyId, object value)
        {
            properties[propertyId] = value;
        }

        /// <summary>
        /// Focus always completes at once as Locked in this stub. A real camera can report
        /// NotLocked when it fails to focus.
        /// </summary>
        public Task<CameraFocusStatus> FocusAsync()
        {
            return Task.FromResult(CameraFocusStatus.Locked);
        }

        /// <summary>A light grey sheet, a little darker towards the bottom.</summary>
        public void GetPreviewBufferArgb(int[] pixels)
        {
            int width = (int)PreviewResolution.Width;
            for (int i = 0; i < pixels.Length; i++)
            {
                int shade = 0xE0 - (i / width) % 32;
                pixels[i] = unchecked((int)0xFF000000) | (shade << 16) | (shade << 8) | shade;
            }
        }

        /// <summary>The preview is shown: frames start.</summary>
        internal void StartPreview()
        {
            if (frameTimer == null)
            {
                frameTimer = new Timer(state => DeliverFrame(), null, 100, 100);
            }
        }

        private void DeliverFrame()
        {
            // A frame that arrives while the last is still being handled is skipped.
            if (!Monitor.TryEnter(frameLock))
            {
                return;
            }
            try
            {
                TypedEventHandler<ICameraCaptureDevice, object> handler = PreviewFrameAvailable;
                if (handler != null && frameTimer != null)
                {
                    handler(this, null);
                }
            }
            finally
            {
                Monitor.Exit(frameLock);
            }
        }

        public void Dispose()
        {
            if (frameTimer != null)
            {
                frameTimer.Dispose();
                frameTimer = null;
            }
        }
    }
}

namespace Microsoft.Devices
{
    public static class CameraVideoBrushExtensions
    {
        public static void SetSource(this VideoBrush brush, ICameraCaptureDevice device)
        {
            brush.Source = device;
            PhotoCaptureDevice camera = device as PhotoCaptureDevice;
            if (camera != null)
            {
                camera.StartPreview();
            }
        }
    }
}

namespace Microsoft.Devices.Sensors
{
    public class SensorReadingEventArgs<T> : EventArgs
    {
        public T SensorReading { get; internal set; }
    }

    public struct AccelerometerReading
    {
        public Vector3 Acceleration { get; internal set; }
    }

    /// <summary>
    /// A phone lying still: each reading is gravity alone, delivered every TimeBetweenUpdates. While the phone is shaken
    /// (WindowsPhone.Phone.Shake), a sideways push of half a g changes direction from one reading to the next.
    /// </summary>
    public class Accelerometer
    {
        private Timer timer;
        private int readings;

        /// <summary>
        /// This is always true in this stub. The real property is false on phones without an
        /// accelerometer.
        /// </summary>
        public static bool IsSupported { get { return true; } }

        public TimeSpan TimeBetweenUpdates { get; set; }

        public event EventHandler<SensorReadingEventArgs<AccelerometerReading>> CurrentValueChanged;

        public void Start()
        {
            Stop();
            TimeSpan period = TimeBetweenUpdates > TimeSpan.Zero ? TimeBetweenUpdates : TimeSpan.FromMilliseconds(20);
            timer = new Timer(state =>
            {
                EventHandler<SensorReadingEventArgs<AccelerometerReading>> handler = CurrentValueChanged;
                if (handler != null && timer != null)
                {
                    float push = WindowsPhone.Phone.Shaking ? (++readings % 2 == 0 ? 0.5f : -0.5f) : 0;
                    handler(this, new SensorReadingEventArgs<AccelerometerReading> { SensorReading = new AccelerometerReading { Acceleration = new Vector3(push, 0, -1) } });
                }
            }, null, period, period);
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}

namespace Microsoft.Xna.Framework
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public static class FrameworkDispatcher
    {
        /// <summary>
        /// This is empty in this stub. The XNA dispatcher processes the framework's pending
        /// messages, which sound playback on the phone needs.
        /// </summary>
        public static void Update()
        {
        }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    /// <summary>A sound read from a WAV stream; playing it prints what would be heard.</summary>
    public class SoundEffect
    {
        private SoundEffect(int sampleRate, int channels, TimeSpan duration)
        {
            SampleRate = sampleRate;
            Channels = channels;
            Duration = duration;
        }

        internal TimeSpan Duration { get; private set; }
        internal int SampleRate { get; private set; }
        internal int Channels { get; private set; }

        /// <summary>Reads the RIFF header's format and data chunks; anything else is not a WAV.</summary>
        public static SoundEffect FromStream(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            if (new string(reader.ReadChars(4)) != "RIFF")
            {
                throw new InvalidOperationException("The stream is not a RIFF WAV file.");
            }
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE")
            {
                throw new InvalidOperationException("The stream is not a RIFF WAV file.");
            }
            int channels = 0, sampleRate = 0, byteRate = 0;
            while (stream.Position < stream.Length)
            {
                string chunk = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                if (chunk == "fmt ")
                {
                    reader.ReadInt16();
                    channels = reader.ReadInt16();
                    sampleRate = reader.ReadInt32();
                    byteRate = reader.ReadInt32();
                    reader.ReadBytes(size - 12);
                }
                else if (chunk == "data")
                {
                    return new SoundEffect(sampleRate, channels, TimeSpan.FromSeconds(byteRate == 0 ? 0 : (double)size / byteRate));
                }
                else
                {
                    reader.ReadBytes(size);
                }
            }
            throw new InvalidOperationException("The WAV file has no data chunk.");
        }

        /// <summary>
        /// This always returns true in this stub. XNA returns false when too many sounds are
        /// already playing.
        /// </summary>
        public bool Play()
        {
            WindowsPhone.Phone.Print(string.Format("[sound] {0} ms, {1} Hz, {2} channel(s)", (int)Duration.TotalMilliseconds, SampleRate, Channels));
            return true;
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The app's settings, kept in its isolated store: loaded on first use, written by Save and when the app
    /// closes. Each value is stored with its type so it comes back as the same type.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static IsolatedStorageSettings applicationSettings;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (FileName)
                {
                    if (applicationSettings == null)
                    {
                        applicationSettings = Load();
                    }
                    return applicationSettings;
                }
            }
        }

        public object this[string key]
        {
            get { lock (values) { return values[key]; } }
            set { lock (values) { values[key] = value; } }
        }

        public bool Contains(string key)
        {
            lock (values)
            {
                return values.ContainsKey(key);
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (values)
            {
                object found;
                if (values.TryGetValue(key, out found) && found is T)
                {
                    value = (T)found;
                    return true;
                }
                value = default(T);
                return false;
            }
        }

        public void Save()
        {
            List<string[]> entries;
            lock (values)
            {
                entries = values.Select(pair => new[] { pair.Key, pair.Value.GetType().AssemblyQualifiedName, JsonConvert.SerializeObject(pair.Value) }).ToList();
            }
            // The file is written as JSON lists of key, type name and value. The phone's own
            // settings class serializes with its own format, so a file written by either one is
            // not read by the other.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamWriter writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create)))
            {
                writer.Write(JsonConvert.SerializeObject(entries));
            }
        }

        internal static void SaveIfLoaded()
        {
            if (applicationSettings != null)
            {
                applicationSettings.Save();
            }
        }

        /// <summary>Forgets the loaded settings, so the next use reads them from the store again.</summary>
        internal static void Unload()
        {
            applicationSettings = null;
        }

        private static IsolatedStorageSettings Load()
        {
            IsolatedStorageSettings settings = new IsolatedStorageSettings();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(FileName))
                {
                    using (StreamReader reader = new StreamReader(store.OpenFile(FileName, FileMode.Open)))
                    {
                        foreach (string[] entry in JsonConvert.DeserializeObject<List<string[]>>(reader.ReadToEnd()))
                        {
                            settings.values[entry[0]] = JsonConvert.DeserializeObject(entry[2], Type.GetType(entry[1], true));
                        }
                    }
                }
            }
            return settings;
        }
    }
}
