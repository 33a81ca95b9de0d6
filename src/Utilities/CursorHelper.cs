/*
 * Builds WPF cursors from GDI+ bitmaps through the Win32 icon functions, and scales bitmaps so
 * they can be sized before that.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32.SafeHandles;

namespace CaptureMe.Utilities
{
    public static class CursorHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct IconInfo
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [DllImport("user32.dll")]
        private static extern bool GetIconInfo(IntPtr hIcon, ref IconInfo pIconInfo);

        [DllImport("user32.dll")]
        private static extern IntPtr CreateIconIndirect(ref IconInfo icon);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public static Bitmap Resize(Bitmap bitmap, double scale)
        {
            // Sizes are truncated, not rounded: a 33-pixel width at scale 1.5 gives 49.5, so 49.
            return new Bitmap(bitmap, new Size((int)(bitmap.Width * scale), (int)(bitmap.Height * scale)));
        }

        /// <summary>
        /// A cursor of the bitmap whose hotspot is (xHotSpot, yHotSpot).
        /// </summary>
        public static Cursor InternalCreateCursor(Bitmap bitmap, int xHotSpot, int yHotSpot)
        {
            var icon = bitmap.GetHicon();
            var iconInfo = new IconInfo();
            // GetIconInfo fills in new mask and color bitmaps that this method has to free; after
            // that the temporary icon itself is no longer needed.
            GetIconInfo(icon, ref iconInfo);
            DestroyIcon(icon);

            // With fIcon false, CreateIconIndirect builds a cursor, the only kind whose hotspot
            // fields it uses.
            iconInfo.fIcon = false;
            iconInfo.xHotspot = xHotSpot;
            iconInfo.yHotspot = yHotSpot;
            var cursor = CreateIconIndirect(ref iconInfo);
            // CreateIconIndirect copies the bitmaps, so they can be deleted once the cursor
            // exists.
            DeleteObject(iconInfo.hbmMask);
            DeleteObject(iconInfo.hbmColor);

            return CursorInteropHelper.Create(new SafeFileHandle(cursor, true));
        }
    }
}
