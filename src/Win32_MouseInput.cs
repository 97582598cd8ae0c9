/*
 * P/Invoke wrappers that move the cursor and simulate mouse clicks. The private structs mirror the
 * native INPUT record that SendInput reads, with a union holding only the mouse member. Each click
 * method fills an array of INPUT records and submits it in a single SendInput call, so the events
 * are queued in order. SetCursorPos is public and takes screen dots.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Point = System.Windows.Point;

namespace EasyScreenRectCapture
{
    public class Win32_MouseInput
    {
        // ストラクチャの定義
        private struct INPUT
        {
            public int type;
            public INPUT_UNION u;
        }

        /// <summary>
        /// Explicit layout at offset 0 reproduces the native union, in which every member would
        /// start at the same address.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct INPUT_UNION
        {
            [FieldOffset(0)]
            public MOUSEINPUT mi;
        }

        private struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public int mouseData;
            public int dwFlags;
            public int time;
            // ULONG_PTR in the native struct, so it is pointer-sized.
            public System.IntPtr dwExtraInfo;
        }

        #region 定数定義、インポート
        private const int INPUT_MOUSE = 0;
        private const int MOUSEEVENTF_MOVE = 0x0001;
        private const int MOUSEEVENTF_LEFTDOWN = 0x0002;
        private const int MOUSEEVENTF_LEFTUP = 0x0004;
        private const int MOUSEEVENTF_RIGHTDOWN = 0x0008;
        private const int MOUSEEVENTF_RIGHTUP = 0x0010;
        private const int MOUSEEVENTF_ABSOLUTE = 0x8000;

        // 任意の位置にマウスカーソルを移動するためのインポート
        [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void SetCursorPos(int X, int Y);

        // マウス操作用ストラクチャとキー操作用のユニオンも含む
        [DllImport("user32.dll", EntryPoint = "SendInput")]
        private static extern uint SendInput(
         uint nInputs,
         INPUT[] pInputs,
         int cbSize);
        #endregion

        #region マウス操作

        /// <summary>
        /// マウス右クリック
        /// 現在位置で押して、離す
        /// </summary>
        public static void RightMouseButtonPerformClick()
        {
            // dx and dy are 0 and no MOVE flag is set, so the press and release happen wherever
            // the cursor already is.
            INPUT[] Inputs = new INPUT[2];

            // マウスのシミュレート（右ボタン押す）
            Inputs[0].type = INPUT_MOUSE;
            Inputs[0].u.mi.dwFlags = MOUSEEVENTF_RIGHTDOWN;
            Inputs[0].u.mi.dx = 0;
            Inputs[0].u.mi.dy = 0;
            Inputs[0].u.mi.mouseData = 0;
            Inputs[0].u.mi.dwExtraInfo = 0;
            Inputs[0].u.mi.time = 0;

            // マウスのシミュレート（右ボタン放す）
            Inputs[1].type = INPUT_MOUSE;
            Inputs[1].u.mi.dwFlags = MOUSEEVENTF_RIGHTUP;
            Inputs[1].u.mi.dx = 0;
            Inputs[1].u.mi.dy = 0;
            Inputs[1].u.mi.mouseData = 0;
            Inputs[1].u.mi.dwExtraInfo = 0;
            Inputs[1].u.mi.time = 0;

            // cbSize must equal the marshalled size of one INPUT record, which Marshal.SizeOf of
            // an element provides.
            SendInput(2, Inputs, Marshal.SizeOf(Inputs[0]));
        }

        // マウスの左ボタンをシュミレート
        // 指定した位置でクリック
        public static void LeftMouseButtonPerformClick(Point clickPoint)
        {
            INPUT[] Inputs = new INPUT[3];

            // マウスのシミュレート（座標指定して移動する）
            Inputs[0].type = INPUT_MOUSE;
            // With MOUSEEVENTF_ABSOLUTE, dx and dy are normalized to 0–65535 across the primary
            // screen, so DIP coordinates are scaled by 65535 over the screen's DIP size. For
            // example, wpfWidth 1280 and X 640 give 640 × 51.2, about 32767, the horizontal
            // middle.
            Inputs[0].u.mi.dwFlags = MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE;
            Inputs[0].u.mi.dx = (int)(clickPoint.X * (65535 / PixelService.wpfWidth));
            Inputs[0].u.mi.dy = (int)(clickPoint.Y * (65535 / PixelService.wpfHeight));
            Inputs[0].u.mi.mouseData = 0;
            Inputs[0].u.mi.dwExtraInfo = 0;
            Inputs[0].u.mi.time = 0;

            // マウスのシミュレート（左ボタン押す）
            Inputs[1].type = INPUT_MOUSE;
            Inputs[1].u.mi.dwFlags = MOUSEEVENTF_LEFTDOWN;
            Inputs[1].u.mi.dx = 0;
            Inputs[1].u.mi.dy = 0;
            Inputs[1].u.mi.mouseData = 0;
            Inputs[1].u.mi.dwExtraInfo = 0;
            Inputs[1].u.mi.time = 0;

            // マウスのシミュレート（左ボタン放す）
            Inputs[2].type = INPUT_MOUSE;
            Inputs[2].u.mi.dwFlags = MOUSEEVENTF_LEFTUP;
            Inputs[2].u.mi.dx = 0;
            Inputs[2].u.mi.dy = 0;
            Inputs[2].u.mi.mouseData = 0;
            Inputs[2].u.mi.dwExtraInfo = 0;
            Inputs[2].u.mi.time = 0;

            // Sending all three records in one call keeps the move ahead of the press and release.
            // The thread that called this then blocks for 500 ms.
            SendInput(3, Inputs, Marshal.SizeOf(Inputs[0]));

            // クリック後、少し待つ
            System.Threading.Thread.Sleep(500);
        }
        #endregion
    }
}
