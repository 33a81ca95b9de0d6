/*
 * Round-trips a URL through QRCodeManager.Current.Encode: the returned bytes must load as a 500 by
 * 500 bitmap that ZXing's BarcodeReader decodes back to the same text.
 */
using CaptureMe.Utilities;
using System.Drawing;
using System.IO;
using Xunit;
using ZXing;

namespace CaptureMe.Tests
{
    public class QRCodeManagerTests
    {
        [Fact]
        public void EncodedPictureReadsBackAsTheUrl()
        {
            const string url = "http://127.0.0.1/qr/20261213120000000.jpg";

            var png = QRCodeManager.Current.Encode(url);

            using (var bitmap = new Bitmap(new MemoryStream(png)))
            {
                Assert.Equal(new Size(500, 500), bitmap.Size);
                Assert.Equal(url, new BarcodeReader().Decode(bitmap).Text);
            }
        }
    }
}
