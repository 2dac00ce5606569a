/*
 * A tutorial control whose back button swaps the main window's whole content for a newly created
 * RecorderView.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ScanStudio
{
    public partial class TutorialView : UserControl
    {
        public TutorialView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The tutorial is not kept, so returning later builds a fresh one.
        /// </summary>
        private void BackButton_Click(Object sender, RoutedEventArgs e)
        {
            // Return to the Recorder control.
            Application.Current.MainWindow.Content = new RecorderView();
        }
    }
}
