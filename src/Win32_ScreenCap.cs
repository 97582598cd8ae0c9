/*
 * Copies the screen area given by PixelService.boundsArea into a 32bpp bitmap and can draw the
 * mouse cursor onto it. It also lists the visible, uncloaked top-level windows from front to back,
 * and reads a window's rectangle as it appears on screen. RECT and GetWindowRect come from
 * Win32_WinMsgBox through the static using. Each native call goes through the private structs and
 * imports declared here, and every structure is laid out sequentially so that it matches its
 * native counterpart field for field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using static EasyScreenRectCapture.Win32_WinMsgBox;

namespace EasyScreenRectCapture
{
    public static class Win32_ScreenCap
    {
        // ストラクチャの定義
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// cbSize must hold the size of this struct before GetCursorInfo is called.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            /// <summary>
            /// A Win32 BOOL is four bytes, so the marshalling is stated explicitly to keep the
            /// offsets of the later fields correct.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        #region 定数定義、インポート
        /// <summary>
        /// flags is compared for equality further down, so a cursor only counts as shown when this
        /// bit is the only one set.
        /// </summary>
        private const int CURSOR_SHOWING = 0x00000001;
        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        private const int DWMWA_CLOAKED = 14;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetCursorInfo(ref CURSORINFO pci);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DrawIcon(IntPtr hDC, int X, int Y, IntPtr hIcon);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// There are two overloads of the same export, one for each output type, and cbAttribute
        /// has to match the size of the out value.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
        #endregion

        /// <summary>
        /// プライマリスクリーン全体（ドット単位）を 32bpp の不透明なビットマップにコピーする
        /// </summary>
        public static Bitmap CaptureScreen(bool captureMouseCursor)
        {
            // The bitmap matches bounds exactly, so bitmap pixel (0,0) corresponds to screen point
            // (bounds.X, bounds.Y).
            Rectangle bounds = PixelService.boundsArea;
            var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);

            using (var g = Graphics.FromImage(bitmap))
            {
                g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size, CopyPixelOperation.SourceCopy);

                if (captureMouseCursor)
                {
                    var cursorInfo = new CURSORINFO { cbSize = Marshal.SizeOf(typeof(CURSORINFO)) };
                    // The checks short-circuit, so GetIconInfo runs only for a showing cursor, and
                    // when it fails there are no bitmaps to delete and nothing is drawn.
                    if (GetCursorInfo(ref cursorInfo) && cursorInfo.flags == CURSOR_SHOWING && GetIconInfo(cursorInfo.hCursor, out ICONINFO iconInfo))
                    {
                        // GetIconInfo hands over copies of the cursor's bitmaps, which the caller
                        // has to delete.
                        DeleteObject(iconInfo.hbmMask);
                        DeleteObject(iconInfo.hbmColor);

                        // DrawIcon places the icon's top-left corner, so the hot spot is taken off
                        // the cursor position.
                        IntPtr hdc = g.GetHdc();
                        // Screen coordinates become bitmap coordinates. For example, a cursor at
                        // (500,300) with its hot spot at (10,5) and bounds starting at (-1920,0)
                        // is drawn at (2410,295).
                        DrawIcon(hdc, cursorInfo.ptScreenPos.x - iconInfo.xHotspot - bounds.X, cursorInfo.ptScreenPos.y - iconInfo.yHotspot - bounds.Y, cursorInfo.hCursor);
                        // Other Graphics calls can't be made on g while its HDC is held, so the
                        // HDC is released before the using block disposes g.
                        g.ReleaseHdc(hdc);
                    }
                }
            }

            // GDI leaves the alpha byte undefined, so every pixel is made opaque.
            ImageService.AdjustImageAlpha(bitmap);

            // The caller owns the returned bitmap and is responsible for disposing it.
            return bitmap;
        }

        /// <summary>
        /// 表示されているトップレベルウィンドウを、前面から順に返す
        /// </summary>
        public static List<IntPtr> GetWindows()
        {
            // EnumWindows runs the callback synchronously and returns only after it has finished,
            // so the list is complete once that call returns.
            var windows = new List<IntPtr>();

            // EnumWindows walks the top-level windows in Z order, front first. Cloaked windows
            // (another virtual desktop, suspended store apps) are visible to Windows but not on
            // screen, so they are skipped.
            EnumWindows((hWnd, lParam) =>
            {
                // A window is left out only when the DWM query succeeds and reports it as cloaked.
                // If the query fails, a visible window is kept.
                if (IsWindowVisible(hWnd) && !(DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0))
                {
                    windows.Add(hWnd);
                }
                // Returning true continues the enumeration, while false would stop it at this
                // window.
                return true;
            }, IntPtr.Zero);

            return windows;
        }

        /// <summary>
        /// ウィンドウの見た目どおりの矩形（スクリーン座標、ドット単位）を返す
        /// </summary>
        public static Rectangle GetExactWindowRectangle(IntPtr hWnd)
        {
            // GetWindowRect includes the invisible resize borders of Windows 10 and later; DWM's
            // extended frame bounds do not.
            if (DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT rect, Marshal.SizeOf(typeof(RECT))) != 0)
            {
                GetWindowRect(hWnd, out rect);
            }

            // The edges are converted to a size. For example, LTRB (100,50,900,650) gives an
            // 800×600 rectangle at (100,50).
            return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
    }
}
