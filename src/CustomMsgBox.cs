using System;
using System.Windows;
using System.Windows.Interop;
using System.Drawing.Imaging;
using static EasyScreenRectCapture.Win32_WinMsgBox;

namespace EasyScreenRectCapture
{
    /// <summary>
    /// Shows a WPF message box centred on its owner window by hooking the dialog's activation on
    /// the current thread; the system default placement is used instead when the owner is
    /// minimised.
    /// </summary>
    public class CustomMsgBox
    {
        private Window ownerWindow;
        private IntPtr hHook = IntPtr.Zero;

        private CustomMsgBox(Window window)
        {
            ownerWindow = window;
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            // A minimised owner has no useful rectangle to centre on, and an owner without a
            // PresentationSource has no window handle yet, so the standard placement is used
            // without installing a hook.
            if (owner.WindowState == WindowState.Minimized || PresentationSource.FromVisual(owner) == null)
            {
                return MessageBox.Show(owner, messageBoxText, caption, button, icon);
            }

            CustomMsgBox box = new CustomMsgBox(owner);

            return box.Show(messageBoxText, caption, button, icon);
        }

        private MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            IntPtr ThreadId = GetCurrentThreadId();
            // The hook is thread-local, so it only sees windows created on this UI thread; it has
            // to be installed before MessageBox.Show creates the dialog. Its procedure is in this
            // process, so no module handle is given.
            HOOKPROC hookProc = HookProc;
            hHook = SetWindowsHookEx(WH_CBT, hookProc, IntPtr.Zero, ThreadId);

            MessageBoxResult result = MessageBox.Show(ownerWindow, messageBoxText, caption, button, icon);
            // The delegate must outlive the hook, which native code calls while the box is open.
            GC.KeepAlive(hookProc);
            return result;
        }

        private IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // HCBT_ACTIVATE fires while the message box is being activated, before it is painted,
            // so it can be moved without a visible jump.
            if (nCode == HCBT_ACTIVATE)
            {
                RECT rectMother = new RECT(0, 0, 0, 0);
                RECT rectMsgBox = new RECT(0, 0, 0, 0);

                IntPtr hWnd = ((HwndSource)PresentationSource.FromVisual(ownerWindow)).Handle;

                GetWindowRect(hWnd, out rectMother);
                GetWindowRect(wParam, out rectMsgBox);

                // ダイアログ表示位置を設定 
                int posx = rectMother.Left + ((rectMother.Right - rectMother.Left) / 2) - ((rectMsgBox.Right - rectMsgBox.Left) / 2);
                int posy = rectMother.Top + ((rectMother.Bottom - rectMother.Top) / 2) - ((rectMsgBox.Bottom - rectMsgBox.Top) / 2);

                // ダイアログ位置変更 
                Win32_WinMsgBox.SetWindowPos(wParam, 0, posx, posy, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

                // The chain call is made before unhooking because hHook is still needed to pass
                // the event on.
                IntPtr retVal = CallNextHookEx(hHook, nCode, wParam, lParam);

                // The hook is removed after the first activation so later activations on the
                // thread are never repositioned.
                UnhookWindowsHookEx(hHook);
                hHook = IntPtr.Zero;
                return retVal;
            }

            return CallNextHookEx(hHook, nCode, wParam, lParam);
        }
    }
}
