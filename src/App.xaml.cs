/*
 * Runs the recording app. On startup it raises its own priority, kills other processes with the
 * same name, loads the scan list from XML, initializes OpenNI and opens a maximized window that
 * hosts a RecorderView. Spacebar presses, window closing and frame-drop exceptions are passed to
 * that view. On exit OpenNI is shut down before the scan list is written back.
 */
using OpenNIWrapper;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.ComponentModel;
using Microsoft.Win32;
using System.Xml.Serialization;


namespace ScanStudio
{
	public partial class App : Application
	{
		/// <summary>
		/// The scan list and the recordings folder both come from this path, and its directory is
		/// created before anything is written.
		/// </summary>
		public static string ScanListPath = "C:/data/list.xml";
		public string DefaultAuthor { get; set; }
		public ObservableCollection<Scan> Scans { get; set; }

		bool isShowingFrameDrop = false;
		
		public void LoadScans()
		{
			try
			{
				using (var stream = new StreamReader(ScanListPath))
				{
					var serializer = new XmlSerializer(typeof(ObservableCollection<Scan>));
					// Any read or parse failure, including a missing file, falls back to an empty
					// list, so Scans is never null after this method.
					Scans = (ObservableCollection<Scan>)serializer.Deserialize(stream);
				}
			}
			catch (Exception)
			{
				Scans = new ObservableCollection<Scan>();
			}
			if (Scans.Count > 0)
			{
				// The author of the last scan in the list becomes the default.
				DefaultAuthor = Scans.Last().Author;
			}
		}

		public void SaveScans()
		{
			
			// GetFullPath runs first so a relative path still yields a directory.
			string workingDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(App.ScanListPath));
            if (!Directory.Exists(workingDirectory))
            {
				Directory.CreateDirectory(workingDirectory);
            }
			using (var writer = new StreamWriter(ScanListPath))
			{
				var serializer = new XmlSerializer(typeof(ObservableCollection<Scan>));
				
				serializer.Serialize(writer, Scans);
			}
		}
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			Process myProc = Process.GetCurrentProcess();
			myProc.PriorityClass = ProcessPriorityClass.High;
            //Kill other copies of ScanStudio
			Process[] otherProcs = Process.GetProcessesByName("ScanStudio");
			foreach (Process otherProc in otherProcs)
			{
				if (otherProc.Id != myProc.Id)
				{
					try
					{
						otherProc.Kill();
						// Waiting lets the other copy end before this one loads the list and
						// initializes OpenNI; errors such as the process having already exited are
						// ignored.
						otherProc.WaitForExit();
					}
					catch (Exception)
					{
					}
				}
			}
			LoadScans();
			// Recordings and snapshots are written into the folder of ScanListPath, so it must exist.
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(ScanListPath)));
			OpenNI.Initialize();
			DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
			MainWindow = new Window();
			MainWindow.Title = "Scan Studio";
			MainWindow.Width = 1366;
			MainWindow.Height = 768;
			MainWindow.WindowState = WindowState.Maximized;
			MainWindow.Closing += w_Closing;
			MainWindow.KeyDown += w_KeyDown;
			MainWindow.Content = new RecorderView();
			MainWindow.Show();
			

		}

		private void w_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			var view =  (MainWindow.Content as RecorderView);

			if (view != null)
			{
				if (e.Key == Key.Space)
				{
						view.OnSpacebarDown(this,e);
				}
			}
		}

		private void w_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			var view =  (MainWindow.Content as RecorderView);
			if (view != null)
			{
				view.Close();
			}
		}

		private void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
            if (e.Exception is FrameDropException)
            {
                var view = (MainWindow.Content as RecorderView);
				if (view != null)
				{
					view.StopRecording(false);
					// A modal MessageBox keeps pumping messages, so another frame drop can arrive
					// while it is open; this flag stops a second box from stacking.
					if (!isShowingFrameDrop)
					{
						isShowingFrameDrop = true;
						MessageBox.Show("We are sorry. The laptop was too busy so could not save the current video. Could you please restart scanning this object?");
						isShowingFrameDrop = false;
					}

					// Only frame drops that have a RecorderView present are marked handled; other
					// exceptions stay unhandled.
					e.Handled = true;
				}
            }
		}


		private void Application_Exit(object sender, ExitEventArgs e)
		{
			OpenNI.Shutdown();
			SaveScans();
		}

	}
}
