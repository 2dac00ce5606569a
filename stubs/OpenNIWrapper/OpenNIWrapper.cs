// Stand-in for the OpenNI .NET wrapper and the depth camera, which no registry serves. It is not
// the real wrapper and drives no device: Device.Open() opens a simulated camera whose colour and
// depth frames are computed from the time, Recorder writes recordings in this stand-in's own file
// format, and Device.Open(path) replays them. Only the members that ScanStudio calls are here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;

namespace OpenNIWrapper
{
    public enum SensorType { Color, Depth }

    public enum ImageRegistrationMode { Off, DepthToColor }

    public enum PixelFormat { Rgb888, Depth1Mm }

    public static class OpenNI
    {
        // The simulated camera needs no driver, so there is nothing to load or release.
        public static void Initialize() { }

        public static void Shutdown() { }
    }

    public class VideoMode
    {
        public PixelFormat PixelFormat { get; set; }
        public Size Resolution { get; set; }
    }

    public class SensorInfo
    {
        public List<VideoMode> SupportedVideoModes { get; } = new List<VideoMode>();
    }

    public class Device
    {
        internal const string Magic = "OpenNIWrapper stand-in recording 1";

        /// <summary>The recording being replayed, or null for the simulated camera.</summary>
        internal string Path;

        public ImageRegistrationMode ImageRegistrationMode { get; set; }

        public void Open()
        {
            Path = null;
        }

        /// <summary>Throws when the file is missing or is not a recording made by Recorder.</summary>
        public void Open(string path)
        {
            using (BinaryReader reader = OpenRecording(path))
            {
                if (reader.ReadString() != Magic)
                {
                    throw new IOException(path + " is not a recording.");
                }
            }
            Path = path;
        }

        public void Close()
        {
        }

        // FileShare.Delete lets the file be deleted while it plays.
        internal static BinaryReader OpenRecording(string path)
        {
            return new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        }
    }

    public class VideoFrameRef
    {
        internal SensorType Sensor;
        internal byte[] Data = new byte[0];

        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>Microseconds; never decreases.</summary>
        public ulong Timestamp { get; private set; }

        internal void Set(SensorType sensor, int width, int height, ulong timestamp, byte[] data)
        {
            Sensor = sensor;
            Width = width;
            Height = height;
            Timestamp = timestamp;
            if (Data.Length != data.Length)
            {
                Data = new byte[data.Length];
            }
            Buffer.BlockCopy(data, 0, Data, 0, data.Length);
        }

        /// <summary>Writes B, G, R, 255 for each pixel of an Rgb888 frame.</summary>
        public void GetColorBitmap(byte[] bgra)
        {
            for (int p = 0; p < Width * Height; p++)
            {
                bgra[4 * p] = Data[3 * p + 2];
                bgra[4 * p + 1] = Data[3 * p + 1];
                bgra[4 * p + 2] = Data[3 * p];
                bgra[4 * p + 3] = 255;
            }
        }

        /// <summary>A grey image of a Depth1Mm frame: near is light, far and unknown (0) dark.</summary>
        public void GetDepthBitmap(byte[] bgra)
        {
            for (int p = 0; p < Width * Height; p++)
            {
                int mm = Data[2 * p] | Data[2 * p + 1] << 8;
                byte grey = (byte)(mm == 0 ? 0 : 255 - Math.Min(mm, 10000) * 255 / 10000);
                bgra[4 * p] = grey;
                bgra[4 * p + 1] = grey;
                bgra[4 * p + 2] = grey;
                bgra[4 * p + 3] = 255;
            }
        }

        /// <summary>The same grey image, from the frame's 16-bit values.</summary>
        public void GetIRBitmap(byte[] bgra)
        {
            GetDepthBitmap(bgra);
        }
    }

    public class VideoStream
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        public event Action<object, VideoStream> NewFrame;

        public SensorInfo SensorInfo { get; private set; }
        public VideoMode VideoMode { get; set; }
        public bool AutoWhiteBalanceEnabled { get; set; }
        public bool AutoExposureEnabled { get; set; }
        public bool MirroringEnabled { get; set; }

        readonly VideoFrameRef latest = new VideoFrameRef();
        Device device;
        SensorType sensor;
        Thread thread;
        volatile bool running;

        /// <summary>Can be called again on the same object after Destroy.</summary>
        public void Create(Device device, SensorType sensor)
        {
            this.device = device;
            this.sensor = sensor;
            PixelFormat format = sensor == SensorType.Color ? PixelFormat.Rgb888 : PixelFormat.Depth1Mm;
            SensorInfo = new SensorInfo();
            SensorInfo.SupportedVideoModes.Add(new VideoMode { PixelFormat = format, Resolution = new Size(320, 240) });
            SensorInfo.SupportedVideoModes.Add(new VideoMode { PixelFormat = format, Resolution = new Size(640, 480) });
            VideoMode = SensorInfo.SupportedVideoModes[0];
        }

        /// <summary>Raises NewFrame on a background thread until Stop.</summary>
        public void Start()
        {
            running = true;
            thread = new Thread(device.Path == null ? (ThreadStart)Simulate : Replay);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            if (thread != null)
            {
                thread.Join();
                thread = null;
            }
        }

