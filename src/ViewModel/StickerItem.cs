/*
 * Pairs a sticker file path with a BitmapImage loaded from that path as a file URI, for the
 * sticker panel.
 */
using System;
using System.Windows.Media.Imaging;

namespace CaptureMe.ViewModel
{
    public class StickerItem
    {
        public string FilePath { get; private set; }

        public BitmapImage Image { get; private set; }

        internal StickerItem(string filePath)
        {
            this.FilePath = filePath;
            this.Image = new BitmapImage(new Uri(String.Format(@"file:\\\{0}", filePath)));
        }
    }
}
