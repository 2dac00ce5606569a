/*
 * Drives the scanning screen: it shows the live camera through LiveVideo, starts and stops
 * recordings, and adds each saved recording to the app's scan list. A timer that ticks once a
 * second updates the scan duration, the flashing record dot, both frame rates and the free space
 * on drive C. The checkboxes set LiveVideo's camera settings, and each change reopens the camera.
 * Close has to run before the view is replaced, as it stops the timer, saves a running recording
 * and closes the camera.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using OpenNIWrapper;

namespace ScanStudio
{
    /// <summary>
    /// Interaction logic for RecorderView.xaml
    /// </summary>
    public partial class RecorderView : UserControl
    {
        bool flash;
        bool recording;
        string curfile;
        DateTime startDate;
        DispatcherTimer testtimer = new DispatcherTimer();
        DispatcherTimer timer=new DispatcherTimer();
        public RecorderView()
        {
            InitializeComponent();
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }
        void timer_Tick(object sender, EventArgs e)
        {
            if (recording)
            {
                // The dot changes color on each tick, so it flashes red and black once every two
                // seconds.
                ScanDurationTextBlock.Text = (DateTime.Now - startDate).ToString(@"hh\:mm\:ss");
                if (flash)
                {
                    ScanDurationTextEllipse.Fill = Brushes.Black;
                }
                else
                {
                    ScanDurationTextEllipse.Fill = Brushes.Red;
                }
                flash = !flash;
            }

            ColorFPSTextBlock.Text = LiveVideo.ColorFPS.ToString();
            DepthFPSTextBlock.Text = LiveVideo.DepthFPS.ToString();

            DriveInfo d = new DriveInfo("c");
            RemainingSpaceProgressBar.Value = (double)d.TotalFreeSpace / d.TotalSize;
            // Integer division drops the fraction: 53,687,091,200 free bytes show as 50 GB.
            RemainingSpaceTextBlock.Text = d.TotalFreeSpace / (1024 * 1024 * 1024) + " GB free";

        }

        public void StartRecording()
        {
            RecordButton.Content = "Stop Scanning";
            ManageButton.Visibility = Visibility.Hidden;
            // These settings make LiveVideo stop and reopen the device, which is kept from
            // happening while its streams are being recorded.
            AutoWhiteBalanceCheckBox.IsEnabled = false;
            AutoExposureCheckBox.IsEnabled = false;
            recording = true;
            ScanDurationPanel.Visibility = Visibility.Visible;
            ScanDurationTextBlock.Text = "00:00:00";
            // The file name is the number of seconds since the start of 2001, so each scan taken
            // at a different moment gets its own name in the folder that holds App.ScanListPath.
            DateTime d = new DateTime(2001, 1, 1);
            startDate = DateTime.Now;
            TimeSpan ts = startDate - d;
            curfile = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(App.ScanListPath))+@"\"+ts.TotalSeconds.ToString()+ ".oni";
            LiveVideo.StartRecord(curfile);
        }

        /// <summary>
        /// With save set to true the recording is added to the scan list and the list is saved;
        /// with save set to false the file is deleted.
        /// </summary>
        public void StopRecording(bool save)
        {
            RecordButton.Content = "Start Scanning";
            ManageButton.Visibility = Visibility.Visible;
            AutoWhiteBalanceCheckBox.IsEnabled = true;
            AutoExposureCheckBox.IsEnabled = true;
            recording = false;
            ScanDurationPanel.Visibility = Visibility.Hidden;
            LiveVideo.StopRecord();

            if (save)
            {

                TimeSpan ts = DateTime.Now - startDate;
                Scan newscan = new Scan();
                newscan.Author = ((App)App.Current).DefaultAuthor;
                newscan.DateTaken = startDate;
                newscan.Uri = curfile;
                newscan.Length = ts.ToString();
                FileInfo fi = new FileInfo(curfile);
                // The size is shown in KB and changes to MB from 1,048,576 KB up: a file of
                // 2,147,483,648 bytes is 2,097,152 KB and so shows as 2,048 MB.
                long i = fi.Length / 1024;
                newscan.Size = i.ToString("N0") + " KB";
                if (i >= 1024 * 1024)
                {
                    i /= 1024;
                    newscan.Size = i.ToString("N0") + " MB";
                }
                ((App)Application.Current).Scans.Add(newscan);
                ((App)App.Current).SaveScans();
            }
            else
            {
                File.Delete(curfile);
            }
        }

        /// <summary>
        /// A running recording is kept rather than dropped, then the camera is closed so the next
        /// view can open it.
        /// </summary>
        public void Close()
        {
            timer.Stop();
            if (recording)
            {
                StopRecording(true);
            }
            LiveVideo.Stop();
        }

        private void RecordButton_Click(object sender, RoutedEventArgs e)
        {
            if (recording)
            {
                StopRecording(true);
            }
            else
            {
                StartRecording();
            }
        }

        private void TutorialButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Application.Current.MainWindow.Content = new TutorialView();
        }

        private void ManageButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
            Application.Current.MainWindow.Content = new ManagerView();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A null path opens the live camera rather than a file.
            LiveVideo.Start(null);
        }

        public void OnSpacebarDown(object sender, KeyEventArgs e)
        {
            RecordButton_Click(this,e);
        }

        private void ImageRegistrationDepthToColorCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            LiveVideo.ImageRegistrationDepthToColor = ImageRegistrationMode.DepthToColor;
        }

        private void ImageRegistrationDepthToColorCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            LiveVideo.ImageRegistrationDepthToColor = ImageRegistrationMode.Off;
        }

        private void AutoWhiteBalanceCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            LiveVideo.AutoWhiteBalance = true;
        }

        private void AutoWhiteBalanceCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            LiveVideo.AutoWhiteBalance = false;
        }

        private void AutoExposureCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            LiveVideo.AutoExposure = true;
        }

        private void AutoExposureCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            LiveVideo.AutoExposure = false;
        }

        private void CaptureButton_Click(object sender, RoutedEventArgs e)
        {
            DateTime d = new DateTime(2001, 1, 1);
            TimeSpan ts = DateTime.Now - d;
            // The picture gets a name made the same way as a recording's, with .png, in the same
            // folder.
            string path = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(App.ScanListPath)) + @"\" + ts.TotalSeconds.ToString() + ".png";
            LiveVideo.SaveToImage(path);
        }
    }
}