        public void Destroy()
        {
            Stop();
            device = null;
        }

        /// <summary>Copies the latest frame.</summary>
        public void ReadFrame(VideoFrameRef frame)
        {
            lock (latest)
            {
                frame.Set(latest.Sensor, latest.Width, latest.Height, latest.Timestamp, latest.Data);
            }
        }

        void Publish(int width, int height, ulong timestamp, byte[] data)
        {
            lock (latest)
            {
                latest.Set(sensor, width, height, timestamp, data);
            }
            NewFrame?.Invoke(this, this);
        }

        static ulong Now()
        {
            return (ulong)(Clock.Elapsed.Ticks / 10);
        }

        /// <summary>
        /// About 30 frames a second, computed from the time and the mode: colour stripes that move
        /// one pixel every 20 ms, and depth in millimetres that sweeps between 0.5 m and 3.5 m.
        /// </summary>
        void Simulate()
        {
            byte[] data = new byte[0];
            while (running)
            {
                int width = VideoMode.Resolution.Width;
                int height = VideoMode.Resolution.Height;
                int bytes = sensor == SensorType.Color ? 3 : 2;
                if (data.Length != width * height * bytes)
                {
                    data = new byte[width * height * bytes];
                }
                ulong timestamp = Now();
                int shift = (int)(timestamp / 20000);
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int p = (y * width + x) * bytes;
                        if (sensor == SensorType.Color)
                        {
                            data[p] = (byte)(x + shift);
                            data[p + 1] = (byte)(y + shift);
                            data[p + 2] = (byte)(x ^ y);
                        }
                        else
                        {
                            int mm = 500 + (x + y + 4 * shift) % 3000;
                            data[p] = (byte)mm;
                            data[p + 1] = (byte)(mm >> 8);
                        }
                    }
                }
                Publish(width, height, timestamp, data);
                Thread.Sleep(Math.Max(0, 33 - (int)((Now() - timestamp) / 1000)));
            }
        }

        /// <summary>
        /// Replays the recording's frames of this stream's sensor at the recorded pace, in a loop,
        /// stamped with the time they are shown so that timestamps keep increasing.
        /// </summary>
        void Replay()
        {
            using (BinaryReader reader = Device.OpenRecording(device.Path))
            {
                reader.ReadString();
                long first = reader.BaseStream.Position;
                VideoFrameRef frame = new VideoFrameRef();
                ulong previous = 0;
                bool found = false;
                while (running)
                {
                    if (!ReadRecorded(reader, frame))
                    {
                        if (!found)
                        {
                            return;
                        }
                        reader.BaseStream.Position = first;
                    }
                    else if (frame.Sensor == sensor)
                    {
                        found = true;
                        Thread.Sleep(previous > 0 && frame.Timestamp > previous ? (int)((frame.Timestamp - previous) / 1000) : 33);
                        previous = frame.Timestamp;
                        Publish(frame.Width, frame.Height, Now(), frame.Data);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the next frame as Recorder wrote it. A 24-byte header comes first; a cut-off frame
        /// at the end, as from a recording that was never closed, counts as the end.
        /// </summary>
        static bool ReadRecorded(BinaryReader reader, VideoFrameRef frame)
        {
            if (reader.BaseStream.Length - reader.BaseStream.Position < 24)
            {
                return false;
            }
            SensorType sensor = (SensorType)reader.ReadInt32();
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            ulong timestamp = reader.ReadUInt64();
            int length = reader.ReadInt32();
            byte[] data = reader.ReadBytes(length);
            if (data.Length < length)
            {
                return false;
            }
            frame.Set(sensor, width, height, timestamp, data);
            return true;
        }
    }

    public class Recorder
    {
        readonly List<VideoStream> streams = new List<VideoStream>();
        readonly VideoFrameRef frame = new VideoFrameRef();
        BinaryWriter writer;

        public void Create(string path)
        {
            writer = new BinaryWriter(File.Create(path));
            writer.Write(Device.Magic);
        }

        public void Attach(VideoStream stream, bool lossy)
        {
            streams.Add(stream);
        }

        public void Start()
        {
            foreach (VideoStream stream in streams)
            {
                stream.NewFrame += Write;
            }
        }

        public void Stop()
        {
            foreach (VideoStream stream in streams)
            {
                stream.NewFrame -= Write;
            }
        }

        /// <summary>Closes the file, so its size is final. Again on a destroyed recorder does nothing.</summary>
        public void Destroy()
        {
            Stop();
            streams.Clear();
            lock (frame)
            {
                writer?.Dispose();
                writer = null;
            }
        }

        // Runs on the streams' threads; a frame raised just before Destroy finds no file.
        void Write(object sender, VideoStream stream)
        {
            lock (frame)
            {
                if (writer == null)
                {
                    return;
                }
                stream.ReadFrame(frame);
                writer.Write((int)frame.Sensor);
                writer.Write(frame.Width);
                writer.Write(frame.Height);
                writer.Write(frame.Timestamp);
                writer.Write(frame.Data.Length);
                writer.Write(frame.Data);
            }
        }
    }
}
