/*
 * Static helpers for the main window's layout and for working with the selection rectangle. After
 * an image is loaded, ReDrawMainWindowWithImage resizes the window through CalcMainWindowRect and
 * resets the transform state and menu items. GetSquareSide finds which edge of the rectangle the
 * cursor is on, and AdjustMousePositionToSide snaps the cursor onto that edge. MoveOneDot shifts
 * that edge by one screen dot per arrow key, keeping it inside the screen and above a minimum
 * size. Coordinates are in DIP, and PixelService converts them to dots where native calls need
 * them.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace EasyScreenRectCapture
{
    public class ViewService
    {
        /// <summary>
        /// 現在表示している画像をもとにメインウインドウの各機能を再描画する
        /// </summary>
        /// <param name="mainWindow"></param>
        public static void ReDrawMainWindowWithImage(MainWindow mainWindow)
        {
            // 読み込んだ画像ファイルを元に領域を設定する
            ImageService.SetImageArea(mainWindow);
            
            // 表示エリアを再計算する
            // 画像更新に伴うウインドウサイズの再調整
            (double recalcWidth, double recalcHeight) = CalcMainWindowRect(mainWindow);
            // ImageService.SetImageArea must run before CalcMainWindowRect, because the size
            // calculation reads ImageArea's Width, Height and Margin.
            mainWindow.Width = recalcWidth;
            mainWindow.Height = recalcHeight;

            // 幅×高さの表示
            mainWindow.StatusImageSize.Text = GetCaptureRectSizeText();

            // 変形用のパラメーターを初期化
            ImageService.ClearTransformParam();

            // 画像情報を変形に合わせて再計算する
            ImageService.SetAbility_UIBitmapTransform(mainWindow);

            // 追加情報の初期化
            ImageService.SavedImageInfos.Clear();

            // 画像の変形に関するUI機能の初期化
            // 1. マゼンタ以外の色を透明色にする機能（メニュー）の初期化
            mainWindow.SetAbility_UITransform();

            // 2. 切り出した画像を保存する機能（メニュー、右クリックメニュー）の初期化
            mainWindow.SetAbility_UISave();

            // 3. 切り出した画像をクリップボードに入れる機能（メニュー）の初期化
            mainWindow.MenuCopyToClipboard.IsEnabled = true;
        }

        /// <summary>
        /// 表示エリアの大きさを再計算
        /// </summary>
        /// <param name="mainWindow"></param>
        /// <returns></returns>
        public static (double, double) CalcMainWindowRect(MainWindow mainWindow)
        {
            // The window grows from its minimum size by as much as the image plus its margins
            // exceeds the scroll area's minimum. For example, with MinWidth 400,
            // ScrollArea.MinWidth 300, margin 10 and image width 500, the delta is 500+20−300 =
            // 220, so the width is 400+220+20 = 640.
            double left = mainWindow.Left;
            double top = mainWindow.Top;
            double defaultWidth = mainWindow.MinWidth;
            double defaultHeight = mainWindow.MinHeight;
            double defaultScrollAreaWidth = mainWindow.ScrollArea.MinWidth;
            double defaultScrollAreaHeight = mainWindow.ScrollArea.MinHeight;
            // Only the left margin is read, and it is applied to both sides of the image through
            // the factor 2.0.
            double margin = mainWindow.ImageArea.Margin.Left;
            double imageWidth = mainWindow.ImageArea.Width;
            double imageHeight = mainWindow.ImageArea.Height;
            double rightMargin = 10.0;    // デスクトップに対して、プログラム表示領域の幅を小さくする分のマージン

            // スクロールエリアと画像幅の差
            // 画像エリアの幅（余白込み）がスクロールエリアの幅より大きい場合、その差分だけ表示エリアの幅を大きくする
            double deltaWidth;
            if (defaultScrollAreaWidth >= imageWidth + (2.0 * margin))
                deltaWidth = 0.0;
            else
                deltaWidth = imageWidth + (2.0 * margin) - defaultScrollAreaWidth;

            // スクロールエリアと画像高さの差
            // 画像エリアの高さ（余白込み）がスクロールエリアの高さより大きい場合、その差分だけ表示エリアの高さを大きくする
            double deltaHeight;
            if (defaultScrollAreaHeight >= imageHeight + (2.0 * margin))
                deltaHeight = 0.0;
            else
                deltaHeight = imageHeight + (2.0 * margin) - defaultScrollAreaHeight;

            // ウインドウ下駄分も含める
            double recalcWidth = defaultWidth + deltaWidth + 20.0;
            // Each axis gets a further 20 DIP on top of the minimum size plus the delta.
            double recalcHeight = defaultHeight + deltaHeight + 20.0;

            // 作業領域からはみ出す場合は縮める
            if (left + recalcWidth + rightMargin > SystemParameters.WorkArea.Width)
                recalcWidth = SystemParameters.WorkArea.Width - left - rightMargin;
            // The window's position is compared with the work area's size. For example, with left
            // 1500, width 640 and a work-area width of 1920, 1500+640+10 exceeds 1920, so the
            // width becomes 1920−1500−10 = 410.
            if (top + recalcHeight + rightMargin > SystemParameters.WorkArea.Height)
                recalcHeight = SystemParameters.WorkArea.Height - top - rightMargin;

            // 最小サイズを下回らないようにする
            if (recalcWidth < defaultWidth)
                recalcWidth = defaultWidth;
            // The minimum-size check runs last, so if the work-area clamp leaves less than
            // MinWidth or MinHeight, the minimum wins even when the window then extends past the
            // work area.
            if (recalcHeight < defaultHeight)
                recalcHeight = defaultHeight;

            return (recalcWidth, recalcHeight);
        }

        /// <summary>
        /// マウスカーソルの位置に応じて、キャプチャ領域の辺と操作の種別を調べる
        /// </summary>
        /// <param name="current"></param>
        /// <returns>None = 辺の上にない、または複数の辺に該当する、None以外 = 該当する辺</returns>
        public static SquareSide GetSquareSide(Point current, Point start, Point end)
        {
            // Each side counts as hit when the cursor is within toleranceSpan of that side's line
            // and between its two ends, with start taken as the top-left and end as the
            // bottom-right. A second match returns None, so corners hit nothing. With start
            // (100,100) and end (200,200), the point (103,150) gives Left, while (103,102) matches
            // Left and then Up and gives None.
            SquareSide result = SquareSide.None;

            // 左
            if (Math.Abs(start.X - current.X) <= toleranceSpan && start.Y <= current.Y && current.Y <= end.Y)
                result = SquareSide.Left;
            // 右
            if (Math.Abs(current.X - end.X) <= toleranceSpan && start.Y <= current.Y && current.Y <= end.Y)
            {
                if (result != SquareSide.None)
                    return SquareSide.None;

                result = SquareSide.Right;
            }
            // 上
            if (Math.Abs(start.Y - current.Y) <= toleranceSpan && start.X <= current.X && current.X <= end.X)
            {
                if (result != SquareSide.None)
                    return SquareSide.None;

                result = SquareSide.Up;
            }
            // 下
            if (Math.Abs(current.Y - end.Y) <= toleranceSpan && start.X <= current.X && current.X <= end.X)
            {
                if (result != SquareSide.None)
                    return SquareSide.None;

                result = SquareSide.Down;
            }
            return result;
        }

        /// <summary>
        /// マウスの位置を指定した辺の上に合わせる
        /// </summary>
        /// <param name="current"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="sSide"></param>
        public static void AdjustMousePositionToSide(Point current, Point start, Point end, SquareSide sSide)
        {
            // SetCursorPos takes screen dots, so each DIP coordinate is converted to dots. Only the
            // coordinate across the side changes; the one along the side is kept.
            if (sSide == SquareSide.Left)
                Win32_MouseInput.SetCursorPos(
                    PixelService.DIPToDot(start.X, Axis.X),
                    PixelService.DIPToDot(current.Y, Axis.Y)
                    );

            // Only one branch can match a given sSide, and None moves the cursor nowhere.
            if (sSide == SquareSide.Right)
                Win32_MouseInput.SetCursorPos(
                    PixelService.DIPToDot(end.X, Axis.X),
                    PixelService.DIPToDot(current.Y, Axis.Y)
                    );

            if (sSide == SquareSide.Up)
                Win32_MouseInput.SetCursorPos(
                    PixelService.DIPToDot(current.X, Axis.X),
                    PixelService.DIPToDot(start.Y, Axis.Y)
                    );

            if (sSide == SquareSide.Down)
                Win32_MouseInput.SetCursorPos(
                    PixelService.DIPToDot(current.X, Axis.X),
                    PixelService.DIPToDot(end.Y, Axis.Y)
                    );
        }

        /// <summary>
        /// キー入力を、取得した座標に反映させる
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="sSide"></param>
        /// <returns></returns>
        public static (double, double, double ,double) MoveOneDot(Point start, Point end, SquareSide sSide, Key key)
        {   // DIP 1については、小数で表記しないとぴったりの時に+1/-1が判定できないじゃん

            // X軸の1ドットあたりのDIP
            double dipUnitX = PixelService.DotToDIP(1, Axis.X);
            // Each step is one screen dot expressed in DIP, so every key press moves an edge by
            // exactly one physical pixel rather than one DIP.
            double dipUnitY = PixelService.DotToDIP(1, Axis.Y);

            // 入力したキーと状態に応じた座標を計算
            // どんな時でも、範囲チェックは必要
            if(key == Key.Left)
            {
                // Left and Right keys only act on the Left and Right sides, and Up and Down keys
                // only on the Up and Down sides; any other pairing returns the points unchanged.
                // Outward moves are clamped to 0 or to the screen's DIP size. Inward moves are
                // undone if the rectangle would become smaller than the minimum.
                if(sSide == SquareSide.Left)
                {
                    start.X -= dipUnitX;
                    if (start.X < 0)
                        start.X = 0;
                }
                else if(sSide == SquareSide.Right)
                {
                    var prev = end.X;
                    end.X -= dipUnitX;
                    // For example, if one dot were 1 DIP and the minimum width 16, then with
                    // start.X 100 and end.X 116.5 the move gives 115.5. That is a width of 15.5,
                    // below 16, so end.X goes back to 116.5.
                    if (end.X - start.X < minRectWidthPixel)
                        end.X = prev;
                }
            }
            else if (key == Key.Right)
            {
                if (sSide == SquareSide.Left)
                {
                    var prev = start.X;
                    start.X += dipUnitX;
                    if (end.X - start.X < minRectWidthPixel)
                        start.X = prev;
                }
                else if (sSide == SquareSide.Right)
                {
                    end.X += dipUnitX;
                    // The right edge may reach, but not exceed, the screen's width in DIP.
                    if (end.X > PixelService.wpfWidth)
                        end.X = PixelService.wpfWidth;
                }
            }
            else if (key == Key.Up)
            {
                if (sSide == SquareSide.Up)
                {
                    start.Y -= dipUnitY;
                    if (start.Y < 0)
                        start.Y = 0;
                }
                else if (sSide == SquareSide.Down)
                {
                    var prev = end.Y;
                    end.Y -= dipUnitY;
                    if (end.Y - start.Y < minRectHeightPixel)
                        end.Y = prev;
                }
            }
            else if (key == Key.Down)
            {
                if (sSide == SquareSide.Up)
                {
                    var prev = start.Y;
                    start.Y += dipUnitY;
                    if (end.Y - start.Y < minRectHeightPixel)
                        start.Y = prev;
                }
                else if (sSide == SquareSide.Down)
                {
                    end.Y += dipUnitY;
                    if (end.Y > PixelService.wpfHeight)
                        end.Y = PixelService.wpfHeight;
                }
            }
            // Point is a struct, so the changes above act on copies; the caller only sees the new
            // coordinates through this tuple.
            return (start.X, start.Y, end.X, end.Y);
        }

        /// <summary>
        /// ウインドウを表示位置がスクリーン外にならないように表示位置を調整した座標を求める
        /// </summary>
        /// <param name="desiredLeft"></param>
        /// <param name="desiredTop"></param>
        /// <param name="actualWidth"></param>
        /// <param name="actualHeight"></param>
        /// <param name="ownerTop"></param>
        /// <returns></returns>
        public static (double, double) CalcWindowPosition(double desiredLeft, double desiredTop, double actualWidth, double actualHeight, double ownerTop)
        {
            // Horizontal overflow is clamped to the work area's edges. When the bottom runs past
            // the work area, the window is placed above the owner with a 5 DIP gap instead. For
            // example, with a work area 1040 tall, desired top 960 and height 200, 1160 exceeds
            // 1040, so y becomes ownerTop − 205.
            Rect size = SystemParameters.WorkArea;
            double x = desiredLeft;
            double y = desiredTop;

            // 表示位置をスクリーン内にもどす
            if (x < size.Left)
                x = size.Left;
            else if (x + actualWidth > size.Left + size.Width) // 画面左上からの表示領域を考慮する
                x = size.Left + size.Width - actualWidth;

            if (y + actualHeight > size.Top + size.Height) // 画面左上からの表示領域を考慮する
                y = ownerTop - actualHeight - 5.0;

            return (x, y);
        }

        public static double toleranceSpan = 5.0;       // 辺として判定するマウスの位置ずれ（＋−でこの倍）
        /// <summary>
        /// These fields are evaluated once, when ViewService is initialized, so the 16-dot minimums
        /// reflect PixelService's scale at that moment.
        /// </summary>
        public static double minRectWidthPixel = PixelService.DotToDIP(16, Axis.X);     // 最小の矩形の幅
        public static double minRectHeightPixel = PixelService.DotToDIP(16, Axis.Y);    // 最小の矩形の高さ
        public static Point prevStartPoint = new Point(0.0, 0.0);     // 辺に対してキーボードで移動したときの移動値
        public static Point prevEndPoint = new Point(0.0, 0.0);       // 辺に対してキーボードで移動したときの移動値
        public static SquareSide prevSquareSide = SquareSide.None;  // 直前の辺

        /// <summary>
        /// 現在の状態から、幅と高さの文字列を求める
        /// </summary>
        public static string GetCaptureRectSizeText()
        {
            // The text is empty until a confirmed bitmap exists; after that it shows that bitmap's
            // width and height.
            if (ImageService.confirmedBitmapEdit2 == null)
                return "";
            return $"(幅×高さ) {ImageService.confirmedBitmapEdit2.Width}×{ImageService.confirmedBitmapEdit2.Height}";
        }

        /// <summary>
        /// ビジュアルツリーをたどって指定した型の要素を返す
        /// </summary>
        public static Visual GetChildVisual<T>(Visual visual)
        {
            // 自分が T型だったら自分を返す
            if (visual is T)
                return visual;

            // 子要素を探索して、何か見つかったらそのまま返す
            int count = VisualTreeHelper.GetChildrenCount(visual);
            // The visual itself is checked first, so a T passed in is returned at once; a leaf
            // that is not T yields null.
            if (count == 0)
                return null;

            // The search is depth-first: each child is tested before its own subtree, and the
            // first T in child order is returned. The result is typed as Visual, so callers must
            // cast it.
            for (int i = 0; i < count; i++)
            {
                Visual child = (Visual)VisualTreeHelper.GetChild(visual, i);
                if (child is T)
                    return child;

                Visual grandChild = GetChildVisual<T>(child);  // 再帰呼出し
                if (grandChild is T)
                    return grandChild;
            }
            // 見つからなかったら null を返す
            return null;
        }
    }
}
