/*
 * Shows a depth camera's live color and depth streams in two WPF images, and can record both
 * streams to a file. It can also play a recording back and save the shown color picture as a PNG.
 * Start opens a device, or a file when given a path, and starts the color and depth streams. Each
 * stream's frame handler runs on the camera's thread, keeps a one-second frames-per-second count
 * and queues its pixels to the UI dispatcher. Stop closes the streams and the device, so every
 * setting change runs Stop and then Start to reopen the same source. While recording, a gap
 * between depth frames is raised on the UI thread as FrameDropException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenNIWrapper;
using PixelFormat = OpenNIWrapper.PixelFormat;

 
namespace ScanStudio
{
    /// <summary>
    /// Interaction logic for RGBDVideo.xaml
    /// </summary>
    public partial class RGBDVideo : UserControl
    {
        private ImageRegistrationMode imageRegistrationDepthToColor = ImageRegistrationMode.DepthToColor;
        private bool autoWhiteBalance = true;
        private bool autoExposure = true;
        /// <summary>
        /// Both streams are made here without a device; Start binds them to one with Create, and
        /// Stop destroys them again, so they can be created again on each restart.
        /// </summary>
        public RGBDVideo()
        {
            InitializeComponent();

            isRecording = false;

            color = new VideoStream();
            color.NewFrame += color_NewFrame;

            depth = new VideoStream();
            depth.NewFrame += depth_NewFrame;

        }
        private int cnt = 0;
        private int cntd = 0;
        VideoFrameRef colorFrame = new VideoFrameRef();
        VideoFrameRef depthFrame = new VideoFrameRef();
        VideoFrameRef irFrame = new VideoFrameRef();

        void ir_NewFrame(object sender, VideoStream videoStream)
        {
            videoStream.ReadFrame(colorFrame);
            ulong Ts = colorFrame.Timestamp;
            while (colorTimestamps.Count > 0 && Ts - colorTimestamps.Peek() >= 1000000)
            {
                colorTimestamps.Dequeue();
            }
            colorTimestamps.Enqueue(Ts);
            ColorFPS = colorTimestamps.Count;
            cnt++;
            if (cnt >= 4)
            {
                cnt = 0;
            }

            if ((colorRect.Width != colorFrame.Width) || (colorRect.Height != colorFrame.Height))
            {
                colorRect = new Int32Rect(0, 0, colorFrame.Width, colorFrame.Height);
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                    new Action(delegate()
                    {
                        colorBitmap = new WriteableBitmap(colorFrame.Width, colorFrame.Height, 96, 96, PixelFormats.Bgr32, null);
                        colorImage.Source = colorBitmap;
                    }));
            }

            int stride = colorFrame.Width * 4;
            int length = stride * colorFrame.Height;
            if (colorArray == null || colorArray.Length != length)
            {
                colorArray = new byte[length];
            }
            colorFrame.GetIRBitmap(colorArray);

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                new Action(delegate()
                {
                    colorBitmap.WritePixels(colorRect, colorArray, stride, 0);
                }));
        }

        private Uri uri;

        public string Uri
        {
            get 
            {
                if (uri != null) return uri.ToString();
                return null;
            }
            set
            {
                // Setting a new value, even the same path again, closes the current source first;
                // null leaves the control stopped, and a value that is not an absolute URI makes
                // the Uri constructor throw.
                uri = value == null ? null : new Uri(value);
                Stop();
                if (uri != null)
                {
                    this.Start(uri.LocalPath);
                }                
            }
        }

        public double ColorFPS 
        {
            get; private set; 
        }
        public double DepthFPS
        {
            get; private set;
        }

        public ImageRegistrationMode ImageRegistrationDepthToColor
        {
            get
            {
                return imageRegistrationDepthToColor;
            }
            set
            {
                imageRegistrationDepthToColor = value;
                if (device != null)
                {
                    // The open recording, or the live camera when no Uri is set, is reopened.
                    Stop();
                    Start(uri == null ? null : uri.LocalPath);
                }
            }
        }

        public bool AutoWhiteBalance
        {
            get
            {
                return autoWhiteBalance;
            }
            set
            {
                autoWhiteBalance = value;
                if (device != null)
                {
                    Stop();
                    Start(uri == null ? null : uri.LocalPath);
                }
            }
        }

        public bool AutoExposure
        {
            get
            {
                return autoExposure;
            }
            set
            {
                autoExposure = value;
                if (device != null)
                {
                    Stop();
                    Start(uri == null ? null : uri.LocalPath);
                }
            }
        }

        ~RGBDVideo()
        {
            color.Destroy();
            depth.Destroy();
        }

        /// <summary>
        /// The Uri dependency property lands here, so binding or setting it in XAML opens the file
        /// through the Uri setter.
        /// </summary>
        private static void OnUriChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            (d as RGBDVideo).Uri = e.NewValue as string;
        }
        Device device;
        VideoStream color;
        VideoStream depth;
        VideoStream ir;
        
        WriteableBitmap colorBitmap;
        WriteableBitmap depthBitmap;
        Int32Rect colorRect;
        Int32Rect depthRect;
        byte[] colorArray;

        private Queue<ulong> colorTimestamps = new Queue<ulong>();
        private Queue<ulong> depthTimestamps = new Queue<ulong>();


        /// <summary>
        /// Stop must run before this is called again, as the streams are created afresh here on the
        /// new device.
        /// </summary>
        public void Start(string filename)
        {
            device = new Device();
            //try to read file, or open default device.

            try
            {
                if (filename == null)
                {
                    device.Open();
                }
                else
                {
                    device.Open(filename);
                }
                        
            }
            catch (Exception)
            {   
                // Any failure to open the device or file ends the whole process after the message
                // box, so the code after this block only runs with an open device.
                if(filename==null)
                {
                    MessageBox.Show("Error: Please connect the camera.");
                }
                else
                {
                    MessageBox.Show("Oops. This file is missing.");
                }
                Environment.Exit(0);
            }
            //initialize

            color.Create(device, SensorType.Color);
            depth.Create(device, SensorType.Depth);
            // The registration, white balance, exposure, mirroring and video mode settings are set
            // only for the live camera; a recording is played back with the settings it was saved
            // with.
            if (filename == null)
            {
                device.ImageRegistrationMode = ImageRegistrationDepthToColor;
                color.AutoWhiteBalanceEnabled = AutoWhiteBalance;
                color.AutoExposureEnabled = AutoExposure;
                color.MirroringEnabled = false;
                depth.MirroringEnabled = false;
                // The first color mode with RGB888 at 640x480 is used; when the sensor lists none,
                // the stream keeps its default mode.
                foreach (VideoMode vmod in color.SensorInfo.SupportedVideoModes)
                {
                    if (vmod.PixelFormat == PixelFormat.Rgb888 && vmod.Resolution.Width == 640 && vmod.Resolution.Height == 480)
                    {
                        color.VideoMode = vmod;
                        break;
                    }
                }
                foreach (VideoMode vmod in depth.SensorInfo.SupportedVideoModes)
                {
                    if (vmod.PixelFormat == PixelFormat.Depth1Mm && vmod.Resolution.Width == 640 && vmod.Resolution.Height == 480)
                    {
                        depth.VideoMode = vmod;
                        break;
                    }
                }
            }
            depth.Start();
            color.Start();
 
        }

        /// <summary>
        /// Safe to call when nothing is open, which is how the Uri setter can call it on the first
        /// assignment; the device is only closed when one is open.
        /// </summary>
        public void Stop()
        {
            color.Stop();
            depth.Stop();
            depth.Destroy();
            color.Destroy();
            if (device != null)
            {
                device.Close();
                device = null;
            }
        }

        Recorder recorder = new Recorder();

        bool isRecording;
        /// <summary>
        /// prevTimestamp is cleared before isRecording is set, so the first depth frame after the
        /// start is never taken for a frame drop.
        /// </summary>
        public void StartRecord(string filename)
        {
            prevTimestamp = 0;
            isRecording = true;
            recorder.Create(filename);
            recorder.Attach(color, false);
            recorder.Attach(depth, false);

            recorder.Start();

        }

        public void StopRecord()
        {
            isRecording = false;
            recorder.Stop();
            recorder.Destroy();
        }

        /// <summary>
        /// The encoder reads colorBitmap on the calling thread, so this is to be called from the UI
        /// thread.
        /// </summary>
        public void SaveToImage(string filename)
        {
            // Nothing is saved until the first color frame has been drawn.
            if (colorBitmap == null) return;
            using (FileStream stream = new FileStream(filename, FileMode.Create))
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();

                encoder.Frames.Add(BitmapFrame.Create(colorBitmap));
                encoder.Save(stream);
            }
        }
        
        private ulong prevTimestamp;
        /// <summary>
        /// Runs on the camera's thread for each color frame: it counts the frame toward ColorFPS,
        /// then hands only one frame in four to the UI to draw.
        /// </summary>
        void color_NewFrame(object sender, VideoStream videoStream)
        {

            videoStream.ReadFrame(colorFrame);
            ulong Ts = colorFrame.Timestamp;
            // Timestamps are in microseconds, so the queue keeps the frames of the last second and
            // its count is the frame rate; at 30 fps it holds about 30 entries.
            while (colorTimestamps.Count > 0 && Ts - colorTimestamps.Peek() >= 1000000)
            {
                colorTimestamps.Dequeue();
            }
            colorTimestamps.Enqueue(Ts);
            ColorFPS = colorTimestamps.Count;
            // cnt goes 1, 2, 3, 0, so only frames 4, 8, 12 and so on go past the return below; the
            // frame rate above still counts every frame.
            cnt++;
            if (cnt >= 4)
            {
                cnt = 0;
            }
            if (cnt != 0)
            {
                return;
            }

            // A new bitmap is made only when the frame size changes, the first frame included, as
            // colorRect starts out empty.
            if ((colorRect.Width != colorFrame.Width) || (colorRect.Height != colorFrame.Height))
            {
                colorRect = new Int32Rect(0, 0, colorFrame.Width, colorFrame.Height);
                // The rect is copied, so the queued action builds the bitmap at this frame's size
                // even if colorRect changes again before it runs.
                Int32Rect newRect = colorRect;
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                    new Action(delegate()
                    {
                        colorBitmap = new WriteableBitmap(newRect.Width, newRect.Height, 96, 96, PixelFormats.Bgr32, null);
                        colorImage.Source = colorBitmap;
                    }));
            }

            // Bgr32 takes 4 bytes a pixel: a 640x480 frame has a stride of 2560 and a length of
            // 1,228,800 bytes.
            int stride = colorFrame.Width * 4;
            int length = stride * colorFrame.Height ;
            // The queued write gets its own pixels and the rect of this frame, as the camera
            // thread goes on to the next frames.
            byte[] pixels = new byte[length];
            colorFrame.GetColorBitmap(pixels);
            Int32Rect rect = colorRect;

            // Queued at the same priority as the bitmap creation above, so on a size change the
            // new bitmap exists before this write runs.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                new Action(delegate()
                {
                    colorBitmap.WritePixels(rect, pixels, stride, 0);
                }));


        }

        /// <summary>
        /// Runs on the camera's thread for each depth frame and does as the color handler, but it
        /// draws every frame and also checks for frame drops while recording.
        /// </summary>
        private void depth_NewFrame(object sender, VideoStream videoStream)
        {
            videoStream.ReadFrame(depthFrame);
            ulong Ts = depthFrame.Timestamp;
            while (depthTimestamps.Count > 0 && Ts - depthTimestamps.Peek() >= 1000000)
            {
                depthTimestamps.Dequeue();
            }
            depthTimestamps.Enqueue(Ts);
            // While recording, a gap of more than 100,000 us (about three frames at 30 fps) since the
            // previous depth frame is a frame drop. It is thrown on the UI thread, where
            // App.Current_DispatcherUnhandledException handles it. prevTimestamp is reset when
            // recording starts.
            if (isRecording && prevTimestamp != 0 && Ts - prevTimestamp > 100000)
            {
                this.Dispatcher.BeginInvoke(new Action(delegate() { throw new FrameDropException(); }));
            }
            // Updated on every frame, recording or not; StartRecord clears it so an old value is
            // not compared against.
            prevTimestamp = Ts;
            DepthFPS = depthTimestamps.Count;
            cntd++;
            if (cntd >= 4)
            {
                cntd = 0;
            }


            // Bgra32 is used for depth, and the stride below takes the same 4 bytes a pixel.
            if ((depthRect.Width != depthFrame.Width) || (depthRect.Height != depthFrame.Height))
            {
                depthRect = new Int32Rect(0, 0, depthFrame.Width, depthFrame.Height);
                Int32Rect newRect = depthRect;
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                    new Action(delegate()
                    {
                        depthBitmap = new WriteableBitmap(newRect.Width, newRect.Height, 96, 96, PixelFormats.Bgra32, null);
                        depthImage.Source = depthBitmap;
                    }));
            }

            int stride = depthFrame.Width * 4;
            int length = stride * depthFrame.Height;
            byte[] pixels = new byte[length];
            depthFrame.GetDepthBitmap(pixels);
            Int32Rect rect = depthRect;

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                new Action(delegate()
                {
                    depthBitmap.WritePixels(rect, pixels, stride, 0);
                }));

        }

        public static readonly DependencyProperty UriProperty=
            DependencyProperty.Register("Uri", typeof(string), typeof(RGBDVideo), new FrameworkPropertyMetadata(new PropertyChangedCallback(OnUriChanged)));
    }

    public class FrameDropException : Exception
    {
        public FrameDropException()
        {

        }
    }
}
