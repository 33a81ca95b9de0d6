using System.Drawing;

namespace CaptureMe.Utilities
{
    /// <summary>
    /// One queued frame of a recording; Index gives its file name, record_{Index}.png.
    /// </summary>
    public class RecordItem
    {
        public int Index { get; set; }
        public Bitmap Bitmap { get; set; }
    }
}
