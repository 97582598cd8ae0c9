/*
 * Holds the captured screen image and its edited copies in static fields, and performs the edit,
 * save, clipboard and display steps on them. A full-screen bitmap is taken first, then a rectangle
 * of it becomes confirmedBitmap, the unedited base. confirmedBitmapEdit1 carries rotation,
 * flipping and resizing, and confirmedBitmapEdit2 is Edit1 with brightness, contrast, saturation
 * and sharpness applied on top. The rotation angle, the flip flags and the adjustment values are
 * kept in static fields so the edit copies can be rebuilt from the base at any time. Saving,
 * copying and display all use confirmedBitmapEdit2, while null checks on confirmedBitmap decide
 * whether a capture exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using WP = System.Windows;
using DI = System.Drawing.Imaging;
using DD = System.Drawing.Drawing2D;

namespace EasyScreenRectCapture
{
    /// <summary>
    /// 画像関連のサービスクラス。
    /// </summary>
    public class ImageService
    {
        /// <summary>
        /// スクリーンビットマップ。
        /// </summary>
        public static Bitmap screenBitmap = null;

        /// <summary>
        /// 確定したキャプチャー画像1。
        /// </summary>
        public static Bitmap confirmedBitmap = null;

        /// <summary>
        /// 確定したキャプチャー画像。（編集1実施後）
        /// </summary>
        public static Bitmap confirmedBitmapEdit1 = null;

        /// <summary>
        /// 確定したキャプチャー画像。（編集2実施後）
        /// </summary>
        public static Bitmap confirmedBitmapEdit2 = null;

        /// <summary>
        /// 現在の回転角度。
        /// </summary>
        public static int currentRotateDigree = 0;

        /// <summary>
        /// 現在の上下反転フラグ。
        /// </summary>
        public static bool currentFlipUD = false;

        /// <summary>
        /// 現在の左右反転フラグ。
        /// </summary>
        public static bool currentFlipLR = false;

        /// <summary>
        /// 編集値：明るさ。
        /// </summary>
        public static int brightness = 0;

        /// <summary>
        /// 編集値：コントラスト。
        /// </summary>
        public static int contrast = 0;

        /// <summary>
        /// 編集値：彩度。
        /// </summary>
        public static int saturation = 0;

        /// <summary>
        /// 編集値：鮮鋭度。
        /// </summary>
        public static int sharpness = 0;

        /// <summary>
        /// 保存済み画像（焼付済み画像）の幅、高さ、回転角度、上下反転フラグ、左右反転フラグ、明るさ、コントラスト、（彩度、シャープ）のリスト。
        /// </summary>
        public static List<(int, int, int, bool, bool, int, int, (int, int))> SavedImageInfos = new List<(int, int, int, bool, bool, int, int, (int, int))>();

        /// <summary>
        /// キャプチャー画像を保存します。
        /// </summary>
        /// <param name="owner">オーナー。</param>
        /// <param name="foldername">保存フォルダー。</param>
        /// <param name="filename">保存ファイル名。</param>
        /// <param name="saveFormat">保存形式。</param>
        /// <returns>true:成功、false:失敗またはキャンセル。</returns>
        public static bool SaveImage(MainWindow owner, string foldername, string filename, SaveFormat saveFormat)
        {
            // Checks run in order: capture, then folder, then file name. The first failure shows a
            // message and returns false before anything touches the disk.
            if (confirmedBitmap == null)
            {
                CustomMsgBox.Show(owner, "キャプチャ画像が存在しません。", "EasyScreenRectCapture",
                     MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            // Null or empty folder names get their own message here; a folder name of only
            // whitespace falls through to the Directory.Exists check below instead.
            if (string.IsNullOrEmpty(foldername))
            {
                CustomMsgBox.Show(owner, "保存フォルダー名が指定されていません。", "EasyScreenRectCapture",
                     MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            if (!Directory.Exists(foldername))
            {
                CustomMsgBox.Show(owner, $"フォルダー \"{foldername}\" へのアクセスに失敗しました。", "EasyScreenRectCapture",
                                MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            // Unlike the folder check, a file name made only of whitespace is rejected here.
            if (string.IsNullOrWhiteSpace(filename))
            {
                CustomMsgBox.Show(owner, "保存ファイル名が入力されていません。", "EasyScreenRectCapture",
                                MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }

            // The file name is used as given, so its extension is not checked against saveFormat.
            var filePath = Path.Combine(foldername, filename);

            // Both branches ask for confirmation and differ only in wording and icon. Cancel in
            // either returns false, the same value a failure returns.
            if (File.Exists(filePath))
            {
                if (CustomMsgBox.Show(owner, $"{filePath}は既に存在します。\n\n上書き保存しますか？", "EasyScreenRectCapture",
                                    MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.Cancel)
                {
                    return false;
                }
            }
            else
            {
                if (CustomMsgBox.Show(owner, $"{filePath} に保存します。\n\nよろしいですか？", "EasyScreenRectCapture",
                                    MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.Cancel)
                {
                    return false;
                }
            }

            return SaveImageSub(owner, filePath, saveFormat);
        }

        /// <summary>
        /// キャプチャー画像を保存します。
        /// </summary>
        /// <param name="saveFormat">保存形式。</param>
        /// <param name="owner">オーナー。</param>
        /// <param name="filePath">保存ファイルパス。</param>
        /// <returns>成否。</returns>
        private static bool SaveImageSub(MainWindow owner, string filePath, SaveFormat saveFormat)
        {
            // ici and ep stay null for formats saved with the default encoder; they are filled
            // only for JPEG and for uncompressed TIFF.
            ImageCodecInfo ici = null;
            EncoderParameters ep = null;

            bool isSaved = false;

            if (saveFormat == SaveFormat.Jpeg)
            {
                // The quality comes from configuration as a long encoder parameter; for example,
                // 90 yields a quality-90 JPEG.
                ici = GetEncoderInfo(ImageFormat.Jpeg);
                ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(DI.Encoder.Quality, (long)ConfigService.cStrage.JpegQuality);
            }
            else if (saveFormat == SaveFormat.Tiff)
            {
                // With this flag off, TIFF gets no parameters and is saved below through the plain
                // Save call with the encoder's default compression.
                if (ConfigService.cStrage.TiffNoCompress)
                {
                    ici = GetEncoderInfo(ImageFormat.Tiff);
                    ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(DI.Encoder.Compression, (long)EncoderValue.CompressionNone);
                }
            }

            // FileMode.Create truncates an existing file, which the caller has already confirmed
            // with the user.
            // Opening the file is inside the try, so a read-only or locked file is reported too.
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Create))
                {
                    // These branches mirror the encoder setup above, so ici and ep are passed only
                    // where they were built.
                    if (saveFormat == SaveFormat.Jpeg)
                    {
                        // confirmedBitmapEdit2 is written, not confirmedBitmap, so the file holds
                        // the image with every rotation, resize and adjustment applied.
                        confirmedBitmapEdit2.Save(fs, ici, ep);
                    }
                    else if (saveFormat == SaveFormat.Tiff)
                    {
                        if (ConfigService.cStrage.TiffNoCompress)
                        {
                            confirmedBitmapEdit2.Save(fs, ici, ep);
                        }
                        else
                        {
                            // ConfigService.SaveFormat_ImageFormat turns the enum value into the
                            // System.Drawing ImageFormat used for encoding.
                            confirmedBitmapEdit2.Save(fs, ConfigService.SaveFormat_ImageFormat[saveFormat]);
                        }
                    }
                    else
                    {
                        confirmedBitmapEdit2.Save(fs, ConfigService.SaveFormat_ImageFormat[saveFormat]);
                    }

                    // Set only after Save returned without throwing; if closing the stream then
                    // throws, the catch resets it to false.
                    isSaved = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from opening the file or from encoding, is shown with its
                // message and becomes a false return.
                CustomMsgBox.Show(owner, $"画像の保存に失敗しました。\n\n{ex.Message}", "EasyScreenRectCapture",
                                MessageBoxButton.OK, MessageBoxImage.Asterisk);

                isSaved = false;
            }

            // The encoder parameters are disposed on both the success and failure paths;
            // ImageCodecInfo holds nothing to dispose.
            if (ep != null)
            {
                ep.Dispose();
            }

            return isSaved;
        }

        /// <summary>
        /// 指定フォーマットのエンコーダー情報を取得します。
        /// </summary>
        /// <param name="f">フォーマット。</param>
        /// <returns>エンコーダー情報。</returns>
        private static ImageCodecInfo GetEncoderInfo(ImageFormat f)
        {
            // Linear search over the installed encoders, matching on the format GUID. Returns null
            // when no encoder matches.
            foreach (var ici in ImageCodecInfo.GetImageEncoders())
            {
                if (ici.FormatID == f.Guid)
                {
                    return ici;
                }
            }

            return null;
        }

        /// <summary>
        /// キャプチャー画像をクリップボードにコピーします。
        /// </summary>
        public static void CopyImageToClipboard()
        {
            // Existence is tested on confirmedBitmap, as in ExistCapturedBitmap, but the image
            // copied is confirmedBitmapEdit2 with all edits.
            if (confirmedBitmap == null)
            {
                return;
            }

            try
            {
                // copy: true asks the clipboard to keep the data after the application exits. Any
                // exception, such as the clipboard being held by another process, is ignored, so
                // the caller gets no signal of failure.
                System.Windows.Clipboard.SetDataObject(confirmedBitmapEdit2, copy: true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// スクリーンをキャプチャーし、ビットマップを保存します。
        /// </summary>
        public static void StoreScreenBitmap()
        {
            // Takes the whole screen, with or without the mouse cursor depending on configuration;
            // this full bitmap is what CaptureToBitmap later crops.
            screenBitmap = Win32_ScreenCap.CaptureScreen(ConfigService.cStrage.CaptureMouseCursorChecked);
        }

        /// <summary>
        /// 保存ビットマップを、確定ビットマップに保存します。
        /// </summary>
        public static void StoredScreenBitmapToConfirmedBitmap()
        {
            // Three separate clones, so later in-place RotateFlip calls on the edit copies leave
            // the base and the stored screen untouched.
            confirmedBitmap = (Bitmap)screenBitmap.Clone();
            confirmedBitmapEdit1 = (Bitmap)screenBitmap.Clone();
            confirmedBitmapEdit2 = (Bitmap)screenBitmap.Clone();
        }

        /// <summary>
        /// キャプチャーが存在するか。
        /// </summary>
        /// <returns>キャプチャーが存在する場合はtrue、存在しない場合はfalse。</returns>
        public static bool ExistCapturedBitmap()
        {
            return confirmedBitmap != null;
        }

        /// <summary>
        /// キャプチャーをクリアします。
        /// </summary>
        public static void ClearCapturedBitmap()
        {
            // Only these references are cleared. screenBitmap and the rotation and adjustment
            // fields keep their values; a fresh edit state needs ClearTransformParam as well.
            confirmedBitmap = null;
            confirmedBitmapEdit1 = null;
            confirmedBitmapEdit2 = null;
        }

        /// <summary>
        /// 指定座標のキャプチャー画像を取得します。
        /// </summary>
        /// <param name="x_D">X座標（DIP）。</param>
        /// <param name="y_D">Y座標（DIP）。</param>
        /// <param name="width_D">幅（DIP）。</param>
        /// <param name="height_D">高さ（DIP）。</param>
        /// <returns>処理結果</returns>
        public static string CaptureToBitmap(double x_D, double y_D, double width_D, double height_D)
        {
            // Converts the WPF rectangle from DIPs into device pixels so it can index
            // screenBitmap. X values use the horizontal axis and Y values the vertical one, in
            // case the two scales differ.
            var cp_x = PixelService.DIPToDot(x_D, Axis.X);
            var cp_y = PixelService.DIPToDot(y_D, Axis.Y);
            var cp_width = PixelService.DIPToDot(width_D, Axis.X);
            var cp_height = PixelService.DIPToDot(height_D, Axis.Y);

            try
            {
                // 現在のイメージをクローンして、トリミングする
                confirmedBitmap = new Bitmap(cp_width, cp_height, PixelFormat.Format32bppArgb);
                // Drawing the chosen source rectangle at (0,0) of a bitmap its own size crops
                // screenBitmap. For example, source (100,50) with size 300x200 copies screen
                // pixels x 100–399 and y 50–249.
                using (var g = Graphics.FromImage(confirmedBitmap))
                {
                    g.DrawImage(screenBitmap, new Rectangle(0, 0, cp_width, cp_height), cp_x, cp_y, cp_width, cp_height, GraphicsUnit.Pixel);
                }

                // アルファ値セット
                AdjustImageAlpha(confirmedBitmap);

                // Both edit copies restart from the new crop, dropping earlier edits. The rotation
                // and adjustment fields are not reset here.
                confirmedBitmapEdit1 = (Bitmap)confirmedBitmap.Clone();
                confirmedBitmapEdit2 = (Bitmap)confirmedBitmap.Clone();
            }
            catch (Exception ex)
            {
                // Failures are reported as text, not thrown: the caller reads an empty string as
                // success and any other text as the error message.
                return ex.Message;  // 異常
            }

            return "";  // 正常
        }

        /// <summary>
        /// アルファ値を調整します。
        /// </summary>
        /// <param name="bitmap">対象ビットマップ。</param>
        /// <exception cref="ArgumentException">1ピクセルあたり32ビットの形式のイメージのみ有効です。</exception>
        /// <exception cref="ArgumentException">ボトムアップ形式のイメージには対応していません。</exception>
        public static unsafe void AdjustImageAlpha(Bitmap bitmap)
        {
            // GetPixelFormatSize gives bits per pixel, so 32 becomes 4. Other sizes are rejected
            // because the loop steps four bytes per pixel.
            int bytesPerPixel = System.Drawing.Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            if (bytesPerPixel != 4)
            {
                throw new ArgumentException("1ピクセルあたり32ビットの形式のイメージのみ有効です。", nameof(bitmap));
            }

            // イメージ全体をロック
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
            // A negative stride means rows are stored bottom-up. The bits are unlocked before
            // throwing so the bitmap is not left locked.
            if (data.Stride < 0)
            {
                bitmap.UnlockBits(data);
                throw new ArgumentException("ボトムアップ形式のイメージには対応していません。", nameof(bitmap));
            }

            // Scan0 is the first byte of the top row; rows are stepped by Stride rather than by
            // Width*4.
            byte* ptr = (byte*)data.Scan0;
            int lineIndex;
            int targetIndex;

            for (int y = 0; y < data.Height; ++y)
            {
                lineIndex = y * data.Stride;
                for (int x = 0; x < data.Width; ++x)
                {
                    targetIndex = lineIndex + x * bytesPerPixel;

                    // In 32bpp ARGB memory order each pixel is B, G, R, A, so offset 3 is alpha.
                    // Writing 255 makes every pixel opaque; for example, the pixel at x=2 on row 1
                    // has its alpha at Stride + 11.
                    ptr[targetIndex + 3] = 255;
                }
            }
            // Unlocking writes the changed bytes back into the bitmap.
            bitmap.UnlockBits(data);
        }

        /// <summary>
        /// ビットマップを回転反転を実施して、メインウィンドウのイメージエリアを再描画
        /// </summary>
        /// <param name="transform">変形タイプ。</param>
        /// <param name="mainWindow">メインウィンドウ。</param>
        public static void RotateFlipBitmap(BitmapTransform transform, MainWindow mainWindow)
        {
            // A full garbage collection runs before the null check, so it happens even when there
            // is no capture.
            System.GC.Collect();

            if (confirmedBitmap == null)
            {
                return;
            }

            // The state fields are updated first. A 90-degree turn in either direction swaps what
            // a vertical flip and a horizontal flip mean, so the two flags trade values.
            if (transform == BitmapTransform.Rotate90Right)
            {
                // Wraps at 360; for example, 270 + 90 becomes 0.
                currentRotateDigree = (currentRotateDigree + 90) % 360;

                var tmp = currentFlipLR;
                currentFlipLR = currentFlipUD;
                currentFlipUD = tmp;
            }
            else if (transform == BitmapTransform.Rotate90Left)
            {
                // Adding 270 modulo 360 turns left by 90 without going negative; for example, 0
                // becomes 270 and 90 becomes 0.
                currentRotateDigree = (currentRotateDigree + 270) % 360;

                var tmp = currentFlipLR;
                currentFlipLR = currentFlipUD;
                currentFlipUD = tmp;
            }
            else if (transform == BitmapTransform.FlipUD)
            {
                currentFlipUD = !currentFlipUD;
            }
            else if (transform == BitmapTransform.FlipLR)
            {
                currentFlipLR = !currentFlipLR;
            }

            // 両反転は、角度を変更して反転解除に置き換える。
            if (currentFlipUD && currentFlipLR)
            {
                // Flipping both ways equals a 180-degree turn. For example, angle 90 with both
                // flags set becomes angle 270 with no flags, so after this step at most one flag
                // is true.
                currentRotateDigree = (currentRotateDigree + 180) % 360;
                currentFlipUD = false;
                currentFlipLR = false;
            }

            // The pixels receive only the single step just requested, applied in place to both
            // edit copies, so adjustments already in Edit2 stay. The accumulated state above is
            // what ResizeBitmap uses to rebuild from the base.
            if (transform == BitmapTransform.Rotate90Right)
            {
                confirmedBitmapEdit1.RotateFlip(RotateFlipType.Rotate90FlipNone);
                confirmedBitmapEdit2.RotateFlip(RotateFlipType.Rotate90FlipNone);
            }
            else if (transform == BitmapTransform.Rotate90Left)
            {
                confirmedBitmapEdit1.RotateFlip(RotateFlipType.Rotate270FlipNone);
                confirmedBitmapEdit2.RotateFlip(RotateFlipType.Rotate270FlipNone);
            }
            else if (transform == BitmapTransform.FlipLR)
            {
                confirmedBitmapEdit1.RotateFlip(RotateFlipType.RotateNoneFlipX);
                confirmedBitmapEdit2.RotateFlip(RotateFlipType.RotateNoneFlipX);
            }
            else if (transform == BitmapTransform.FlipUD)
            {
                // A 180-degree turn followed by a horizontal mirror is a vertical flip;
                // GetRotateFlipType uses the same pairing for flipUD at angle 0.
                confirmedBitmapEdit1.RotateFlip(RotateFlipType.Rotate180FlipX);
                confirmedBitmapEdit2.RotateFlip(RotateFlipType.Rotate180FlipX);
            }

            // Refreshes the image, the window size and the status bar. Width and height swap after
            // a 90-degree turn.
            ReDrawMainWindowSp(mainWindow);
        }

        /// <summary>
        /// ビットマップをリサイズして、メインウィンドウのイメージエリアを再描画。
        /// </summary>
        /// <param name="widthResize">リサイズ後の幅。</param>
        /// <param name="heightResize">リサイズ後の高さ。</param>
        /// <param name="mainWindow">メインウィンドウ。</param>
        /// <returns>true:成功、false:失敗。</returns>
        public static bool ResizeBitmap(int widthResize, int heightResize, MainWindow mainWindow)
        {
            // イメージが変化しない場合は更新不要
            if (widthResize == confirmedBitmapEdit2.Width && heightResize == confirmedBitmapEdit2.Height)
            {
                // The requested size is compared with the image currently shown. An equal size
                // returns success without rebuilding anything.
                return true;
            }

            // 確定イメージ2はリサイズのみなので、回転・反転はイメージ処理せず、イメージをクローンしてから回転・反転する。
            confirmedBitmapEdit1 = (Bitmap)confirmedBitmap.Clone();
            // Edit1 is rebuilt from the unedited base each time, so a resize starts from the
            // original pixels rather than from an earlier resized copy. The stored angle and flips
            // are folded into one RotateFlipType and applied once.
            var rotateFlipType = GetRotateFlipType(currentRotateDigree, currentFlipUD, currentFlipLR);
            if (rotateFlipType != RotateFlipType.RotateNoneFlipNone)
            {
                confirmedBitmapEdit1.RotateFlip(rotateFlipType);
            }

            // 確定イメージ1の幅が変わっていたらイメージ処理する
            if (confirmedBitmapEdit1.Width != widthResize)
            {
                // Only the width is compared here. For example, a 400x300 base turned 90 degrees
                // is 300x400, and a target of 300x400 skips resampling.
                confirmedBitmapEdit1 = ResizeBitmapSub(confirmedBitmapEdit1, widthResize, heightResize);

                // ResizeBitmapSub has already shown its message. False is returned and
                // confirmedBitmapEdit1 is null at this point.
                if (confirmedBitmapEdit1 == null)
                {
                    return false;
                }
            }

            // 確定イメージを「明るさ等」を実施したイメージで初期化
            confirmedBitmapEdit2 = (Bitmap)confirmedBitmapEdit1.Clone();

            // 画像調整（明るさ等）の設定値に変更がある場合は、変更して焼きつけ
            if (brightness != 0 || contrast != 0 || saturation != 0 || sharpness != 0)
            {
                // The stored adjustment values are applied again to the resized copy, so the
                // rebuild from the base does not drop them.
                confirmedBitmapEdit2 = MakeUpBitmapSub(confirmedBitmapEdit2, brightness, contrast, saturation, sharpness);

                if (confirmedBitmapEdit2 == null)
                {
                    return false;
                }
            }

            ReDrawMainWindowSp(mainWindow);
            return true;
        }

        /// <summary>
        /// 変形用のBitmapに対する回転・反転を実施するためのRotateFlipTypeを取得します。
        /// </summary>
        /// <param name="rotateDigree">回転角度。</param>
        /// <param name="flipUD">上下反転フラグ。</param>
        /// <param name="flipLR">左右反転フラグ。</param>
        /// <returns>回転・反転の種類。</returns>
        private static RotateFlipType GetRotateFlipType(int rotateDigree, bool flipUD, bool flipLR)
        {
            // Maps the stored angle and the one flag that normalization allows into a single GDI+
            // RotateFlipType. Each angle returns the plain rotation when no flag is set, or a
            // rotation paired with FlipX otherwise, since a vertical flip is a horizontal flip
            // plus 180 degrees. For example, angle 180 with flipUD gives RotateNoneFlipX. An angle
            // outside 0, 90, 180 and 270 gives no transform.
            if (rotateDigree == 0)
            {
                if (!flipUD && !flipLR)
                {
                    return RotateFlipType.RotateNoneFlipNone;
                }
                else if (flipUD)
                {
                    // Matches what RotateFlipBitmap applies for a single FlipUD step.
                    return RotateFlipType.Rotate180FlipX;
                }
                else if (flipLR)
                {
                    return RotateFlipType.RotateNoneFlipX;
                }
                else
                {
                    return RotateFlipType.RotateNoneFlipNone;
                }
            }
            else if (rotateDigree == 90)
            {
                if (!flipUD && !flipLR)
                {
                    return RotateFlipType.Rotate90FlipNone;
                }
                else if (flipUD)
                {
                    return RotateFlipType.Rotate270FlipX;
                }
                else if (flipLR)
                {
                    return RotateFlipType.Rotate90FlipX;
                }
                else
                {
                    return RotateFlipType.RotateNoneFlipNone;
                }
            }
            else if (rotateDigree == 180)
            {
                if (!flipUD && !flipLR)
                {
                    return RotateFlipType.Rotate180FlipNone;
                }
                else if (flipUD)
                {
                    return RotateFlipType.RotateNoneFlipX;
                }
                else if (flipLR)
                {
                    return RotateFlipType.Rotate180FlipX;
                }
                else
                {
                    return RotateFlipType.RotateNoneFlipNone;
                }
            }
            else if (rotateDigree == 270)
            {
                if (!flipUD && !flipLR)
                {
                    return RotateFlipType.Rotate270FlipNone;
                }
                else if (flipUD)
                {
                    return RotateFlipType.Rotate90FlipX;
                }
                else if (flipLR)
                {
                    return RotateFlipType.Rotate270FlipX;
                }
                else
                {
                    return RotateFlipType.RotateNoneFlipNone;
                }
            }
            else
            {
                return RotateFlipType.RotateNoneFlipNone;
            }
        }

        /// <summary>
        /// ビットマップをリサイズします。
        /// </summary>
        /// <param name="sourceBitmap">対象ビットマップ。</param>
        /// <param name="widthResize">リサイズ後の幅。</param>
        /// <param name="heightResize">リサイズ後の高さ。</param>
        /// <returns>リサイズしたビットマップ。失敗時はnull。</returns>
        private static Bitmap ResizeBitmapSub(Bitmap sourceBitmap, int widthResize, int heightResize)
        {
            // Collects garbage before the target bitmap is allocated.
            System.GC.Collect();

            Graphics g = null;

            try
            {
                // The result is 32bpp ARGB, which AdjustSharpness requires when adjustments later
                // run on it.
                Bitmap resizeBitmap = new Bitmap(widthResize, heightResize, PixelFormat.Format32bppArgb);

                Rectangle rcSrc = new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height);
                Rectangle rcDst = new Rectangle(0, 0, widthResize, heightResize);

                g = Graphics.FromImage(resizeBitmap);

                // The target is cleared to transparent, then the full source is drawn into the
                // full target with bicubic interpolation and half-pixel offset. For example,
                // 800x600 to 400x300 halves both axes, while unequal ratios stretch the image.
                g.Clear(System.Drawing.Color.Transparent);
                g.InterpolationMode = DD.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = DD.PixelOffsetMode.Half;
                g.DrawImage(sourceBitmap, rcDst, rcSrc, GraphicsUnit.Pixel);

                return resizeBitmap;
            }
            catch (Exception)
            {
                // Any failure, such as a size GDI+ cannot allocate, shows a message and returns
                // null; finally still disposes the Graphics.
                MessageBox.Show("拡大・縮小に失敗しました。イメージは初期化されます。", "EasyScreenRectCapture");
                return null;
            }
            finally
            {
                if (g != null)
                {
                    g.Dispose();
                }
            }
        }

        /// <summary>
        /// ビットマップに「明るさ等」を実施します。
        /// </summary>
        /// <param name="brightness">明るさ。</param>
        /// <param name="contrast">コントラスト。</param>
        /// <param name="saturation">彩度。</param>
        /// <param name="sharpness">シャープネス。</param>
        /// <returns>処理結果。</returns>
        public static TransformResult MakeUpBitmap(int brightness, int contrast, int saturation, int sharpness)
        {
            // 変化なしと判定
            if (brightness == ImageService.brightness && contrast == ImageService.contrast && saturation == ImageService.saturation && sharpness == ImageService.sharpness)
            {
                // Identical values mean confirmedBitmapEdit2 already matches, so nothing is
                // rebuilt.
                return TransformResult.NoChange;
            }

            // The new values are stored before processing, so ResizeBitmap and
            // AddCurrentImagePattern see them whether or not the processing below succeeds.
            ImageService.brightness = brightness;
            ImageService.contrast = contrast;
            ImageService.saturation = saturation;
            ImageService.sharpness = sharpness;

            // Processing starts from a clone of Edit1, which has no adjustments, so new settings
            // replace old ones instead of stacking. For example, brightness 20 and then 30 yields
            // 30, not 50.
            confirmedBitmapEdit2 = MakeUpBitmapSub((Bitmap)confirmedBitmapEdit1.Clone(), brightness, contrast, saturation, sharpness);

            if (confirmedBitmapEdit2 == null)
            {
                return TransformResult.Failure;
            }

            // Nothing is redrawn here; showing the result needs SetImageArea or
            // ReDrawMainWindowSp.
            return TransformResult.Success;
        }

        /// <summary>
        /// ビットマップの明るさ等を変更します。
        /// </summary>
        /// <param name="sourceBitmap">対象ビットマップ。</param>
        /// <param name="brightness">明るさ。</param>
        /// <param name="contrast">コントラスト。</param>
        /// <param name="saturation">彩度。</param>
        /// <param name="sharpness">シャープネス。</param>
        /// <returns>変更後のビットマップ。失敗時はnull。</returns>
        private static Bitmap MakeUpBitmapSub(Bitmap sourceBitmap, int brightness, int contrast, int saturation, int sharpness)
        {
            System.GC.Collect();

            try
            {
                // Three stages run in sequence: brightness and contrast into bitmap1, saturation
                // into bitmap2, then sharpening into bitmap3. Each stage frees the buffer before
                // it once that buffer has been read.
                Bitmap bitmap1 = new Bitmap(sourceBitmap.Width, sourceBitmap.Height, PixelFormat.Format32bppArgb);
                Bitmap bitmap2 = new Bitmap(sourceBitmap.Width, sourceBitmap.Height, PixelFormat.Format32bppArgb);
                Bitmap bitmap3;

                // 明るさ、コントラストを計算
                float fBright = 1.0f * brightness / 255;
                // Brightness is an offset in 0..1 color units; for example, 51 adds 0.2. The
                // contrast factor is squared; for example, 20 gives 1.2 squared = 1.44, and -50
                // gives 0.25.
                float fContrast = (100f + contrast) / 100f;
                fContrast *= fContrast;
                // The offset 0.5*(1-k) keeps mid-gray fixed while colors scale around it. With
                // k=1.44 the offset is -0.22, and 0.5*1.44 - 0.22 = 0.5.
                float fRadjDiff = 0.5f * (1f - fContrast);

                // Saturation uses the same squared form: 0 gives 1 (no change), -100 gives 0
                // (gray) and 100 gives 4.
                float fSat = (1f * saturation + 100f) / 100f;
                fSat *= fSat;

                // Sharpness is divided by 100; for example, 50 becomes 0.5 for the sharpening
                // kernel, and 0 leaves pixels unchanged.
                float fShp = 1.0f * sharpness / 100;

                // 明るさ、コントラストを変更
                ColorMatrix cm = new ColorMatrix(new float[][] {
                    new float[] { fContrast, 0f,  0f,  0f, 0f },
                    new float[] { 0f, fContrast,  0f,  0f, 0f },
                    new float[] { 0f,  0f, fContrast,  0f, 0f },
                    new float[] { 0f,  0f,  0f,  1.0f, 0.0f },
                    new float[] { fBright+fRadjDiff, fBright+fRadjDiff, fBright+fRadjDiff, 0.0f, 1.0f } });

                // In a GDI+ ColorMatrix the fifth row is added as a constant. Each color therefore
                // becomes c*k + brightness + offset, while alpha passes through unchanged.
                var ia = new System.Drawing.Imaging.ImageAttributes();
                ia.SetColorMatrix(cm);

                var g = Graphics.FromImage(bitmap1);
                // Drawing through ImageAttributes applies the matrix to every pixel, and GDI+
                // clamps the results to the color range.
                g.DrawImage(sourceBitmap, new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height), 0, 0, sourceBitmap.Width, sourceBitmap.Height, GraphicsUnit.Pixel, ia);
                g.Dispose();

                // 彩度を変更
                cm = new ColorMatrix();
                // Row 0 holds red's contribution to each output, row 1 green's and row 2 blue's.
                // Each weight is the luminance weight times (1-s), plus s on a channel's own
                // diagonal. With s=1 this is the identity; with s=0 every channel becomes 0.3086R
                // + 0.6094G + 0.0820B.
                cm.Matrix00 = (1f - fSat) * 0.3086f + fSat;
                cm.Matrix01 = (1f - fSat) * 0.3086f;
                cm.Matrix02 = (1f - fSat) * 0.3086f;
                cm.Matrix10 = (1f - fSat) * 0.6094f;
                cm.Matrix11 = (1f - fSat) * 0.6094f + fSat;
                cm.Matrix12 = (1f - fSat) * 0.6094f;
                cm.Matrix20 = (1f - fSat) * 0.0820f;
                cm.Matrix21 = (1f - fSat) * 0.0820f;
                cm.Matrix22 = (1f - fSat) * 0.0820f + fSat;

                //透過情報
                cm.Matrix33 = 1.0f;
                // Matrix33 keeps alpha unchanged and Matrix44 keeps the constant row.
                cm.Matrix44 = 1.0f;

                ia = new System.Drawing.Imaging.ImageAttributes();
                ia.SetColorMatrix(cm);

                var g2 = Graphics.FromImage(bitmap2);
                g2.DrawImage(bitmap1, new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height), 0, 0, sourceBitmap.Width, sourceBitmap.Height, GraphicsUnit.Pixel, ia);
                g2.Dispose();

                bitmap1.Dispose();
                bitmap1 = null;

                if (bitmap2 == null)
                {
                    MessageBox.Show("明るさ・コントラスト・彩度の変更に失敗しました。イメージは初期化されます。", "EasyScreenRectCapture");
                    return null;
                }

                // シャープネスを変更
                bitmap3 = AdjustSharpness(bitmap2, fShp);

                if (bitmap3 == null)
                {
                    MessageBox.Show("明るさ・コントラスト・彩度の変更に失敗しました。イメージは初期化されます。", "EasyScreenRectCapture");
                    return null;
                }

                // bitmap2 is freed only after AdjustSharpness returns, because sharpening reads it
                // while writing into a clone.
                bitmap2.Dispose();
                bitmap2 = null;

                // The caller owns the returned bitmap; sourceBitmap is not disposed here.
                return bitmap3;
            }
            catch (Exception)
            {
                // Any exception, including the ArgumentException AdjustSharpness throws for a
                // non-32bpp or bottom-up image, becomes a message and a null result.
                MessageBox.Show("明るさ・コントラスト・彩度の変更に失敗しました。イメージは初期化されます。", "EasyScreenRectCapture");
                return null;
            }
        }

        /// <summary>
        /// ビットマップのシャープネスを変更します。
        /// </summary>
        /// <param name="sourceBitmap">対象ビットマップ。</param>
        /// <param name="sharpValue">シャープネス。</param>
        /// <returns>シャープネス変更後のビットマップ。</returns>
        /// <exception cref="ArgumentException">1ピクセルあたり32ビットの形式のイメージのみ有効です。</exception>
        /// <exception cref="ArgumentException">ボトムアップ形式のイメージには対応していません。</exception>
        private static unsafe Bitmap AdjustSharpness(Bitmap sourceBitmap, float sharpValue)
        {
            // Same four-bytes-per-pixel and top-down checks as AdjustImageAlpha.
            int bytesPerPixel = System.Drawing.Image.GetPixelFormatSize(sourceBitmap.PixelFormat) / 8;
            if (bytesPerPixel != 4)
            {
                throw new ArgumentException("1ピクセルあたり32ビットの形式のイメージのみ有効です。", "bitmap");
            }

            // The output starts as a full copy, so border pixels and alpha, which the loop never
            // writes, keep their source values.
            Bitmap newBitmap = (Bitmap)sourceBitmap.Clone();

            // イメージ全体をロック
            BitmapData sourceData = sourceBitmap.LockBits(new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height), ImageLockMode.ReadWrite, sourceBitmap.PixelFormat);
            if (sourceData.Stride < 0)
            {
                sourceBitmap.UnlockBits(sourceData);
                throw new ArgumentException("ボトムアップ形式のイメージには対応していません。", "bitmap");
            }

            // Both bitmaps have the same size and pixel format, so one Stride and one byte offset
            // address the same pixel in each.
            BitmapData newData = newBitmap.LockBits(new Rectangle(0, 0, newBitmap.Width, newBitmap.Height), ImageLockMode.ReadWrite, sourceBitmap.PixelFormat);

            byte* srcPtr = (byte*)sourceData.Scan0;
            byte* newPtr = (byte*)newData.Scan0;
            int topIndex;           // (y - 1) 行のインデックス
            int lineIndex;          // (y) 行のインデックス
            int bottomIndex;        // (y + 1) 行のインデックス
            int leftIndex;          // (x - 1) 列のインデックス
            int currentIndex;       // (x) 列のインデックス
            int rightIndex;         // (x + 1) 列のインデックス

            // x=0 とx=W-1 の列、y=0とy=H-1 の行は計算から除外
            for (int y = 1; y < sourceData.Height - 1; ++y)
            {
                // Byte offsets of the row above, the current row and the row below. The loop runs
                // from 1 to height-2 so all three rows exist; an image under 3 pixels high or wide
                // comes back unchanged.
                topIndex = (y - 1) * sourceData.Stride;
                lineIndex = y * sourceData.Stride;
                bottomIndex = (y + 1) * sourceData.Stride;

                for (int x = 1; x < sourceData.Width - 1; ++x)
                {
                    // Column byte offsets within a row, four bytes per pixel; a row offset plus a
                    // column offset gives the first byte of a pixel. Neighbors are read from the
                    // source only, so pixels already sharpened never feed into later ones.
                    leftIndex = (x - 1) * bytesPerPixel;
                    currentIndex = leftIndex + bytesPerPixel;
                    rightIndex = currentIndex + bytesPerPixel;

                    // B, G, R に関する計算 （A成分はそのまま）
                    for (int i = 0; i < 3; ++i)
                    {
                        // シャープ化した値を計算
                        int val
                            = (int)(srcPtr[lineIndex + currentIndex + i] * (1.0f + sharpValue * 4))
                                - (int)(srcPtr[topIndex + currentIndex + i] * sharpValue)
                                - (int)(srcPtr[lineIndex + leftIndex + i] * sharpValue)
                                - (int)(srcPtr[lineIndex + rightIndex + i] * sharpValue)
                                - (int)(srcPtr[bottomIndex + currentIndex + i] * sharpValue);

                        // 0～255の範囲内に収める
                        val = Math.Min(val, 255);
                        // The kernel is center*(1+4s) minus each of the four neighbors times s,
                        // with each term truncated to int. For example, s=0.5 with center 100 and
                        // neighbors 80 gives 300 - 160 = 140, while a flat area of 100 stays 100.
                        // The result is clamped to 0..255 here.
                        val = Math.Max(val, 0);

                        // 新ビットマップに計算結果を格納
                        newPtr[lineIndex + currentIndex + i] = (byte)val;
                    }
                }
            }

            sourceBitmap.UnlockBits(sourceData);
            newBitmap.UnlockBits(newData);

            // The caller owns the returned bitmap and still owns sourceBitmap.
            return newBitmap;
        }

        /// <summary>
        /// ビットマップの変形をクリアして、メインウィンドウのイメージエリアを再描画。
        /// </summary>
        /// <param name="mainWindow">メインウィンドウ。</param>
        public static void ClearTransformBitmap(MainWindow mainWindow)
        {
            // With no capture nothing happens. Otherwise both edit copies return to the unedited
            // base, and the stored transforms and adjustments are reset before the redraw.
            if (confirmedBitmap == null)
            {
                return;
            }

            confirmedBitmapEdit1 = (Bitmap)confirmedBitmap.Clone();
            confirmedBitmapEdit2 = (Bitmap)confirmedBitmap.Clone();

            ClearTransformParam();

            ReDrawMainWindowSp(mainWindow);
        }

        /// <summary>
        /// ビットマップの変形共通フィールドをクリアします。
        /// </summary>
        public static void ClearTransformParam()
        {
            currentRotateDigree = 0;
            currentFlipUD = false;
            currentFlipLR = false;

            brightness = 0;
            contrast = 0;
            saturation = 0;
            sharpness = 0;
        }

        /// <summary>
        /// UI要素：ビットマップ変形メニューの利用可否状態を画像キャプチャ状態に合わせる。
        /// </summary>
        /// <param name="mainWindow">メインウィンドウ。</param>
        public static void SetAbility_UIBitmapTransform(MainWindow mainWindow)
        {
            // The transform menu is enabled exactly when a capture exists.
            if (confirmedBitmap == null)
            {
                //編集メニュー
                mainWindow.MenuTransform.IsEnabled = false;

                return;
            }

            //編集メニュー
            mainWindow.MenuTransform.IsEnabled = true;
        }

        /// <summary>
        /// メインWindowのサイズをImageAreaの画像サイズ以上で再定義する共通処理
        /// </summary>
        /// <param name="mainWindow">メインウィンドウ。</param>
        public static void ReDrawMainWindowSp(MainWindow mainWindow)
        {
            // 画像の描画エリア
            SetImageArea(mainWindow);

            // 画像編集時（回転）の計算込みでキャプチャ領域の計算を行う（再計算可）
            (double imageShowArea_width, double imageShowArea_height) = ViewService.CalcMainWindowRect(mainWindow);

            // 計算したサイズをメインウィンドウに反映
            mainWindow.Width = imageShowArea_width;
            // Both sizes come from ViewService.CalcMainWindowRect, which runs after SetImageArea
            // has sized the image control for the current image.
            mainWindow.Height = imageShowArea_height;

            // ステータスバー表示  
            mainWindow.StatusImageSize.Text = ViewService.GetCaptureRectSizeText();

            // UI要素：ビットマップ変形メニューの利用可否状態を画像キャプチャ状態に合わせる。
            SetAbility_UIBitmapTransform(mainWindow);
        }

        /// <summary>
        /// メインウィンドウに画像を貼り付けます。
        /// </summary>
        /// <param name="mainWindow">メインウィンドウ。</param>
        public static void SetImageArea(MainWindow mainWindow)
        {
            // The pixel size of the edited image, converted to DIPs for the WPF control.
            int width = confirmedBitmapEdit2.Width;
            int height = confirmedBitmapEdit2.Height;

            // DIP に変換してコントロールに貼り付け
            mainWindow.ImageArea.Width = PixelService.DotToDIP(width, Axis.X);
            mainWindow.ImageArea.Height = PixelService.DotToDIP(height, Axis.Y);
            // No stretching, nearest-neighbor scaling and aliased edges show the capture without
            // smoothing.
            mainWindow.ImageArea.Stretch = WP::Media.Stretch.None;
            WP::Media.RenderOptions.SetBitmapScalingMode(mainWindow.ImageArea, WP::Media.BitmapScalingMode.NearestNeighbor);
            WP::Media.RenderOptions.SetEdgeMode(mainWindow.ImageArea, WP::Media.EdgeMode.Aliased);

            // The GDI+ bitmap reaches WPF as BMP bytes in memory. BitmapCacheOption.OnLoad makes
            // BitmapFrame read the whole stream immediately, so the stream can be disposed when
            // the using block ends.
            using (var stream = new MemoryStream())
            {
                confirmedBitmapEdit2.Save(stream, ImageFormat.Bmp);
                stream.Seek(0, SeekOrigin.Begin);
                mainWindow.ImageArea.Source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        /// <summary>
        /// 保存済みパタンリストに現在の「編集になっている画像（傾き・明るさなど）」を追加
        /// </summary>
        public static void AddCurrentImagePattern()
        {
            //保存済み画像（焼付済み画像）の幅、高さ、回転角度、上下反転フラグ、左右反転フラグ、明るさ、コントラスト、（彩度、シャープ）
            SavedImageInfos.Add((confirmedBitmapEdit2.Width, confirmedBitmapEdit2.Height, currentRotateDigree, currentFlipUD, currentFlipLR, brightness, contrast, (saturation, sharpness)));
        }

        /// <summary>
        /// ビットマップが回転しているかを確認する。
        /// </summary>
        /// <returns>回転している場合は幅と高さが入れ替わっているので真を返す。</returns>
        public static bool IsRotatedWidthHeight()
        {
            // 90 and 270 swap width and height. The angle updates in this class keep the angle at
            // 0, 90, 180 or 270, and any value other than 0 or 180 returns true.
            if (currentRotateDigree == 0 || currentRotateDigree == 180)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
