using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace PublicUtility
{
    public static class ImageExtensions
    {
        /// <summary>
        /// The bitmap as PNG bytes.
        /// </summary>
        public static byte[] ToByte(this Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Decodes the whole bitmap during EndInit, so the result can be frozen and the stream closed.
        /// </summary>
        public static BitmapImage ToImageSource(this Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Bmp);
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                return image;
            }
        }

        /// <summary>
        /// Writes the source as the encoder's one frame.
        /// </summary>
        public static void Save(this BitmapSource source, string path, BitmapEncoder encoder)
        {
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }
    }
}
