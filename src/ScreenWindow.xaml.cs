/*
 * Shows a full-screen overlay over a frozen screenshot of the primary screen and lets the user
 * select, adjust and capture a rectangle of it. The constructor paints the stored screen bitmap as
 * the background and a white mask whose opacity comes from the configured mask percentage. The
 * selection is held in startPoint and endPoint in WPF device-independent units. Mouse, keyboard
 * and menu handlers change it and then redraw through DrawRectangle, DrawLine and WritePopupText.
 * A drag draws a new rectangle, Ctrl+click takes the bounds of a window under the pointer, and
 * once a rectangle exists one side at a time can be dragged or nudged with the arrow keys, with
 * Shift snapping to positions from CandidateService. Return or a capture menu item copies the area
 * through ImageService and sets completedCapture, which the Closing handler checks before storing
 * the rectangle for the next session and refreshing the main window.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace EasyScreenRectCapture
{
    /// <summary>
    /// ScreenWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ScreenWindow : Window
    {
        /// <summary>
        /// Owner window that is restored, refocused and redrawn with the captured image when this
        /// overlay closes.
        /// </summary>
        private readonly MainWindow mainWindow;
        /// <summary>
        /// Decides in the constructor whether a new screenshot is taken, and in Loaded whether the
        /// previous rectangle is restored.
        /// </summary>
        private readonly CaptureMode captureMode;

        /// <summary>
        /// Set just before Close by Return, the capture menu item and the full-screen menu item.
        /// When it is false, Closing skips saving and image handling, so Escape and the cancel menu
        /// item discard the selection.
        /// </summary>
        private bool completedCapture = false;

        /// <summary>
        /// Corners of the selection in DIP. After a drag ends they are sorted so startPoint is
        /// top-left and endPoint bottom-right; during a drag endPoint may lie on either side. Both
        /// are zero when nothing is selected.
        /// </summary>
        private Point startPoint = new Point(0, 0);
        private Point endPoint = new Point(0, 0);

        /// <summary>
        /// Side chosen for resizing. With None, arrow keys only flash the edge and the highlight
        /// line is collapsed.
        /// </summary>
        private SquareSide sSide = SquareSide.None;

        /// <summary>
        /// squareDrawing is true between button down and up of a new drag, squareDrawed once a
        /// rectangle is kept, and squareSideMoving while one side is being dragged; ClearRectangle
        /// resets all three.
        /// </summary>
        private bool squareDrawing = false;
        private bool squareDrawed = false;
        private bool squareSideMoving = false;

        /// <summary>
        /// Edge stroke width is the larger of the two per-axis PixelPerDot values, so one thickness
        /// serves both axes.
        /// </summary>
        private readonly double edgeThickness = (PixelService.PixelPerDot.X > PixelService.PixelPerDot.Y) ? PixelService.PixelPerDot.X : PixelService.PixelPerDot.Y;
        /// <summary>
        /// Yellow is the normal edge; lime marks the active side and the edge flash shown while an
        /// arrow key is held with no side chosen.
        /// </summary>
        private readonly System.Windows.Media.Color normalColor = System.Windows.Media.Colors.Yellow;
        private readonly System.Windows.Media.Color lightenColor = System.Windows.Media.Colors.Lime;

        public ScreenWindow(MainWindow window, CaptureMode mode)
        {
            this.InitializeComponent();

            this.mainWindow = window;
            this.captureMode = mode;

            //ウィンドウ初期化
            this.Left = 0;
            this.Top = 0;
            // The window covers the primary screen only, sized in DIP from SystemParameters.
            this.Width = SystemParameters.PrimaryScreenWidth;
            this.Height = SystemParameters.PrimaryScreenHeight;

            if (this.captureMode == CaptureMode.NewWithoutRect || this.captureMode == CaptureMode.NewWithRect)
            {
                // Takes a fresh screenshot into ImageService before it is painted below.
                ImageService.StoreScreenBitmap();
            }

            // Only NewWithoutRect and NewWithRect take a fresh screenshot. Other modes reuse the
            // bitmap already stored in ImageService, so the overlay shows the same frozen screen
            // as the previous capture.
            IntPtr hBitmap = ImageService.screenBitmap.GetHbitmap();
            // Stretch.Fill scales the bitmap to the window's DIP size, so the screenshot fills the
            // overlay whatever the scaling.
            var brush = new ImageBrush(Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions())) { Stretch = Stretch.Fill };
            // The bitmap source holds its own copy of the pixels, so the GDI bitmap is freed here.
            Win32_ScreenCap.DeleteObject(hBitmap);
            this.Background = brush;

            // Alpha is taken from the mask percentage: for example, 50 percent gives
            // Math.Round(256.0 * 50 / 100) = 128 on a white fill.
            ScreenPath.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Math.Round(256.0 * ConfigService.cStrage.MaskPercent / 100), 255, 255, 255));

            // Geometry1 spans the whole window; Geometry2 is filled in by DrawRectangle with the
            // selection and emptied by ClearRectangle.
            ScreenGeometrys.Geometry1 = new RectangleGeometry(new Rect(0, 0, this.Width, this.Height));

            // The popup's open state comes from Setting.IsOpenCoordinate, which Closing writes
            // back. The popup is placed at half the screen width.
            PopupArea.IsOpen = Setting.IsOpenCoordinate;
            PopupArea.HorizontalOffset = PixelService.wpfWidth / 2;
            // Starts with blank coordinate fields until a rectangle exists.
            ClearPopupText();

            MenuDisplayCoordinate.IsChecked = Setting.IsOpenCoordinate;
        }

        /// <summary>
        /// Restores the previous rectangle only for NewWithRect and Undo, and only when it is at
        /// least the minimum width and height; otherwise candidates and popup start empty.
        /// </summary>
        private void ScreenWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if ((this.captureMode == CaptureMode.NewWithRect || this.captureMode == CaptureMode.Undo) && 
                ViewService.prevEndPoint.X - ViewService.prevStartPoint.X >= ViewService.minRectWidthPixel && ViewService.prevEndPoint.Y - ViewService.prevStartPoint.Y >= ViewService.minRectHeightPixel)
            {
                startPoint = new Point(ViewService.prevStartPoint.X, ViewService.prevStartPoint.Y);
                endPoint = new Point(ViewService.prevEndPoint.X, ViewService.prevEndPoint.Y);
                sSide = ViewService.prevSquareSide;

                DrawRectangle(false);
                DrawLine();
                // Marks the rectangle as kept, so the next left press resizes a side instead of
                // starting a new drag.
                squareDrawed = true;

                WritePopupText();
                // Snap candidates are rebuilt for both modes: a cancelled capture before Undo has
                // already cleared them.
                CandidateService.MakeCandidateXY(startPoint.X, startPoint.Y, endPoint.X, endPoint.Y, true, new System.Drawing.Rectangle(0, 0, 0, 0));
            }
            else
            {
                CandidateService.ClearCandidate();
                ClearPopupText();
            }

            // The synthetic right click below would open the context menu; this flag makes
            // ContextMenu_Opening swallow that one opening.
            Setting.cancelContextMenu = true;
            Win32_MouseInput.RightMouseButtonPerformClick();
        }

        private void ScreenWindow_Closing(object sender, CancelEventArgs e)
        {
            this.Topmost = false;

            Setting.IsOpenCoordinate = PopupArea.IsOpen;

            // Cancelled sessions stop here, leaving the stored previous rectangle and the main
            // window buttons untouched.
            if (!this.completedCapture)
            {
                return;
            }

            if (endPoint.X - startPoint.X >= ViewService.minRectWidthPixel && endPoint.Y - startPoint.Y >= ViewService.minRectHeightPixel)
            {
                // A full-screen selection, as set by MenuCaptureAllScreen, is not kept as a
                // previous rectangle: the stored corners become zero and the with-rect and
                // re-capture commands are disabled.
                if (startPoint.X == 0 && startPoint.Y == 0 && endPoint.X == PixelService.wpfWidth && endPoint.Y == PixelService.wpfHeight)
                {
                    ViewService.prevStartPoint = new Point(0, 0);
                    ViewService.prevEndPoint = new Point(0, 0);
                    ViewService.prevSquareSide = SquareSide.None;
                    mainWindow.SetAbility_UICaptureWithRect(false);
                    mainWindow.SetAbility_UIReCapture(false);
                }
                else
                {
                    // prevSquareSide is always stored as None, so a restored rectangle starts
                    // without an active side.
                    ViewService.prevStartPoint = startPoint;
                    ViewService.prevEndPoint = endPoint;
                    ViewService.prevSquareSide = SquareSide.None;
                    mainWindow.SetAbility_UICaptureWithRect(true);
                    mainWindow.SetAbility_UIReCapture(true);
                }

                if (ConfigService.cStrage.CopyToClipboardChecked)
                {
                    ImageService.CopyImageToClipboard();
                }

                // Runs after the optional clipboard copy so the main window is redrawn with the
                // captured image.
                ViewService.ReDrawMainWindowWithImage(this.mainWindow);
            }
            else
            {
                // Shown when the corners, taken in stored order, fail the minimum-size check; the
                // message reports an invalid rectangle.
                CustomMsgBox.Show(this, "起こり得ないエラー\n\n有効な矩形ではありません", "EasyScreenRectCapture", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Brings back the main window and, if one exists, the usage window with its saved state
        /// once the overlay is gone.
        /// </summary>
        private void ScreenWindow_Closed(Object sender, EventArgs e)
        {
            //mainWindowを再表示する
            this.mainWindow.WindowState = WindowState.Normal;
            if (Setting.usageWindow != null)
            {
                Setting.usageWindow.WindowState = Setting.usageWindowState;
            }

            // ウインドウ前面表示
            this.mainWindow.Focus();
        }

        /// <returns>bool. True==正常終了</returns>
        private bool CaptureToBitmap()
        {
            // Validates the selection, records it as the candidate and copies that area into
            // ImageService. Returns false with a message when nothing is selected, when the area
            // is too small or when ImageService reports an error.
            Double x;
            Double y;
            Double wdth;
            Double hght;

            // Normalizes the corners: x and y take the smaller coordinate on each axis and the
            // size is the absolute difference. For example, start (300, 200) and end (100, 50)
            // give x 100, y 50, width 200 and height 150.
            x = (startPoint.X < endPoint.X) ? startPoint.X : endPoint.X;
            y = (startPoint.Y < endPoint.Y) ? startPoint.Y : endPoint.Y;
            wdth = Math.Abs(endPoint.X - startPoint.X);
            hght = Math.Abs(endPoint.Y - startPoint.Y);

            // Both sizes zero means no selection; the rectangle is left as it is.
            if (wdth == 0 && hght == 0)
            {
                MessageBox.Show(this, "イメージを選択してください");

                return false;
            }

            // A side below the minimum clears the selection so the user starts over; a side
            // exactly equal to the minimum passes here.
            if (wdth < ViewService.minRectWidthPixel || hght < ViewService.minRectHeightPixel)
            {
                MessageBox.Show(this, "選択範囲が小さすぎます");

                ClearRectangle();

                return false;
            }

            // The x and y chosen above are the smaller corner coordinates, so xx and yy are the
            // other corner. The candidate is stored ordered from top-left to bottom-right.
            Double xx = (x == startPoint.X) ? endPoint.X : startPoint.X;
            Double yy = (y == startPoint.Y) ? endPoint.Y : startPoint.Y;

            // Stored so MenuResetRect can return to this rectangle later.
            CandidateService.candidate = (x, y, xx, yy);

            // ImageService returns error text. An empty result means the area was captured, and
            // any other text is shown to the user.
            String s = ImageService.CaptureToBitmap(x, y, wdth, hght);
            if (s == "")
            {
                return true;
            }
            else
            {
                MessageBox.Show(s, "EasyScreenRectCapture");
                return false;
            }
        }

        /// <summary>
        /// Places the lime highlight on the side named by sSide, or collapses it to a zero-length
        /// line at the origin for None. Right and bottom coordinates are pulled back by one device
        /// dot, as DrawRectangle does, and a value not larger than one dot becomes 0. For example,
        /// if one dot is 1.25 DIP and endPoint.X is 400, the right line is at x 398.75.
        /// </summary>
        private void DrawLine()
        {
            Double x1 = startPoint.X;
            Double y1 = startPoint.Y;
            Double dontOverlap = PixelService.DotToDIP(1, Axis.X);
            Double x2 = (endPoint.X <= dontOverlap) ? 0 : endPoint.X - dontOverlap;
            dontOverlap = PixelService.DotToDIP(1, Axis.Y);
            Double y2 = (endPoint.Y <= dontOverlap) ? 0 : endPoint.Y - dontOverlap;

            line.Stroke = new SolidColorBrush(this.lightenColor);

            // Vertical sides use the X dot size as thickness, and horizontal sides use the Y dot
            // size.
            if (sSide == SquareSide.Left)
            {
                line.StrokeThickness = PixelService.PixelPerDot.X;
                line.X1 = x1;
                line.Y1 = y1;
                line.X2 = x1;
                line.Y2 = y2;
            }
            else if (sSide == SquareSide.Right)
            {
                line.StrokeThickness = PixelService.PixelPerDot.X;
                line.X1 = x2;
                line.Y1 = y1;
                line.X2 = x2;
                line.Y2 = y2;
            }
            else if (sSide == SquareSide.Up)
            {
                line.StrokeThickness = PixelService.PixelPerDot.Y;
                line.X1 = x1;
                line.Y1 = y1;
                line.X2 = x2;
                line.Y2 = y1;
            }
            else if (sSide == SquareSide.Down)
            {
                line.StrokeThickness = PixelService.PixelPerDot.Y;
                line.X1 = x1;
                line.Y1 = y2;
                line.X2 = x2;
                line.Y2 = y2;
            }
            else
            {
                line.X1 = line.Y1 = line.X2 = line.Y2 = 0;
            }
        }

        /// <summary>
        /// Rebuilds Geometry2 from the normalized corners, with a lime edge when lightenEdge is
        /// true and yellow otherwise. Width and height are each shortened by one dot, but not below
        /// zero, so the edge ends where DrawLine puts the right and bottom highlight.
        /// </summary>
        private void DrawRectangle(Boolean lightenEdge)
        {
            Double x;
            Double y;
            Double wdth;
            Double hght;

            x = (startPoint.X < endPoint.X) ? startPoint.X : endPoint.X;
            y = (startPoint.Y < endPoint.Y) ? startPoint.Y : endPoint.Y;
            wdth = Math.Abs(endPoint.X - startPoint.X);
            hght = Math.Abs(endPoint.Y - startPoint.Y);

            if (lightenEdge)
            {
                ScreenPath.Stroke = new SolidColorBrush(this.lightenColor);
                ScreenPath.StrokeThickness = this.edgeThickness;
            }
            else
            {
                ScreenPath.Stroke = new SolidColorBrush(this.normalColor);
                ScreenPath.StrokeThickness = this.edgeThickness;
            }

            Double dontOverlap1 = PixelService.DotToDIP(1, Axis.X);
            Double dontOverlap2 = PixelService.DotToDIP(1, Axis.Y);
            Double width2 = (wdth < dontOverlap1) ? 0 : wdth - dontOverlap1;
            Double height2 = (hght < dontOverlap2) ? 0 : hght - dontOverlap2;
            ScreenGeometrys.Geometry2 = new RectangleGeometry(new Rect(x, y, width2, height2));
        }

        /// <summary>
        /// Returns the overlay to the no-selection state: empties Geometry2, collapses the
        /// highlight line, zeroes the corners, clears the snap candidates and all drag flags. The
        /// popup text is not touched, so callers follow this with ClearPopupText where needed.
        /// </summary>
        private void ClearRectangle()
        {
            ScreenGeometrys.Geometry2 = Geometry.Empty;
            line.X1 = line.Y1 = line.X2 = line.Y2 = 0;
            startPoint = new System.Windows.Point(0, 0);
            endPoint = new System.Windows.Point(0, 0);
            sSide = SquareSide.None;
            CandidateService.ClearCandidate();
            squareDrawing = false;
            squareDrawed = false;
            squareSideMoving = false;
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }
        /// <summary>
        /// Shows both corners and the size in device dots. Corners are converted first and then
        /// swapped per axis so X1 and Y1 are the smaller values, and W and H are differences of the
        /// integer dot values. For example, start X 300 and end X 100 in dots give X1 100, X2 300
        /// and W 200.
        /// </summary>
        private void WritePopupText()
        {
            int startPointXDot = PixelService.DIPToDot(startPoint.X, Axis.X);
            int startPointYDot = PixelService.DIPToDot(startPoint.Y, Axis.Y);
            int endPointXDot = PixelService.DIPToDot(endPoint.X, Axis.X);
            int endPointYDot = PixelService.DIPToDot(endPoint.Y, Axis.Y);

            if (startPointXDot > endPointXDot)
            {
                int w = endPointXDot;
                endPointXDot = startPointXDot;
                startPointXDot = w;
            }
            if (startPointYDot > endPointYDot)
            {
                int h = endPointYDot;
                endPointYDot = startPointYDot;
                startPointYDot = h;
            }

            PopupContent.Text = "X1:" + NumToString4(startPointXDot) + ", Y1:" + NumToString4(startPointYDot) + Environment.NewLine
                              + "X2:" + NumToString4(endPointXDot) + ", Y2:" + NumToString4(endPointYDot) + Environment.NewLine
                              + "W :" + NumToString4(endPointXDot - startPointXDot) + ", H :" + NumToString4(endPointYDot - startPointYDot);
        }

        /// <summary>
        /// Right-aligns values of up to four characters in a four-wide field so the popup columns
        /// line up; 42 becomes two spaces followed by 42, while 12345 is returned unpadded.
        /// </summary>
        private string NumToString4(int num)
        {
            string s = num.ToString();
            if (s.Length <= 4)
            {
                return s.PadLeft(4);
            }
            else
            {
                return s;
            }
        }

        /// <summary>
        /// Same layout as WritePopupText with four blanks in place of each number.
        /// </summary>
        private void ClearPopupText()
        {
            PopupContent.Text = "X1:    , Y1:    " + Environment.NewLine
                              + "X2:    , Y2:    " + Environment.NewLine
                              + "W :    , H :    ";
        }

        /// <summary>
        /// 矩形選択を開始する
        /// </summary>
        private void ScreenWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Positions are taken relative to ScreenPath, the same frame that every other handler
            // and DrawRectangle use.
            Point p = e.GetPosition(this.ScreenPath);

            // Ctrl+click selects a whole window instead of starting a drag. It is ignored while a
            // rectangle already exists, so the selection must be cleared first.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.None)
            {
                if (squareDrawed) return;

                ClearRectangle();
                ClearPopupText();

                this.Cursor = System.Windows.Input.Cursors.Wait;

                // Window rectangles are in device dots, so the click point is converted before the
                // hit test.
                var dotPoint = new System.Drawing.Point(PixelService.DIPToDot(p.X, Axis.X), PixelService.DIPToDot(p.Y, Axis.Y));

                var winRect = new System.Drawing.Rectangle(0, 0, 0, 0);

                var isSearchSuccessful = false;
                // Takes the first window from GetWindows whose exact rectangle contains the point,
                // skipping any rectangle equal to PixelService.boundsArea, so the result follows
                // the order GetWindows returns.
                foreach (var win in Win32_ScreenCap.GetWindows())
                {
                    winRect = Win32_ScreenCap.GetExactWindowRectangle(win);

                    if (winRect.Contains(dotPoint) && winRect != PixelService.boundsArea)
                    {
                        isSearchSuccessful = true;
                        break;
                    }
                }

                // Here a window side must be strictly larger than the minimum, while
                // CaptureToBitmap also accepts a side equal to it.
                if (!isSearchSuccessful)
                {
                    MessageBox.Show(this, "ウィンドウが見つかりませんでした");
                    return;
                }
                else if (winRect.Width <= ViewService.minRectWidthPixel || winRect.Height <= ViewService.minRectHeightPixel)
                {
                    MessageBox.Show(this, "ウィンドウのサイズが小さすぎます");
                    return;
                }
                else
                {
                    // Window bounds are converted back to DIP. The window rectangle itself is
                    // passed to MakeCandidateXY along with the corners.
                    startPoint.X = PixelService.DotToDIP(winRect.X, Axis.X);
                    startPoint.Y = PixelService.DotToDIP(winRect.Y, Axis.Y);
                    endPoint.X = PixelService.DotToDIP(winRect.X + winRect.Width, Axis.X);
                    endPoint.Y = PixelService.DotToDIP(winRect.Y + winRect.Height, Axis.Y);

                    CandidateService.MakeCandidateXY(startPoint.X, startPoint.Y, endPoint.X, endPoint.Y, true, winRect);

                    DrawRectangle(false);
                    WritePopupText();

                    squareDrawing = false;
                    squareDrawed = true;

                    this.Cursor = System.Windows.Input.Cursors.Arrow;

                    return;
                }
            }

            // Without a kept rectangle, a plain press starts a new drag from this point.
            if (!squareDrawed)
            {
                startPoint = e.GetPosition(this.ScreenPath);

                squareDrawing = true;

                this.Cursor = System.Windows.Input.Cursors.Cross;
            }
            else if (this.Cursor == System.Windows.Input.Cursors.SizeNS || 
                     this.Cursor == System.Windows.Input.Cursors.SizeWE)
            {
                // A press while MouseMove shows a resize cursor picks the side under the pointer;
                // the SizeNS or SizeWE cursor serves as the record of being on an edge.
                sSide = ViewService.GetSquareSide(p, startPoint, endPoint);

                squareSideMoving = true;

                DrawLine();
            }
            else
            {
                // A press anywhere else drops the active side, so arrow keys go back to flashing
                // the edge.
                line.X1 = line.Y1 = line.X2 = line.Y2 = 0;
                sSide = SquareSide.None;
                squareSideMoving = false;
            }

        }

        /// <summary>
        /// 矩形選択を終了する
        /// </summary>
        private void ScreenWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(this.ScreenPath);

            // Only a new drag is completed here; a side drag just ends.
            if (squareDrawing)
            {
                endPoint = p;

                // Corners are sorted per axis so startPoint is top-left, which the side-resize
                // checks in MouseMove assume.
                Double x1, y1, x2, y2;
                (x1, x2) = (startPoint.X < endPoint.X) ? (startPoint.X, endPoint.X) : (endPoint.X, startPoint.X);
                (y1, y2) = (startPoint.Y < endPoint.Y) ? (startPoint.Y, endPoint.Y) : (endPoint.Y, startPoint.Y);
                startPoint = new Point(x1, y1);
                endPoint = new Point(x2, y2);

                // A drag whose width or height is not larger than the minimum is discarded without
                // a message.
                if (x2 - x1 <= ViewService.minRectWidthPixel || y2 - y1 <= ViewService.minRectHeightPixel)
                {
                    ClearRectangle();
                    ClearPopupText();
                }
                else
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;

                    // With Shift held at release, the rectangle is kept exactly as drawn and only
                    // the snap candidates are built around it.
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None)
                    {
                        CandidateService.MakeCandidateXY(startPoint.X, startPoint.Y, endPoint.X, endPoint.Y, true, new System.Drawing.Rectangle(0, 0, 0, 0));

                        DrawRectangle(false);
                        WritePopupText();

                        squareDrawing = false;
                        squareDrawed = true;

                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                    }
                    else
                    {
                        // Without Shift, MakeCandidateXY is called with false and its result
                        // decides the outcome. On true, the rectangle is replaced by the corners
                        // left in CandidateService.candidate. On false, the selection is cleared
                        // and the user is told no image was found.
                        var ret = CandidateService.MakeCandidateXY(startPoint.X, startPoint.Y, endPoint.X, endPoint.Y, false, new System.Drawing.Rectangle(0, 0, 0, 0));

                        if (ret)
                        {
                            startPoint.X = CandidateService.candidate.x;
                            startPoint.Y = CandidateService.candidate.y;
                            endPoint.X = CandidateService.candidate.xx;
                            endPoint.Y = CandidateService.candidate.yy;

                            DrawRectangle(false);
                            WritePopupText();

                            squareDrawing = false;
                            squareDrawed = true;

                            this.Cursor = System.Windows.Input.Cursors.Arrow;
                        }
                        else
                        {
                            ClearRectangle();
                            ClearPopupText();
                            MessageBox.Show(this, "イメージが見つかりませんでした");
                        }
                    }
                }
            }
            else if (squareSideMoving)
            {
                squareSideMoving = false;
            }

        }

        private void ScreenWindow_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = e.GetPosition(this.ScreenPath);

            // The pointer is clamped to 0..wpfWidth and 0..wpfHeight, so the corners stay within
            // the screenshot.
            if (p.X < 0) p.X = 0;
            else if (p.X > PixelService.wpfWidth) p.X = PixelService.wpfWidth;
            if (p.Y < 0) p.Y = 0;
            else if (p.Y > PixelService.wpfHeight) p.Y = PixelService.wpfHeight;

            // While drawing, only endPoint follows the pointer; the corners stay unsorted until
            // the button is released.
            if (squareDrawing)
            {
                endPoint = p;

                DrawRectangle(false);
                WritePopupText();
            }
            else if (squareSideMoving)
            {
                // Each branch moves only the coordinate of the chosen side and keeps the rectangle
                // at least the minimum size; a move that would break this is ignored and nothing
                // is redrawn. For example, with endPoint.X at 500 and a minimum width of 10, the
                // left side follows the pointer only up to x 490.
                if (sSide == SquareSide.Left)
                {
                    // With Shift held, the side jumps to the nearest snap position from
                    // CandidateService instead of following the pointer; a negative result is
                    // treated as no position and the move is skipped.
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None)
                    {
                        var nearPopular = CandidateService.GetNearestPopular(p.X, sSide);
                        if (nearPopular >= 0 && nearPopular + ViewService.minRectWidthPixel <= endPoint.X)
                        {
                            startPoint.X = nearPopular;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (p.X + ViewService.minRectWidthPixel <= endPoint.X)
                        {
                            startPoint.X = p.X;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                else if (sSide == SquareSide.Right)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None)
                    {
                        var nearPopular = CandidateService.GetNearestPopular(p.X, sSide);
                        if (nearPopular >= 0 && startPoint.X + ViewService.minRectWidthPixel <= nearPopular)
                        {
                            endPoint.X = nearPopular;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (startPoint.X + ViewService.minRectWidthPixel <= p.X)
                        {
                            endPoint.X = p.X;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                else if (sSide == SquareSide.Up)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None)
                    {
                        var nearPopular = CandidateService.GetNearestPopular(p.Y, sSide);
                        if (nearPopular >= 0 && nearPopular + ViewService.minRectHeightPixel <= endPoint.Y)
                        {
                            startPoint.Y = nearPopular;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (p.Y + ViewService.minRectHeightPixel <= endPoint.Y)
                        {
                            startPoint.Y = p.Y;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                else if (sSide == SquareSide.Down)
                {
                    if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None)
                    {
                        var nearPopular = CandidateService.GetNearestPopular(p.Y, sSide);
                        if (nearPopular >= 0 && startPoint.Y + ViewService.minRectHeightPixel <= nearPopular)
                        {
                            endPoint.Y = nearPopular;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (startPoint.Y + ViewService.minRectHeightPixel <= p.Y)
                        {
                            endPoint.Y = p.Y;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                else
                {
                    // No side chosen, so there is nothing to move.
                    return;
                }

                DrawRectangle(false);
                DrawLine();
                WritePopupText();
            }
            else
            {
                // With no drag in progress, the cursor shows whether the pointer is over a
                // horizontal or vertical edge; MouseLeftButtonDown reads this cursor to decide
                // whether to start a side drag.
                SquareSide sideArea = ViewService.GetSquareSide(p, startPoint, endPoint);

                if (sideArea == SquareSide.None)
                {
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
                else if (sideArea == SquareSide.Up || sideArea == SquareSide.Down)
                {
                    this.Cursor = System.Windows.Input.Cursors.SizeNS;
                }
                else if (sideArea == SquareSide.Left || sideArea == SquareSide.Right)
                {
                    this.Cursor = System.Windows.Input.Cursors.SizeWE;
                }
            }
        }

        private void ScreenWindow_KeyDown(object sender, KeyEventArgs e)
        {

            // Return captures the same way as the capture menu item; if CaptureToBitmap fails, the
            // overlay stays open.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                if (!CaptureToBitmap()) return;

                this.completedCapture = true;

                Close();
                return;
            }

            // Escape closes without setting completedCapture, so nothing is saved.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
                return;
            }

            if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right || e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
            {
                // With no side chosen, an arrow key only turns the edge lime; KeyUp turns it back
                // to yellow.
                if (sSide == SquareSide.None)
                {
                    DrawRectangle(true);
                    return;
                }

                // Shift jumps the chosen side to the next snap position, and without Shift it
                // moves by one device dot. Both helpers return all four coordinates, which replace
                // the corners together.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None)
                {
                    (startPoint.X, startPoint.Y, endPoint.X, endPoint.Y) = CandidateService.JumpToPopularPixel(startPoint, endPoint, sSide, e.Key);
                }
                else
                {
                    (startPoint.X, startPoint.Y, endPoint.X, endPoint.Y) = ViewService.MoveOneDot(startPoint, endPoint, sSide, e.Key);
                }

                DrawRectangle(false);
                DrawLine();
                WritePopupText();

            }

        }

        private void ScreenWindow_KeyUp(object sender, KeyEventArgs e)
        {
            if (this.sSide == SquareSide.None)
            {
                if (e.Key == System.Windows.Input.Key.Left || e.Key == System.Windows.Input.Key.Right || e.Key == System.Windows.Input.Key.Up || e.Key == System.Windows.Input.Key.Down)
                {
                    DrawRectangle(false);
                }
            }
        }

        private void ContextMenu_Opening(object sender, ContextMenuEventArgs e)
        {
            // Swallows exactly one opening after the flag is set, then clears it so the next right
            // click opens the menu.
            if (Setting.cancelContextMenu == true)
            {
                Setting.cancelContextMenu = false;
                e.Handled = true;
                return;
            }

            // Capture is enabled only when both sides are at least one DIP after truncation. All
            // menu states are recomputed each time the menu opens.
            if ((int)(Math.Abs(startPoint.X - endPoint.X)) == 0 || (int)(Math.Abs(startPoint.Y - endPoint.Y)) == 0)
            {
                this.MenuCaptureRect.IsEnabled = false;
            }
            else
            {
                this.MenuCaptureRect.IsEnabled = true;
            }

            // Reset is offered only when a candidate rectangle with at least one non-zero corner
            // is stored.
            if (CandidateService.candidate.x == 0 && CandidateService.candidate.y == 0 && CandidateService.candidate.xx == 0 && CandidateService.candidate.yy == 0)
            {
                this.MenuResetRect.IsEnabled = false;
            }
            else
            {
                this.MenuResetRect.IsEnabled = true;
            }

            // Clear and copy both need a drawn rectangle, tested through Geometry2 rather than the
            // corner fields.
            if (this.ScreenGeometrys.Geometry2.IsEmpty())
            {
                this.MenuClearRect.IsEnabled = false;
            }
            else
            {
                this.MenuClearRect.IsEnabled = true;
            }

            if (this.ScreenGeometrys.Geometry2.IsEmpty())
            {
                this.MenuCopyRectCoordinate.IsEnabled = false;
            }
            else
            {
                this.MenuCopyRectCoordinate.IsEnabled = true;
            }

            // Paste is offered once a coordinate with at least one non-zero value has been copied.
            if (Setting.CopiedCoordinate.prevStartPointX == 0 && Setting.CopiedCoordinate.prevStartPointY == 0 && Setting.CopiedCoordinate.prevEndPointX == 0 && Setting.CopiedCoordinate.prevEndPointY == 0)
            {
                this.MenuPasteRectCoordinate.IsEnabled = false;
            }
            else
            {
                this.MenuPasteRectCoordinate.IsEnabled = true;
            }
        }

        private void MenuCaptureRect_Click(object sender, RoutedEventArgs e)
        {
            // Same path as Return.
            if (!CaptureToBitmap()) return;

            this.completedCapture = true;

            Close();
        }

        /// <summary>
        /// Captures the whole screen from the already stored screenshot without going through
        /// CaptureToBitmap; the full-screen corners set here make Closing clear the previous
        /// rectangle.
        /// </summary>
        private void MenuCaptureAllScreen_Click(object sender, RoutedEventArgs e)
        {
            this.startPoint = new Point(0, 0);
            this.endPoint = new Point(PixelService.wpfWidth, PixelService.wpfHeight);

            ImageService.StoredScreenBitmapToConfirmedBitmap();

            this.completedCapture = true;

            Close();
        }

        private void MenuResetRect_Click(object sender, RoutedEventArgs e)
        {
            // Restores the rectangle last stored in CandidateService.candidate and drops any
            // active side.
            startPoint.X = CandidateService.candidate.x;
            startPoint.Y = CandidateService.candidate.y;
            endPoint.X = CandidateService.candidate.xx;
            endPoint.Y = CandidateService.candidate.yy;

            DrawRectangle(false);

            line.X1 = line.Y1 = line.X2 = line.Y2 = 0;
            sSide = SquareSide.None;

            WritePopupText();

            squareDrawing = false;
            squareDrawed = true;
            squareSideMoving = false;

            this.Cursor = System.Windows.Input.Cursors.Arrow;

        }

        private void MenuClearRect_Click(object sender, RoutedEventArgs e)
        {
            ClearRectangle();
            ClearPopupText();
        }

        /// <summary>
        /// Closes without capturing.
        /// </summary>
        private void MenuCaptureNone_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuDisplayCoordinate_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the popup and keeps the menu check mark in step with it.
            PopupArea.IsOpen = !PopupArea.IsOpen;
            if (PopupArea.IsOpen)
            {
                this.MenuDisplayCoordinate.IsChecked = true;
            }
            else
            {
                this.MenuDisplayCoordinate.IsChecked = false;
            }
        }

        private void MenuCopyRectCoordinate_Click(object sender, RoutedEventArgs e)
        {
            // Stores the current corners for a later paste.
            Setting.CopiedCoordinate = (startPoint.X, startPoint.Y, endPoint.X, endPoint.Y);
        }

        private void MenuPasteRectCoordinate_Click(object sender, RoutedEventArgs e)
        {
            // Pastes the copied corners as a kept rectangle and rebuilds snap candidates around
            // it, so Shift snapping works from the pasted position.
            startPoint.X = Setting.CopiedCoordinate.prevStartPointX;
            startPoint.Y = Setting.CopiedCoordinate.prevStartPointY;
            endPoint.X = Setting.CopiedCoordinate.prevEndPointX;
            endPoint.Y = Setting.CopiedCoordinate.prevEndPointY;

            DrawRectangle(false);

            line.X1 = line.Y1 = line.X2 = line.Y2 = 0;
            sSide = SquareSide.None;

            WritePopupText();

            squareDrawing = false;
            squareDrawed = true;
            squareSideMoving = false;

            this.Cursor = System.Windows.Input.Cursors.Arrow;

            CandidateService.MakeCandidateXY(startPoint.X, startPoint.Y, endPoint.X, endPoint.Y, true, new System.Drawing.Rectangle(0, 0, 0, 0));
        }
    }
}
