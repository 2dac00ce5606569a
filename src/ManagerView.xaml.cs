using System;
using System.Windows;
using System.Windows.Controls;

namespace ScanStudio
{
    public partial class ManagerView : UserControl
    {
        public ManagerView()
        {
            InitializeComponent();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirm user wants to delete the scan.
            if (MessageBox.Show("Do you want to delete this scan?", String.Empty,
                MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // The view comes from this control's resources, so its CurrentPosition follows the
                // row selected in ScanInfoGrid, which is synchronized with the current item.
                System.Windows.Data.CollectionViewSource scansView =
                    (System.Windows.Data.CollectionViewSource)this.Resources["scansView"];
                // CurrentPosition is -1 when nothing is selected or the list is empty; nothing is
                // deleted then.
                if (scansView.View.CurrentPosition >= 0)
                {
                    // Find and delete the file.
                   // The current item, not the position, names the scan: sorting the grid
                   // reorders the view, not the list.
                   Scan scan = (Scan)scansView.View.CurrentItem;
                   Uri filePath = new Uri(scan.Uri);
                   // The file is deleted before the entry is removed, because the path is read
                   // from that entry.
                   System.IO.File.Delete(filePath.LocalPath);

                    // Remove the scan in the in memory collection.
                    ((App)Application.Current).Scans.Remove(scan);

                    // Save the scan collection.
                    ((App)Application.Current).SaveScans();
                }
            }
        }

        private void BackButton_Click(Object sender, RoutedEventArgs e)
        {
            // Return to the Recorder control.
            // Replacing the window content drops this view; a new RecorderView is built on every
            // click.
            Application.Current.MainWindow.Content = new RecorderView();
        }
    }
}
