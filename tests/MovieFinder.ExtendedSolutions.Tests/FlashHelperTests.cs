/*
 * Tests FlashHelper.TryClick on a WebBrowser hosted in a Form. Until a chain of child windows runs
 * from the browser's handle down to a MacromediaFlashPlayerActiveX window, TryClick returns false
 * and posts nothing. Once the test has built that chain, it expects a button-down and then a
 * button-up message, posted to the innermost window alone, with the point packed into lParam.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MovieFinder.ExtendedSolutions.YouTubeDecryptor;
using Xunit;

namespace MovieFinder.ExtendedSolutions.Tests
{
    /// <summary>
    /// FlashHelper on a WebBrowser in a Form, against the user32 stand-in in stubs/user32. The test
    /// makes the browser's child windows and reads the Flash window's messages, as Internet
    /// Explorer and the Flash player would on Windows.
    /// </summary>
    public class FlashHelperTests
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hWnd;
            public uint msg;
            public int wParam;
            public int lParam;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr CreateWindowEx(IntPtr parent, string className);

        [DllImport("user32.dll")]
        private static extern bool PeekMessage(out MSG message, IntPtr hWnd);

        [Fact]
        public void TryClickPostsButtonDownAndUpToTheFlashWindowOnly()
        {
            using (var form = new Form())
            using (var browser = new WebBrowser())
            {
                form.Controls.Add(browser);
                MSG message;
                Assert.False(FlashHelper.TryClick(browser, new Point(10, 20)));
                // IntPtr.Zero asks for a message for any window; the failed attempt must have
                // posted none.
                Assert.False(PeekMessage(out message, IntPtr.Zero));

                var parent = browser.Handle;
                // Each window is created as a child of the one before it, so parent ends up as the
                // Flash window's handle, where both messages are expected.
                foreach (var className in new[] { "Shell Embedding", "Shell DocObject View", "Internet Explorer_Server", "MacromediaFlashPlayerActiveX" })
                    parent = CreateWindowEx(parent, className);

                Assert.True(FlashHelper.TryClick(browser, new Point(10, 20)));
                foreach (var expected in new[] { FlashHelper.WMessages.WM_LBUTTONDOWN, FlashHelper.WMessages.WM_LBUTTONUP })
                {
                    Assert.True(PeekMessage(out message, parent));
                    Assert.Equal((uint)expected, message.msg);
                    // lParam holds y in the high 16 bits and x in the low 16: 20 << 16 | 10 =
                    // 1310730.
                    Assert.Equal(20 << 16 | 10, message.lParam);
                }
                // The queue must now be empty, which shows that no other window received a
                // message.
                Assert.False(PeekMessage(out message, IntPtr.Zero));
            }
        }

        [Fact]
        public void TryClickWithoutBrowserThrows()
        {
            // A null browser throws ArgumentNullException instead of returning false.
            Assert.Throws<ArgumentNullException>(() => FlashHelper.TryClick(null, Point.Empty));
        }
    }
}
