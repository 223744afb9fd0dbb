using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WeldeLio
{
    internal static class Native
    {
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(Keys key);

        [DllImport("user32.dll")]
        public static extern void mouse_event(uint flags, int dx, int dy, uint data, UIntPtr extraInfo);

        /// <summary>
        /// Copies the given screen area, in screen coordinates, into a new bitmap the caller owns.
        /// </summary>
        public static Bitmap Grab(Rectangle area)
        {
            var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
            try
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                return bitmap;
            }
            catch { bitmap.Dispose(); throw; }
        }
    }
}
