/*
 * Simulates a left mouse click on a Flash player hosted in a WinForms WebBrowser. It walks the
 * browser's child windows down to the Flash ActiveX window and posts button-down and button-up
 * messages to it. TryClick returns false when that window is not found.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace MovieFinder.ExtendedSolutions.YouTubeDecryptor
{    
    public class FlashHelper
    {
        public enum WMessages
        {
            WM_LBUTTONDOWN = 0x201, //Left mousebutton down
            WM_LBUTTONUP = 0x202,  //Left mousebutton up
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className, IntPtr windowTitle);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool PostMessage(IntPtr hWnd, UInt32 Msg, Int32 wParam, Int32 lParam);

        static int MakeLParam(int x, int y)
        {
            // Packs the coordinates into lParam with y in the high word and x in the low word. For
            // example, (10, 20) gives 0x0014000A.
            return ((y << 16) | (x & 0xFFFF));
        }

        static IntPtr GetFlash(WebBrowser webBrowser)
        {
            var shellEmbedding = FindWindowEx(webBrowser.Handle, IntPtr.Zero, "Shell Embedding", IntPtr.Zero);
            var docObjectView = FindWindowEx(shellEmbedding, IntPtr.Zero, "Shell DocObject View", IntPtr.Zero);
            var explorerServer = FindWindowEx(docObjectView, IntPtr.Zero, "Internet Explorer_Server", IntPtr.Zero);
            // Each step takes the first child window of the named class under the window found in
            // the step before.
            return FindWindowEx(explorerServer, IntPtr.Zero, "MacromediaFlashPlayerActiveX", IntPtr.Zero);
        }

        public static bool TryClick(WebBrowser webBrowser,Point position)
        {
            if (webBrowser == null) throw new ArgumentNullException("webBrowser");
            var flash = GetFlash(webBrowser);
            if (flash == IntPtr.Zero) return false;
            // PostMessage queues the messages without waiting, so true means the window was found,
            // not that the click was handled.
            PostMessage(flash, (uint)WMessages.WM_LBUTTONDOWN, 0, MakeLParam(position.X, position.Y));
            PostMessage(flash, (uint)WMessages.WM_LBUTTONUP, 0, MakeLParam(position.X, position.Y));
            return true;
        }
    }
}
