/*
 * Code-behind for three small dialogs. The screen-info dialog shows the capture screen's size in
 * dots and in DIP, plus their ratio, all read from PixelService fields. It then opens offset from
 * its owner and is kept on screen by ViewService.CalcWindowPosition. The usage dialog restores its
 * saved bounds and renders Usage.md to HTML in a browser control. On closing it stores its bounds
 * and scroll offsets for the next time it opens. The version dialog shows the executing assembly's
 * file version.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Automation;
using Point = System.Windows.Point;
using Panel = System.Windows.Controls.Panel;
using System.Diagnostics;
using Markdig;

namespace EasyScreenRectCapture
{
    /// <summary>
    /// ScrInfoWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ScrInfoWindow : Window
    {
        public ScrInfoWindow(MainWindow owner)
        {
            InitializeComponent();

            Owner = owner;
            // The dot size is printed as integers, while the DIP size uses the "#.##" format and
            // so shows at most two decimals.
            this.LabelDot.Content = $"{PixelService.boundsArea.Width} × {PixelService.boundsArea.Height}";
            this.LabelDIP.Content = $"{PixelService.wpfWidth:#.##} × {PixelService.wpfHeight:#.##}";

            // Dots divided by DIP gives the display scaling on each axis. The two axes are
            // computed separately, so a scale that differs by axis shows as two different
            // percentages.
            double rateWidth = (PixelService.boundsArea.Width / PixelService.wpfWidth) * 100.0;  // 150.0 / 100.0 * 100.0 = 150%
            double rateHeight = (PixelService.boundsArea.Height / PixelService.wpfHeight) * 100.0;  // 150.0 / 100.0 * 100.0 = 150%
            this.LabelRate.Content = $"{rateWidth:#.##}%, {rateHeight:#.##}%";
        }

        /// <summary>
        /// ActualWidth and ActualHeight are only known after layout, which is why the window is
        /// placed in Loaded rather than in the constructor.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // オーナーウインドウの位置にウインドウを配置する
            // オーナーウインドウ左上からのオフセット
            this.Left = this.Owner.Left + 30.0;
            // The dialog is first put 30 DIP right of and 60 DIP below the owner's top-left
            // corner, then corrected to fit the screen.
            this.Top = this.Owner.Top + 60.0;

            // 表示位置をスクリーン内にもどす
            (double x, double y) = ViewService.CalcWindowPosition(
                Left,
                Top,
                ActualWidth,
                ActualHeight,
                Owner.Top
                );
            // Owner.Top is passed so that, if the dialog would run past the bottom of the work
            // area, it is moved to sit just above the owner instead.
            Left = x;
            Top = y;
        }
    }

    /// <summary>
    /// UsageWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class UsageWindow : Window
    {
        public UsageWindow()
        {
            // The bounds come from the tuple that Window_Closing saves, in Left, Top, Width,
            // Height order.
            InitializeComponent();

            // ウインドウ位置あわせ
            this.Left = ConfigService.cStrage.UsageWindowRect.Item1;
            this.Top = ConfigService.cStrage.UsageWindowRect.Item2;
            this.Width = ConfigService.cStrage.UsageWindowRect.Item3;
            this.Height = ConfigService.cStrage.UsageWindowRect.Item4;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Usage.md must exist in Setting.AppFolder, because ReadAllText throws if the file is
            // not found.
            string markdown = System.IO.File.ReadAllText(
                System.IO.Path.Combine(
                    Setting.AppFolder,
                    "Usage.md"
                    )
                );

            // Markdig turns the markdown into an HTML string, which the browser loads in memory.
            // LoadCompleted fires once that page is ready, and that is where the scroll position
            // is restored.
            string html = Markdig.Markdown.ToHtml(markdown);
            this.Browser.NavigateToString(html);

            // マウスカーソルをデフォルトに戻す
            System.Windows.Input.Mouse.OverrideCursor = null;
            // Clearing the application-wide override lets this window's own Arrow cursor take
            // effect.
            this.Cursor = Cursors.Arrow;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The shared reference to this window is dropped as it closes.
            Setting.usageWindow = null;

            // Switching back to Normal first means the saved bounds are those of a normal window,
            // which the constructor reapplies on the next open.
            if (this.WindowState == WindowState.Minimized || this.WindowState == WindowState.Maximized)
                this.WindowState = WindowState.Normal;

            // ウインドウ位置保存
            ConfigService.cStrage.UsageWindowRect = (this.Left, this.Top, this.Width, this.Height);
            // Scroll offsets are read here, while the browser still holds the page.
            StoreScrollPos();
        }

        private void Browser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Scripts can only be invoked once the document has loaded, so scrolling is restored
            // here and not in Window_Loaded.
            SetScrollPos();
            this.Browser.Focus();
        }

        /// <summary>
        /// スクロール位置の保存
        /// </summary>
        private void StoreScrollPos()
        {
            try
            {
                // Each call runs a named script function in the loaded page and stores its result
                // as a string. Any failure, including a null result reaching ToString, falls
                // through to the catch, which stores "0" for both offsets.
                Setting.UsageScrollTop = this.Browser.InvokeScript("GetVerticalScrollPosition").ToString();
                Setting.UsageScrollLeft = this.Browser.InvokeScript("GetHorizontalScrollPosition").ToString();
            }
            catch (Exception)
            {
                Setting.UsageScrollTop = "0";
                Setting.UsageScrollLeft = "0";
            }
        }

        /// <summary>
        /// スクロール位置の復帰
        /// </summary>
        private void SetScrollPos()
        {
            try
            {
                // Errors are swallowed, so a page without these script functions still opens at
                // its default scroll position.
                this.Browser.InvokeScript("SetVerticalScrollPosition", Setting.UsageScrollTop);
                this.Browser.InvokeScript("SetHorizontalScrollPosition", Setting.UsageScrollLeft);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// VersionWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class VersionWindow : Window
    {
        public VersionWindow()
        {
            InitializeComponent();
            this.appName.Content = "EasyScreenRectCapture";
            FileVersionInfo ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            this.version.Content = $"Version {ver.FileMajorPart}.{ver.FileMinorPart}.{ver.FileBuildPart}\nCopyright(C) 2019 Example Author";
        }
    }
}
