/*
 * Captures screen images into bitmaps with GDI+ CopyFromScreen. CaptureWindow() copies the whole
 * display that shows the process's main window, turning scaled screen bounds into physical pixels
 * read via GetDeviceCaps. CaptureWindow(handle) copies the on-screen rectangle of one window as
 * reported by GetWindowRect. CaptureDesktop tries the whole-display capture first and falls back
 * to the desktop window's rectangle. Both capture methods copy whatever is visible in the area,
 * including any windows lying on top.
 */
namespace util.fiscal.io
{
    using System;
    using System.Drawing;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    using IntPtr = System.IntPtr;

    public class clsPrintScreen
    {
        private struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hDC, int index);
        /// <summary>
        /// GetDeviceCaps indices that return the desktop's physical vertical and horizontal
        /// resolution.
        /// </summary>
        public const int DESKTOPVERTRES = 117;
        public const int DESKTOPHORZRES = 118;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowRect(IntPtr hWnd, ref Rect rect);

        /// <summary>
        /// Any exception from the first capture is dropped, and a null result also leads to the
        /// fallback.
        /// </summary>
        public static Image CaptureDesktop()
        {
            Image img = null;
            try
            {
                img = CaptureWindow();
            }
            catch (Exception ex)
            {
                img = null;
            }

            if (img != null)
            {
                return img;
            }

            img = CaptureWindow(GetDesktopWindow());
            
            return img;
        }

        public static Bitmap CaptureActiveWindow()
        {
            // The foreground window may belong to another process.
            return CaptureWindow(GetForegroundWindow());
        }

        public static Bitmap CaptureWindow()
        {
            // Picks the display holding the process's main window, with the primary display as the
            // fallback.
            var screen = Screen.FromHandle(Process.GetCurrentProcess().MainWindowHandle) ?? Screen.PrimaryScreen;

		    int width;
            int height;
            // A Graphics object for the desktop device; its HDC is released before the Graphics is
            // disposed.
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
		    {
		        IntPtr desktop = graphics.GetHdc();
		        width = GetDeviceCaps(desktop, DESKTOPHORZRES);
                height = GetDeviceCaps(desktop, DESKTOPVERTRES);
                graphics.ReleaseHdc(desktop);
		    }
            
            // The screen bounds are in scaled units; the primary display's physical width gives
            // the factor that turns them into the physical pixels copied below.
            double scale = (double)width / Screen.PrimaryScreen.Bounds.Width;
            // The primary display's factor is applied to the chosen display: with a logical width
            // of 1536 and a physical width of 1920, scale is 1.25, so a 1536x864 display gives a
            // 1920x1080 bitmap.
            var screenshot = new Bitmap((int)(screen.Bounds.Width * scale), (int)(screen.Bounds.Height * scale));

            using (var graphics = Graphics.FromImage(screenshot))
            {
                // The source origin is scaled the same way, so the copy starts at the display's
                // physical top-left corner.
                graphics.CopyFromScreen(
                    (int)(screen.Bounds.X * scale),
                    (int)(screen.Bounds.Y * scale),
                    0,
                    0,
                    screenshot.Size);
            }

            return screenshot;
        }

        public static Bitmap CaptureWindow(IntPtr handle)
        {
            var rect = new Rect();
            // GetWindowRect fills the rectangle with the window's edges in screen coordinates; its
            // return value is not checked.
            GetWindowRect(handle, ref rect);
            // Turns the edges into a size: Left 100 and Right 900 give a width of 800. A zero
            // width or height makes the Bitmap constructor below throw an ArgumentException.
            var bounds = new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        
		
            var result = new Bitmap(bounds.Width, bounds.Height);

            using (var graphics = Graphics.FromImage(result))
            {
                // Copies from the window's top-left screen point into the bitmap's origin.
                graphics.CopyFromScreen(new Point(bounds.Left, bounds.Top), Point.Empty, bounds.Size);
            }

            return result;
        }
    }
}
