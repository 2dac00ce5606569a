using System;

namespace ScanStudio
{
    /// <summary>
    /// One saved scan in the list that App serialises to App.ScanListPath. The property order is the
    /// order of the manager's columns.
    /// </summary>
    public class Scan
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string Tags { get; set; }
        public string Location { get; set; }
        public DateTime DateTaken { get; set; }
        public string Length { get; set; }
        public string Size { get; set; }
        public string Uri { get; set; }
    }
}
