/*
 * Receives raw camera frames from DirectShow, copies each into a 24-bit RGB bitmap sized by
 * CameraManager's frame width and height, turns it to suit the primary screen's orientation, and
 * passes it to the callback given at construction. Only BufferCB does work; SampleCB returns 0 and
 * does nothing. If any step throws, the error is logged and the callback gets null, so consumers
 * must handle null frames.
 */
using DirectShowLib;
using PublicUtility;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;

namespace CaptureMe.Utilities
{
    public class SampleGrabberCallback : ISampleGrabberCB
    {
        private Action<Bitmap> GrabCallback { get; set; }
        internal SampleGrabberCallback(Action<Bitmap> grabCallback) { GrabCallback = grabCallback; }

        public int SampleCB(double SampleTime, IMediaSample pSample) { return 0; }

        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            try
            {
                var isPortrait = SystemParameters.PrimaryScreenWidth < SystemParameters.PrimaryScreenHeight;
                var width = CameraManager.FrameWidth;
                var height = CameraManager.FrameHeight;
                var stride = GetStride(width, PixelFormat.Format24bppRgb);
                var bufferData = new byte[BufferLen];
                Marshal.Copy(pBuffer, bufferData, 0, BufferLen);
                // The pixels are copied into memory that the bitmap owns, so the garbage collector
                // cannot move them while the bitmap is turned or used.
                var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                var bitmapData = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                // Copies stride times height bytes. For a 640-wide frame, the stride is 1920, and
                // 480 rows give 921600 bytes.
                Marshal.Copy(bufferData, 0, bitmapData.Scan0, stride * height);
                bitmap.UnlockBits(bitmapData);
                if (isPortrait) { bitmap.RotateFlip(RotateFlipType.Rotate270FlipX); }
                else { bitmap.RotateFlip(RotateFlipType.Rotate180FlipX); }
                GrabCallback(bitmap);
                return 0;
            }
            catch (Exception ex)
            {
                LogManager.Current.Log(LogLevel.Error, "Failed to buffer CB due to {0}.", ex);
            }
            GrabCallback(null);
            return 0;
        }

        private int GetStride(int imageWidth, PixelFormat format)
        {
            var bitsPerPixel = Image.GetPixelFormatSize(format);
            var bytesPerPixel = (bitsPerPixel + 7) / 8;
            // Rounds each row up to a multiple of 4 bytes, as GDI+ bitmaps need. A width of 101 at
            // 3 bytes per pixel gives 303, padded to 304.
            return 4 * ((imageWidth * bytesPerPixel + 3) / 4);
        }
    }
}
