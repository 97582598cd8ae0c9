/*
 * Declarations for Win32 interop: the RECT structure, a CBT hook delegate, and imports for
 * installing, chaining and removing a thread hook and for reading and moving window rectangles.
 * Win32_ScreenCap relies on RECT and GetWindowRect.
 */
using System;
using System.Runtime.InteropServices;

namespace EasyScreenRectCapture
{
    public static class Win32_WinMsgBox
    {
        // ストラクチャの定義
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public RECT(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }
        }

        // フックプロシージャのデリゲート
        public delegate IntPtr HOOKPROC(int nCode, IntPtr wParam, IntPtr lParam);

        #region 定数定義、インポート
        public const int WH_CBT = 5;
        /// <summary>
        /// Under a WH_CBT hook, this code arrives when a window is about to be activated.
        /// </summary>
        public const int HCBT_ACTIVATE = 5;
        /// <summary>
        /// These flags are combined with OR. Together they move a window without resizing it,
        /// changing its Z order or activating it.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001;
        public const uint SWP_NOZORDER = 0x0004;
        public const uint SWP_NOACTIVATE = 0x0010;

        // The thread id is a DWORD; it widens to the IntPtr that SetWindowsHookEx takes.
        [DllImport("kernel32.dll")]
        public static extern int GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowsHookEx(int idHook, HOOKPROC lpfn, IntPtr hInstance, IntPtr threadId);

        /// <summary>
        /// A hook procedure passes each call on through this with the handle returned by
        /// SetWindowsHookEx.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hHook, int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnhookWindowsHookEx(IntPtr hHook);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        #endregion
    }
}
