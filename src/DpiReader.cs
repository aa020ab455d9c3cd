/*
 * Reads the screen's horizontal and vertical logical DPI through GDI and returns them as a Point,
 * with X for horizontal and Y for vertical. GetSystemDpi takes the screen's device context by
 * passing a null window handle, queries both values, and releases the context before returning.
 */
using System;
using System.Runtime.InteropServices;
using Point = System.Drawing.Point;

namespace Rendario.Applications.Perseus.Views
{
    public static class DpiReader
    {
        private static readonly int LOGPIXELSX = 88;  //logical pixels/inch in X  
        private static readonly int LOGPIXELSY = 90;  //logical pixels/inch in Y

        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        public static Point GetSystemDpi()
        {
            // Get a context 
            Point result = new Point();
            IntPtr desktopWindow = GetDC(IntPtr.Zero);
            result.X = GetDeviceCaps(desktopWindow, LOGPIXELSX);
            result.Y= GetDeviceCaps(desktopWindow, LOGPIXELSY);
            // Release the context
            ReleaseDC(IntPtr.Zero, desktopWindow);
            return result;
        }
    }
}
