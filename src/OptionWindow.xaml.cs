/*
 * Option dialog that copies the current settings from ConfigService.cStrage into its controls when
 * constructed and writes them back only from the OK button. OK, Cancel and Escape all close the
 * window, and the closing handler asks the owning MainWindow to recheck its delay and mask
 * selections. The combo boxes are filled in the same order as ConfigService.DelayTimes and
 * MaskPercents, so a selected index maps straight back to an element of those collections when
 * storing.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;

namespace EasyScreenRectCapture
{
    public partial class OptionWindow : Window
    {
        public OptionWindow(MainWindow window)
        {
            InitializeComponent();

            // Window_Loaded and Window_Closing both read Owner, and Window_Closing casts it to
            // MainWindow.
            Owner = window;

            MakeComboDelay();

            MakeComboMask();

            CheckMinimizeWindow.IsChecked = ConfigService.cStrage.MinimizeWindowChecked;
            CheckCopyToClipboard.IsChecked = ConfigService.cStrage.CopyToClipboardChecked;
            CheckCaptureMouseCursor.IsChecked = ConfigService.cStrage.CaptureMouseCursorChecked;

            // The bounds come from the JpegQualityLimit tuple (Item1 minimum, Item2 maximum) and
            // are assigned before Value, so the stored quality is applied within that range.
            JpegUpDown.NumericScroll.Minimum = ConfigService.JpegQualityLimit.Item1;
            JpegUpDown.NumericScroll.Maximum = ConfigService.JpegQualityLimit.Item2;
            JpegUpDown.NumericScroll.Value = ConfigService.cStrage.JpegQuality;

            CheckTiffNoCompress.IsChecked = ConfigService.cStrage.TiffNoCompress;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The dialog is placed 40 right of and 90 below the owner's corner, then passed
            // through CalcWindowPosition with its ActualWidth and ActualHeight. Those sizes are
            // only known after layout, which is why this runs on Loaded.
            Left = Owner.Left + 40;
            Top = Owner.Top + 90;

            (Left, Top) = ViewService.CalcWindowPosition(Left, Top, ActualWidth, ActualHeight,
                Owner.Top);
        }

        /// <summary>
        /// This runs for every way of closing, so the owner rechecks its selections whether or not
        /// the options were stored.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ((MainWindow)Owner).CheckSelectedDelayItem();
            ((MainWindow)Owner).CheckSelectedMaskItem();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            //Escキーが押された時
            if (e.Key is Key.Escape)
            {
                Close();
            }
        }


        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            StoreOptions();

            Close();
        }


        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MakeComboDelay()
        {
            foreach (int delayTime in ConfigService.DelayTimes)
            {
                string text;
                // 0 gives the no-delay text, 500 gives "0.5秒" and 3000 gives "3秒". From 1000 up,
                // integer division shows whole seconds only, so 1500 also prints as 1.
                if (delayTime is 0)
                {
                    text = "遅延なし";
                }
                else if (delayTime < 1000)
                {
                    text = (delayTime / 1000.0).ToString("F1") + "秒";
                }
                else
                {
                    text = string.Format("{0}秒", delayTime / 1000);
                }

                ComboDelay.Items.Add(text);
                // The entry equal to the stored value becomes selected. If several entries match,
                // the last one wins.
                if (delayTime == ConfigService.cStrage.DelayTime)
                {
                    ComboDelay.SelectedIndex = ComboDelay.Items.Count - 1;
                }
            }
        }

        private void MakeComboMask()
        {
            foreach (int maskPercent in ConfigService.MaskPercents)
            {
                string text = string.Format("{0}%", maskPercent);

                ComboMask.Items.Add(text);

                if (maskPercent == ConfigService.cStrage.MaskPercent)
                {
                    ComboMask.SelectedIndex = ComboMask.Items.Count - 1;
                }
            }
        }

        /// <summary>
        /// IsChecked is a nullable bool, so comparing it with true stores an indeterminate state as
        /// false.
        /// </summary>
        private void StoreOptions()
        {
            ConfigService.cStrage.DelayTime = ConfigService.DelayTimes[ComboDelay.SelectedIndex];

            ConfigService.cStrage.MaskPercent = ConfigService.MaskPercents[ComboMask.SelectedIndex];

            ConfigService.cStrage.MinimizeWindowChecked = CheckMinimizeWindow.IsChecked == true;

            ConfigService.cStrage.CopyToClipboardChecked = CheckCopyToClipboard.IsChecked == true;

            ConfigService.cStrage.CaptureMouseCursorChecked = CheckCaptureMouseCursor.IsChecked == true;

            // The cast truncates any fractional part of the scroll value.
            ConfigService.cStrage.JpegQuality = (int)JpegUpDown.NumericScroll.Value;

            ConfigService.cStrage.TiffNoCompress = CheckTiffNoCompress.IsChecked == true;
        }
    }
}
