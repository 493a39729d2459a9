/*
 * The two user32.dll calls and constants that let the borderless window be dragged by its title
 * bar: ReleaseCapture, then a non-client left-button-down on the caption sent with SendMessage.
 */
using System;
using System.Runtime.InteropServices;

namespace Pioneer.Launcher {
    internal static class NativeMethods {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HTCAPTION = 2;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    }
}
