/*
 * Edits the captured image held in ImageService: scaling by width, height or percent, 90-degree
 * rotations and flips, and brightness, contrast, saturation and sharpness sliders. Each handler
 * reads sizes from ImageService, rewrites the linked fields, then asks ImageService to rebuild the
 * edited bitmap, calling ResetTransform to restore the unedited image whenever a resize or
 * adjustment reports failure. The transformingFlag field is shared by every handler as a
 * reentrancy guard: it is raised before the handler writes to other controls, so the TextChanged
 * and ValueChanged events those writes raise return at once, and it is cleared at the end. The
 * size limits come from SetScaleParameter, which each size handler runs before comparing the typed
 * value. Closing saves the window position to ConfigService and re-enables the main window's
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace EasyScreenRectCapture
{
    /// <summary>
    /// TransformWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TransformWindow : Window
    {
        /// <summary>
        /// Window received in the constructor; passed to every ImageService call that redraws the
        /// image, and told to re-enable its controls when this window closes.
        /// </summary>
        readonly MainWindow mainWindow;

        /// <summary>
        /// Upper limit in pixels for the longer side of the scaled image; SetScaleParameter derives
        /// maxRate and the maximum width and height from it.
        /// </summary>
        readonly int MaxSize = 6000;
        /// <summary>
        /// Lower limit in pixels for the shorter side of the scaled image; SetScaleParameter
        /// derives minRate and the minimum width and height from it.
        /// </summary>
        readonly int MinSize = 16;
        /// <summary>
        /// Length limit given to the text box inside the percent combo box once it has loaded.
        /// </summary>
        readonly int MaxTextLength = 7;
        /// <summary>
        /// Preset percentages added to the combo box drop-down in Window_Loaded.
        /// </summary>
        readonly string[] percentArray = { "25", "50", "75", "100", "150", "200", "300" };

        /// <summary>
        /// Text box taken from the visual tree of ComboScalePercent in ComboScalePercent_Loaded; it
        /// is null before that event, and every size handler writes its Text.
        /// </summary>
        TextBox TextBoxPercent;

        /// <summary>
        /// Starts true so that events raised while the controls are created and filled in
        /// Window_Loaded are ignored; every handler returns immediately while it is set.
        /// </summary>
        bool transformingFlag = true;

        /// <summary>
        /// Width over height in the displayed orientation, used to derive one side from the other;
        /// for an 800x500 source, 1.6 unrotated and 0.625 when the sides are exchanged.
        /// </summary>
        double ratio;   // 幅/高さ
        /// <summary>
        /// Unscaled size in the displayed orientation; after SetScaleParameter, typing exactly
        /// baseWidth or baseHeight restores the original size.
        /// </summary>
        int baseWidth;
        int baseHeight;
        /// <summary>
        /// The limits below are all filled by SetScaleParameter and swapped to the displayed
        /// orientation when ImageService.IsRotatedWidthHeight is true; minRate and maxRate are the
        /// matching scale factors and need no swap.
        /// </summary>
        int minScaledWidth;
        int minScaledHeight;
        double minRate;
        int maxScaledWidth;
        int maxScaledHeight;
        double maxRate;


        /// <summary>
        /// Only positions the window at the location saved in ConfigService; the field values and
        /// sliders are filled later, in Window_Loaded.
        /// </summary>
        public TransformWindow(MainWindow window)
        {
            InitializeComponent();

            mainWindow = window;

            // Left and Top are read from the saved tuple as Item1 and Item2, the same order
            // Window_Closing writes them in.
            Left = ConfigService.cStrage.TransformWindowPos.Item1;
            Top = ConfigService.cStrage.TransformWindowPos.Item2;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps the guard raised while the fields and sliders below are written, so none of
            // those writes starts a resize or a re-render.
            transformingFlag = true;

            ComboScalePercent.Width = 75;

            foreach (string str in percentArray)
            {
                ComboScalePercent.Items.Add(str);
            }

            // Original fields show confirmedBitmap, the unedited image; scaled fields show
            // confirmedBitmapEdit2, the current edited image.
            TextBoxOriginalWidth.Text = ImageService.confirmedBitmap.Width.ToString();
            TextBoxOriginalHeight.Text = ImageService.confirmedBitmap.Height.ToString();
            TextBoxScaledWidth.Text = ImageService.confirmedBitmapEdit2.Width.ToString();
            TextBoxScaledHeight.Text = ImageService.confirmedBitmapEdit2.Height.ToString();
            // At 0 or 180 degrees the percent is edited width over original width: 400 over 800
            // gives "50". The "#.#" format keeps at most one decimal and drops a trailing zero.
            if (ImageService.currentRotateDigree == 0 || ImageService.currentRotateDigree == 180)
            {
                ComboScalePercent.Text = ((double)ImageService.confirmedBitmapEdit2.Width / (double)ImageService.confirmedBitmap.Width * 100).ToString("#.#");
            }
            else
            {

                // At any other rotation value the edited height is measured against the original
                // width, because the two sides have changed places.
                ComboScalePercent.Text = ((double)ImageService.confirmedBitmapEdit2.Height / (double)ImageService.confirmedBitmap.Width * 100).ToString("#.#");

            }

            // Slider values and labels come from the adjustment values kept in ImageService, so
            // reopening the window shows the current settings.
            SliderBrightness.Value = ImageService.brightness;
            TextBlockBrightness.Text = ImageService.brightness.ToString();
            SliderContrast.Value = ImageService.contrast;
            TextBlockContrast.Text = ImageService.contrast.ToString();
            SliderSaturation.Value = ImageService.saturation;
            TextBlockSaturation.Text = ImageService.saturation.ToString();
            SliderSharpness.Value = ImageService.sharpness;
            TextBlockSharpness.Text = ImageService.sharpness.ToString();

            transformingFlag = false;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The state is set back to Normal before Left and Top are read, so the stored position
            // is that of the restored window.
            if (WindowState == WindowState.Minimized || WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            ConfigService.cStrage.TransformWindowPos = (Left, Top);

            // Re-enables the main window's controls and clears the reference kept in Setting
            // before this window goes away.
            mainWindow.ChangeAbilityWhenTransform(true);

            Setting.transformWindow = null;
            // Clears any wait cursor a handler may have left in place.
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;
        }

        private void ComboScalePercent_Loaded(object sender, RoutedEventArgs e)
        {
            // The percent combo box's own text box is found in its template so typed percentages
            // reach TextBoxPercent_TextChanged; it is right-aligned and limited to MaxTextLength
            // characters.
            TextBoxPercent = (TextBox)ViewService.GetChildVisual<TextBox>(ComboScalePercent);
            TextBoxPercent.TextChanged += TextBoxPercent_TextChanged;
            TextBoxPercent.TextAlignment = TextAlignment.Right;
            TextBoxPercent.MaxLength = MaxTextLength;
        }


        //  高さ・幅の変更イベント  //

        void SetScaleParameter()
        {
            // Recomputes ratio, base size and limits from confirmedBitmap; each size handler calls
            // this first because the bitmap or its rotation may have changed since the last edit.
            if (!ImageService.IsRotatedWidthHeight())
            {
                // Ratio follows the displayed orientation: for an 800x600 source, 800/600 = 1.333
                // unrotated, 600/800 = 0.75 when the sides are exchanged.
                ratio = (double)ImageService.confirmedBitmap.Width / (double)ImageService.confirmedBitmap.Height;
            }
            else
            {
                ratio = (double)ImageService.confirmedBitmap.Height / (double)ImageService.confirmedBitmap.Width;
            }


            // Taken in source orientation here and swapped further down when needed.
            baseWidth = ImageService.confirmedBitmap.Width;
            baseHeight = ImageService.confirmedBitmap.Height;

            // The shorter side is pinned to MinSize and the longer side to MaxSize. For 800x600:
            // minRate = 16/600 ≈ 0.0267, minimum 21x16; maxRate = 6000/800 = 7.5, maximum
            // 6000x4500. A square source takes the else branch.
            if (ImageService.confirmedBitmap.Width > ImageService.confirmedBitmap.Height)
            {
                minScaledHeight = MinSize;
                minRate = (double)MinSize / (double)ImageService.confirmedBitmap.Height;
                minScaledWidth = (int)(ImageService.confirmedBitmap.Width * minRate);
                maxScaledWidth = MaxSize;
                maxRate = (double)MaxSize / (double)ImageService.confirmedBitmap.Width;
                maxScaledHeight = (int)(ImageService.confirmedBitmap.Height * maxRate);
            }
            else
            {
                // Portrait or square source: width gets the minimum and height the maximum, so the
                // longer side still ends at MaxSize.
                minScaledWidth = MinSize;
                minRate = (double)MinSize / (double)ImageService.confirmedBitmap.Width;
                minScaledHeight = (int)(ImageService.confirmedBitmap.Height * minRate);
                maxScaledHeight = MaxSize;
                maxRate = (double)MaxSize / (double)ImageService.confirmedBitmap.Height;
                maxScaledWidth = (int)(ImageService.confirmedBitmap.Width * maxRate);
            }

            // When the sides are exchanged, each width/height pair is swapped so the limits line
            // up with the text boxes, which show the displayed orientation.
            if (ImageService.IsRotatedWidthHeight())
            {
                int temp = baseHeight;
                baseHeight = baseWidth;
                baseWidth = temp;
                temp = minScaledWidth;
                minScaledWidth = minScaledHeight;
                minScaledHeight = temp;
                temp = maxScaledHeight;
                maxScaledHeight = maxScaledWidth;
                maxScaledWidth = temp;
            }
        }

        private void TextBoxScaledWidth_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Handles typing in the width box. It strips non-digits and chooses one of five cases:
            // empty, equal to the base, below the minimum, above the maximum, or in range. Each
            // case writes the height and percent, then resizes.
            if (transformingFlag)
            {
                return;
            }
            // Raised before any text box is written, so the TextChanged events of the height and
            // percent boxes raised below return early.
            transformingFlag = true;

            SetScaleParameter();

            // The text is scanned from the end so earlier indices stay valid while characters are
            // removed; the caret moves to the lowest removed position. Example: "12a3" becomes
            // "123" with the caret at 2.
            string str = string.Copy(TextBoxScaledWidth.Text);
            int selectStart = TextBoxScaledWidth.SelectionStart;
            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (('0' > str[i]) || (str[i] > '9'))
                {
                    str = str.Remove(i, 1);
                    selectStart = i;
                }
            }

            // Empty box: the width label turns red and the image is resized to the minimum, but
            // the box stays empty so the user can keep typing.
            if (str == "")
            {
                SetInformationColor(false, true, true);

                TextBoxScaledWidth.Text = str;
                TextBoxScaledWidth.Select(selectStart, 0);
                TextBoxScaledHeight.Text = minScaledHeight.ToString();
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = (minRate * 100).ToString("#.##");

                // A false return from ResizeBitmap makes ResetTransform restore the unedited image
                // and zero every control.
                if (!ImageService.ResizeBitmap(minScaledWidth, minScaledHeight, mainWindow))
                {
                    ResetTransform();
                }

                transformingFlag = false;
                return;
            }

            // str now holds only digits and is not empty.
            int intValue = int.Parse(str);

            // Typing the unscaled width restores the base height and an exact "100" instead of a
            // computed percent.
            if (intValue == baseWidth)
            {
                SetInformationColor(true, true, true);

                TextBoxScaledWidth.Text = str;
                TextBoxScaledWidth.Select(selectStart, 0);
                TextBoxScaledHeight.Text = baseHeight.ToString();
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = "100";

                if (!ImageService.ResizeBitmap(baseWidth, baseHeight, mainWindow))
                {
                    ResetTransform();
                }

                transformingFlag = false;
                return;
            }

            // Below the minimum: the typed digits stay in the box and only the label turns red, so
            // a partial entry such as "3" on the way to "300" is not overwritten, while the image
            // takes the minimum size.
            if (intValue < minScaledWidth)
            {
                SetInformationColor(false, true, true);

                TextBoxScaledWidth.Text = str;
                TextBoxScaledWidth.Select(selectStart, 0);
                TextBoxScaledHeight.Text = minScaledHeight.ToString();
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = (minRate * 100).ToString("#.##");

                if (!ImageService.ResizeBitmap(minScaledWidth, minScaledHeight, mainWindow))
                {
                    ResetTransform();
                }

                transformingFlag = false;
                return;
            }

            // Above the maximum: the box is overwritten with the maximum and the caret moved to
            // its end, and the longer resize runs under a wait cursor with controls disabled.
            if (intValue > maxScaledWidth)
            {
                SetInformationColor(true, true, true);

                TextBoxScaledWidth.Text = maxScaledWidth.ToString();
                TextBoxScaledWidth.Select(TextBoxScaledWidth.Text.Length, 0);
                TextBoxScaledHeight.Text = maxScaledHeight.ToString();
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = (maxRate * 100).ToString("#.##");

                Mouse.OverrideCursor = Cursors.Wait;
                SetUIAbility(false);

                if (!ImageService.ResizeBitmap(maxScaledWidth, maxScaledHeight, mainWindow))
                {
                    ResetTransform();
                }

                SetUIAbility(true);
                Mouse.OverrideCursor = null;
                Cursor = Cursors.Arrow;
                transformingFlag = false;
                return;
            }

            SetInformationColor(true, true, true);

            // Height follows from the ratio and is truncated: with ratio 1.6, width 401 gives
            // 250.625, so 250.
            int heightValue = (int)(intValue / ratio);
            double multiple;
            // The percent is measured against the source width. When the sides are exchanged, the
            // displayed height is the side that corresponds to the source width, so heightValue is
            // used.
            if (!ImageService.IsRotatedWidthHeight())
            {
                multiple = (double)intValue / (double)ImageService.confirmedBitmap.Width;
            }
            else
            {
                multiple = (double)heightValue / (double)ImageService.confirmedBitmap.Width;
            }

            TextBoxScaledWidth.Text = str;
            TextBoxScaledWidth.Select(selectStart, 0);
            TextBoxScaledHeight.Text = heightValue.ToString();
            ComboScalePercent.SelectedItem = null;
            TextBoxPercent.Text = (multiple * 100).ToString("#.##");

            Mouse.OverrideCursor = Cursors.Wait;
            SetUIAbility(false);

            // ResizeBitmap receives the width and height in displayed orientation.
            if (!ImageService.ResizeBitmap(intValue, heightValue, mainWindow))
            {
                ResetTransform();
            }

            SetUIAbility(true);
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        private void TextBoxScaledHeight_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Mirror of the width handler with the roles exchanged: the height label is the one
            // marked red, and the width is derived as height times ratio.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            SetScaleParameter();

            string str = string.Copy(TextBoxScaledHeight.Text);
            int selectStart = TextBoxScaledHeight.SelectionStart;
            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (('0' > str[i]) || (str[i] > '9'))
                {
                    str = str.Remove(i, 1);
                    selectStart = i;
                }
            }

            // Empty box: the width box shows the minimum width and the image takes the minimum
            // size, while the height box stays empty for further typing.
            if (str == "")
            {
                SetInformationColor(true, false, true);

                TextBoxScaledWidth.Text = minScaledWidth.ToString();
                TextBoxScaledHeight.Text = str;
                TextBoxScaledHeight.Select(selectStart, 0);
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = (minRate * 100).ToString("#.##");

                if (!ImageService.ResizeBitmap(minScaledWidth, minScaledHeight, mainWindow))
                {
                    ResetTransform();
                }

                transformingFlag = false;
                return;
            }

            int intValue = int.Parse(str);

            // Typing the unscaled height restores the base width and an exact "100".
            if (intValue == baseHeight)
            {
                SetInformationColor(true, true, true);

                TextBoxScaledWidth.Text = baseWidth.ToString();
                TextBoxScaledHeight.Text = str;
                TextBoxScaledHeight.Select(selectStart, 0);
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = "100";

                if (!ImageService.ResizeBitmap(baseWidth, baseHeight, mainWindow))
                {
                    ResetTransform();
                }

                transformingFlag = false;
                return;
            }

            // Below the minimum, the typed digits are kept and the image takes the minimum size.
            if (intValue < minScaledHeight)
            {
                SetInformationColor(true, false, true);

                TextBoxScaledWidth.Text = minScaledWidth.ToString();
                TextBoxScaledHeight.Text = str;
                TextBoxScaledHeight.Select(selectStart, 0);
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = (minRate * 100).ToString("#.##");

                if (!ImageService.ResizeBitmap(minScaledWidth, minScaledHeight, mainWindow))
                {
                    ResetTransform();
                }

                transformingFlag = false;
                return;
            }

            // Above the maximum, both boxes are overwritten with the maximum size and the caret is
            // placed at the end of the height.
            if (intValue > maxScaledHeight)
            {
                SetInformationColor(true, true, true);

                TextBoxScaledWidth.Text = maxScaledWidth.ToString();
                TextBoxScaledHeight.Text = maxScaledHeight.ToString();
                TextBoxScaledHeight.Select(TextBoxScaledHeight.Text.Length, 0);
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = (maxRate * 100).ToString("#.##");

                Mouse.OverrideCursor = Cursors.Wait;
                SetUIAbility(false);

                if (!ImageService.ResizeBitmap(maxScaledWidth, maxScaledHeight, mainWindow))
                {
                    ResetTransform();
                }

                SetUIAbility(true);
                Mouse.OverrideCursor = null;
                Cursor = Cursors.Arrow;
                transformingFlag = false;
                return;
            }

            SetInformationColor(true, true, true);

            // The width is derived and truncated: with ratio 1.6, height 250 gives width 400.
            int widthValue = (int)(intValue * ratio);
            double multiple;
            // The percent is measured against the source height; when the sides are exchanged, the
            // derived width is the side that corresponds to it.
            if (!ImageService.IsRotatedWidthHeight())
            {
                multiple = (double)intValue / (double)ImageService.confirmedBitmap.Height;
            }
            else
            {
                multiple = (double)widthValue / (double)ImageService.confirmedBitmap.Height;
            }

            TextBoxScaledWidth.Text = widthValue.ToString();
            TextBoxScaledHeight.Text = str;
            TextBoxScaledHeight.Select(selectStart, 0);
            ComboScalePercent.SelectedItem = null;
            TextBoxPercent.Text = (multiple * 100).ToString("#.##");

            Mouse.OverrideCursor = Cursors.Wait;
            SetUIAbility(false);

            if (!ImageService.ResizeBitmap(widthValue, intValue, mainWindow))
            {
                ResetTransform();
            }

            SetUIAbility(true);
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        private void TextBoxPercent_TextChanged(object sender, EventArgs e)
        {
            // Handles typed or selected percentages. It follows the size handlers, but compares
            // the scale factor with minRate and maxRate instead of comparing pixel counts.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            SetScaleParameter();

            string str = string.Copy(TextBoxPercent.Text);
            int selectStart = TextBoxPercent.SelectionStart;
            for (int i = str.Length - 1; i >= 0; i--)
            {
                if (('0' > str[i]) || (str[i] > '9'))
                {
                    // A '.' is kept so decimals can be typed; text with several dots passes this
                    // filter and is then rejected by TryParse below.
                    if (str[i] != '.')
                    {
                        str = str.Remove(i, 1);
                        selectStart = i;
                    }
                }
            }

            // Empty text gives the minimum size, and the percent label is marked red.
            if (str == "")
            {
                SetInformationColor(true, true, false);

                TextBoxScaledWidth.Text = minScaledWidth.ToString();
                TextBoxScaledHeight.Text = minScaledHeight.ToString();
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = str;
                TextBoxPercent.Select(selectStart, 0);

                if (!ImageService.ResizeBitmap(minScaledWidth, minScaledHeight, mainWindow))
                {
                    ResetTransform();
                }

                transformingFlag = false;
                return;
            }

            double doubleValue;
            // Text that still cannot be parsed, such as "1..5", is left as typed with a red label,
            // and the image is not resized.
            if (!double.TryParse(str, out doubleValue))
            {
                SetInformationColor(true, true, false);

                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = str;
                TextBoxPercent.Select(selectStart, 0);

                transformingFlag = false;
                return;
            }

            // The percent becomes a factor: "50" gives 0.5, which is compared with minRate and
            // maxRate.
            double multiple = doubleValue / 100;

            // Exactly 100 uses the base size directly, so no rounding can shift it.
            if (doubleValue == 100)
            {
                SetInformationColor(true, true, true);

                TextBoxScaledWidth.Text = baseWidth.ToString();
                TextBoxScaledHeight.Text = baseHeight.ToString();
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = str;
                TextBoxPercent.Select(selectStart, 0);

                if (!ImageService.ResizeBitmap(baseWidth, baseHeight, mainWindow))
                {
                    ResetTransform();
                }

                transformingFlag = false;
                return;
            }

            if (multiple < minRate)
            {
                SetInformationColor(true, true, false);

                TextBoxScaledWidth.Text = minScaledWidth.ToString();
                TextBoxScaledHeight.Text = minScaledHeight.ToString();
                ComboScalePercent.SelectedItem = null;

                // A value below 0.01 is shown as "0". The text "0." and "0.0" is left as typed, so
                // a decimal such as "0.5" or "0.05" can still be entered.
                if (doubleValue < 0.01 && str != "0." && str != "0.0")
                {
                    TextBoxPercent.Text = "0";
                    TextBoxPercent.Select(TextBoxPercent.Text.Length, 0);
                }
                else
                {
                    TextBoxPercent.Text = str;
                    TextBoxPercent.Select(selectStart, 0);
                }

                if (!ImageService.ResizeBitmap(minScaledWidth, minScaledHeight, mainWindow))
                {
                    ResetTransform();
                }

                transformingFlag = false;
                return;
            }

            // Above the maximum, the percent text is replaced by the limit: for an 800x600 source,
            // maxRate 7.5 gives "750".
            if (multiple > maxRate)
            {
                SetInformationColor(true, true, true);

                TextBoxScaledWidth.Text = maxScaledWidth.ToString();
                TextBoxScaledHeight.Text = maxScaledHeight.ToString();
                ComboScalePercent.SelectedItem = null;
                TextBoxPercent.Text = (maxRate * 100).ToString("#.##");
                TextBoxPercent.Select(TextBoxPercent.Text.Length, 0);

                Mouse.OverrideCursor = Cursors.Wait;
                SetUIAbility(false);

                if (!ImageService.ResizeBitmap(maxScaledWidth, maxScaledHeight, mainWindow))
                {
                    ResetTransform();
                }

                SetUIAbility(true);
                Mouse.OverrideCursor = null;
                Cursor = Cursors.Arrow;
                transformingFlag = false;
                return;
            }

            SetInformationColor(true, true, true);

            // Both sides are truncated: 800x600 at 33.3% gives 266.4 and 199.8, so 266x199.
            int widthValue = (int)((double)baseWidth * multiple);
            int heightValue = (int)((double)baseHeight * multiple);

            TextBoxScaledWidth.Text = widthValue.ToString();
            TextBoxScaledHeight.Text = heightValue.ToString();
            ComboScalePercent.SelectedItem = null;
            TextBoxPercent.Text = str;
            TextBoxPercent.Select(selectStart, 0);

            Mouse.OverrideCursor = Cursors.Wait;
            SetUIAbility(false);

            if (!ImageService.ResizeBitmap(widthValue, heightValue, mainWindow))
            {
                ResetTransform();
            }

            SetUIAbility(true);
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        void SetInformationColor(bool widthFlag, bool heightFlag, bool percentFlag)
        {
            // Each true flag paints its label white and each false flag paints it red. The flags
            // are in order width, height, percent, and each call creates new brushes.
            Color whiteColor = Colors.White;
            Color errorColor = Colors.Red;

            LabelScaledWidth.Background = (widthFlag ? new SolidColorBrush(whiteColor) : new SolidColorBrush(errorColor));
            LabelScaledHeight.Background = (heightFlag ? new SolidColorBrush(whiteColor) : new SolidColorBrush(errorColor));
            LabelScalePercent.Background = (percentFlag ? new SolidColorBrush(whiteColor) : new SolidColorBrush(errorColor));
        }

        private void ButtonRotateR_Click(object sender, RoutedEventArgs e)
        {
            if (transformingFlag)
            {
                return;
            }
            // The guard stays raised through DisplayWidth_Height_Percent, so its writes to the
            // size boxes do not start a resize.
            transformingFlag = true;

            Mouse.OverrideCursor = Cursors.Wait;
            SetUIAbility(false);
            // DoEvents lets the dispatcher show the wait cursor and disabled controls before the
            // blocking rotation, and processes pending work again before the controls are
            // re-enabled.
            DoEvents();

            ImageService.RotateFlipBitmap(BitmapTransform.Rotate90Right, mainWindow);

            DoEvents();
            SetUIAbility(true);
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;

            // A rotation changes the displayed size, so the main window's status text is
            // refreshed; the flip handlers skip this step.
            mainWindow.StatusImageSize.Text = ViewService.GetCaptureRectSizeText();
            DisplayWidth_Height_Percent();
            transformingFlag = false;
        }

        private void ButtonRotateL_Click(object sender, RoutedEventArgs e)
        {
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            Mouse.OverrideCursor = Cursors.Wait;
            SetUIAbility(false);
            DoEvents();

            // Same sequence as ButtonRotateR_Click, rotating the other way.
            ImageService.RotateFlipBitmap(BitmapTransform.Rotate90Left, mainWindow);

            DoEvents();
            SetUIAbility(true);
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;

            mainWindow.StatusImageSize.Text = ViewService.GetCaptureRectSizeText();
            DisplayWidth_Height_Percent();
            transformingFlag = false;
        }

        private void ButtonFlipUD_Click(object sender, RoutedEventArgs e)
        {
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            Mouse.OverrideCursor = Cursors.Wait;
            SetUIAbility(false);
            DoEvents();

            // A flip keeps the size, so only the size and percent fields are refreshed afterwards.
            ImageService.RotateFlipBitmap(BitmapTransform.FlipUD, mainWindow);

            DoEvents();
            SetUIAbility(true);
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;

            DisplayWidth_Height_Percent();
            transformingFlag = false;
        }

        private void ButtonFlipLR_Click(object sender, RoutedEventArgs e)
        {
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            Mouse.OverrideCursor = Cursors.Wait;
            SetUIAbility(false);
            DoEvents();

            // Same sequence as ButtonFlipUD_Click, flipping horizontally.
            ImageService.RotateFlipBitmap(BitmapTransform.FlipLR, mainWindow);

            DoEvents();
            SetUIAbility(true);
            Mouse.OverrideCursor = null;
            Cursor = Cursors.Arrow;

            DisplayWidth_Height_Percent();
            transformingFlag = false;
        }

        void DisplayWidth_Height_Percent()
        {
            // Called after a rotation or flip with the guard raised by the caller. The size boxes
            // take the edited bitmap's size, and the percent text is kept when it still reproduces
            // that size.
            TextBoxScaledWidth.Text = ImageService.confirmedBitmapEdit2.Width.ToString();
            TextBoxScaledHeight.Text = ImageService.confirmedBitmapEdit2.Height.ToString();

            double ratio;
            // The current percent is tried against the source in displayed orientation. A 800x600
            // source at "50" gives 300x400 after a rotation; if that matches either side of the
            // edited bitmap, the typed percent is kept.
            if (double.TryParse(TextBoxPercent.Text, out ratio))
            {
                ratio /= 100;
                int width = (int)((!ImageService.IsRotatedWidthHeight()) ? (double)ImageService.confirmedBitmap.Width * ratio : (double)ImageService.confirmedBitmap.Height * ratio);
                int height = (int)((!ImageService.IsRotatedWidthHeight()) ? (double)ImageService.confirmedBitmap.Height * ratio : (double)ImageService.confirmedBitmap.Width * ratio);

                if (width == ImageService.confirmedBitmapEdit2.Width || height == ImageService.confirmedBitmapEdit2.Height)
                {
                    SetInformationColor(true, true, true);

                    return;
                }
            }

            // Otherwise the percent is recomputed from the edited bitmap's longer side, divided by
            // the source side that corresponds to it in the current orientation.
            double multiple;
            if (ImageService.confirmedBitmapEdit2.Width > ImageService.confirmedBitmapEdit2.Height)
            {
                multiple = (!ImageService.IsRotatedWidthHeight()) ? (double)ImageService.confirmedBitmapEdit2.Width / (double)ImageService.confirmedBitmap.Width : (double)ImageService.confirmedBitmapEdit2.Height / (double)ImageService.confirmedBitmap.Width;
            }
            else
            {
                multiple = (!ImageService.IsRotatedWidthHeight()) ? (double)ImageService.confirmedBitmapEdit2.Height / (double)ImageService.confirmedBitmap.Height : (double)ImageService.confirmedBitmapEdit2.Width / (double)ImageService.confirmedBitmap.Height;
            }
            ComboScalePercent.SelectedItem = null;
            TextBoxPercent.Text = (multiple * 100).ToString("#.##");

            SetInformationColor(true, true, true);
        }


        //  明度・コントラスト・彩度イベント  //

        private void SliderBrightness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Re-renders whenever a slider moves; the guard also swallows ValueChanged events
            // raised when ResetTransform or the context-menu handlers set slider values.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            // Above Setting.MaxSquareWithoutWait pixels, the wait cursor is shown and the controls
            // are disabled during rendering; smaller images keep the arrow cursor and enabled
            // controls.
            SetAdequateCursor();
            SetAdequateUIAbility();
            DoEvents();

            // Every call passes all four slider values, so each adjustment is rendered together
            // with the others.
            var result = ImageService.MakeUpBitmap((int)SliderBrightness.Value, (int)SliderContrast.Value, (int)SliderSaturation.Value, (int)SliderSharpness.Value);

            DoEvents();
            // Any result other than Success or Failure leaves both the image and the value label
            // unchanged.
            if (result == TransformResult.Success)
            {
                ImageService.ReDrawMainWindowSp(mainWindow);
                // The value label is updated only after a successful render.
                TextBlockBrightness.Text = ((int)(SliderBrightness.Value)).ToString();
            }
            else if (result == TransformResult.Failure)
            {
                ResetTransform();
            }

            // Re-enables the controls whichever choice SetAdequateUIAbility made.
            SetUIAbility(true);
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        private void SliderContrast_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same sequence as SliderBrightness_ValueChanged; only the contrast label is updated
            // on success.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            SetAdequateCursor();
            SetAdequateUIAbility();
            DoEvents();

            var result = ImageService.MakeUpBitmap((int)SliderBrightness.Value, (int)SliderContrast.Value, (int)SliderSaturation.Value, (int)SliderSharpness.Value);

            DoEvents();
            if (result == TransformResult.Success)
            {
                ImageService.ReDrawMainWindowSp(mainWindow);
                TextBlockContrast.Text = ((int)SliderContrast.Value).ToString();
            }
            else if (result == TransformResult.Failure)
            {
                ResetTransform();
            }

            SetUIAbility(true);
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        private void SliderSaturation_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same sequence as SliderBrightness_ValueChanged; only the saturation label is updated
            // on success.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            SetAdequateCursor();
            SetAdequateUIAbility();
            DoEvents();

            var result = ImageService.MakeUpBitmap((int)SliderBrightness.Value, (int)SliderContrast.Value, (int)SliderSaturation.Value, (int)SliderSharpness.Value);

            DoEvents();
            if (result == TransformResult.Success)
            {
                ImageService.ReDrawMainWindowSp(mainWindow);
                TextBlockSaturation.Text = ((int)SliderSaturation.Value).ToString();
            }
            else if (result == TransformResult.Failure)
            {
                ResetTransform();
            }

            SetUIAbility(true);
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        private void SliderSharpness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same sequence as SliderBrightness_ValueChanged; only the sharpness label is updated
            // on success.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            SetAdequateCursor();
            SetAdequateUIAbility();
            DoEvents();

            var result = ImageService.MakeUpBitmap((int)SliderBrightness.Value, (int)SliderContrast.Value, (int)SliderSaturation.Value, (int)SliderSharpness.Value);

            DoEvents();
            if (result == TransformResult.Success)
            {
                ImageService.ReDrawMainWindowSp(mainWindow);
                TextBlockSharpness.Text = ((int)SliderSharpness.Value).ToString();
            }
            else if (result == TransformResult.Failure)
            {
                ResetTransform();
            }

            SetUIAbility(true);
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        void SetAdequateCursor()
        {
            // The edited bitmap's pixel count, for example 1000x1000 = 1,000,000, decides between
            // the arrow and wait cursors.
            if(ImageService.confirmedBitmapEdit2.Width * ImageService.confirmedBitmapEdit2.Height <= Setting.MaxSquareWithoutWait)
            {
                Cursor = Cursors.Arrow;
            }
            else
            {
                Cursor = Cursors.Wait;
            }
        }

        void SetAdequateUIAbility()
        {
            bool abilityFlag;
            // Uses the same threshold as SetAdequateCursor, so the cursor and the enabled state
            // always agree.
            if (ImageService.confirmedBitmapEdit2.Width * ImageService.confirmedBitmapEdit2.Height <= Setting.MaxSquareWithoutWait)
            {
                abilityFlag = true;
            }
            else
            {
                abilityFlag = false;
            }

            TextBoxScaledWidth.IsEnabled = abilityFlag;
            TextBoxScaledHeight.IsEnabled = abilityFlag;
            ComboScalePercent.IsEnabled = abilityFlag;
            TextBoxPercent.IsEnabled = abilityFlag;
            ButtonRotateR.IsEnabled = abilityFlag;
            ButtonRotateL.IsEnabled = abilityFlag;
            ButtonFlipUD.IsEnabled = abilityFlag;
            ButtonFlipLR.IsEnabled = abilityFlag;
            SliderBrightness.IsEnabled = abilityFlag;
            SliderContrast.IsEnabled = abilityFlag;
            SliderSaturation.IsEnabled = abilityFlag;
            SliderSharpness.IsEnabled = abilityFlag;
            ButtonCancelTransform.IsEnabled = abilityFlag;
        }

        void SetUIAbility(bool enableFlag)
        {
            // Covers every editing control, including the cancel button; TextBoxPercent must
            // already have been found in ComboScalePercent_Loaded.
            TextBoxScaledWidth.IsEnabled = enableFlag;
            TextBoxScaledHeight.IsEnabled = enableFlag;
            ComboScalePercent.IsEnabled = enableFlag;
            TextBoxPercent.IsEnabled = enableFlag;
            ButtonRotateR.IsEnabled = enableFlag;
            ButtonRotateL.IsEnabled = enableFlag;
            ButtonFlipUD.IsEnabled = enableFlag;
            ButtonFlipLR.IsEnabled = enableFlag;
            SliderBrightness.IsEnabled = enableFlag;
            SliderContrast.IsEnabled = enableFlag;
            SliderSaturation.IsEnabled = enableFlag;
            SliderSharpness.IsEnabled = enableFlag;
            ButtonCancelTransform.IsEnabled = enableFlag;
        }

        private void ContextMenuBrightness_Click(object sender, RoutedEventArgs e)
        {
            // Context-menu reset for brightness. The slider is set to 0 while the guard is raised,
            // so its ValueChanged handler returns early and the image is rendered once here.
            // Unlike slider moves, this always shows the wait cursor.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            Cursor = Cursors.Wait;
            SetUIAbility(false);
            DoEvents();

            SliderBrightness.Value = 0;
            TextBlockBrightness.Text = "0";

            var result = ImageService.MakeUpBitmap((int)SliderBrightness.Value, (int)SliderContrast.Value, (int)SliderSaturation.Value, (int)SliderSharpness.Value);

            DoEvents();
            if (result == TransformResult.Success)
            {
                ImageService.ReDrawMainWindowSp(mainWindow);
            }
            else if (result == TransformResult.Failure)
            {
                ResetTransform();
            }
            SetUIAbility(true);
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        private void ContextMenuContrast_Click(object sender, RoutedEventArgs e)
        {
            // Same reset sequence as ContextMenuBrightness_Click, applied to contrast.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            Cursor = Cursors.Wait;
            SetUIAbility(false);
            DoEvents();

            SliderContrast.Value = 0;
            TextBlockContrast.Text = "0";

            var result = ImageService.MakeUpBitmap((int)SliderBrightness.Value, (int)SliderContrast.Value, (int)SliderSaturation.Value, (int)SliderSharpness.Value);

            DoEvents();
            if (result == TransformResult.Success)
            {
                ImageService.ReDrawMainWindowSp(mainWindow);
            }
            else if (result == TransformResult.Failure)
            {
                ResetTransform();
            }

            SetUIAbility(true);
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        private void ContextMenuSaturation_Click(object sender, RoutedEventArgs e)
        {
            // Same reset sequence as ContextMenuBrightness_Click, applied to saturation.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            Cursor = Cursors.Wait;
            SetUIAbility(false);
            DoEvents();

            SliderSaturation.Value = 0;
            TextBlockSaturation.Text = "0";

            var result = ImageService.MakeUpBitmap((int)SliderBrightness.Value, (int)SliderContrast.Value, (int)SliderSaturation.Value, (int)SliderSharpness.Value);

            DoEvents();
            if (result == TransformResult.Success)
            {
                ImageService.ReDrawMainWindowSp(mainWindow);
            }
            else if (result == TransformResult.Failure)
            {
                ResetTransform();
            }

            SetUIAbility(true);
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }

        private void ContextMenuSharpness_Click(object sender, RoutedEventArgs e)
        {
            // Same reset sequence as ContextMenuBrightness_Click, applied to sharpness.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            Cursor = Cursors.Wait;
            SetUIAbility(false);
            DoEvents();

            SliderSharpness.Value = 0;
            TextBlockSharpness.Text = "0";

            var result = ImageService.MakeUpBitmap((int)SliderBrightness.Value, (int)SliderContrast.Value, (int)SliderSaturation.Value, (int)SliderSharpness.Value);

            DoEvents();
            if (result == TransformResult.Success)
            {
                ImageService.ReDrawMainWindowSp(mainWindow);
            }
            else if (result == TransformResult.Failure)
            {
                ResetTransform();
            }

            SetUIAbility(true);
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }


        private void ButtonCancelTransform_Click(object sender, RoutedEventArgs e)
        {
            // Restores the unedited image under a wait cursor; the guard keeps the field and
            // slider writes inside ResetTransform from starting further work.
            if (transformingFlag)
            {
                return;
            }
            transformingFlag = true;

            Cursor = Cursors.Wait;
            SetUIAbility(false);
            DoEvents();

            ResetTransform();

            SetUIAbility(true);
            Cursor = Cursors.Arrow;
            transformingFlag = false;
        }


        //  調整を戻す  //

        void ResetTransform()
        {
            // Used both here and after any failed resize or render; its callers always hold the
            // guard, so writing the fields and sliders below raises no further resizing or
            // rendering.
            ImageService.ClearTransformBitmap(mainWindow);

            // Sizes come from confirmedBitmap as stored, with the percent set to "100" and all
            // labels white.
            TextBoxScaledWidth.Text = ImageService.confirmedBitmap.Width.ToString();
            TextBoxScaledHeight.Text = ImageService.confirmedBitmap.Height.ToString();
            ComboScalePercent.SelectedItem = null;
            TextBoxPercent.Text = "100";
            SetInformationColor(true, true, true);

            // Each slider goes back to 0 together with its label, matching the image just
            // restored.
            SliderBrightness.Value = 0;
            TextBlockBrightness.Text = "0";
            SliderContrast.Value = 0;
            TextBlockContrast.Text = "0";
            SliderSaturation.Value = 0;
            TextBlockSaturation.Text = "0";
            SliderSharpness.Value = 0;
            TextBlockSharpness.Text = "0";
        }


        void DoEvents()
        {
            // Runs pending dispatcher work without returning from the handler: a nested frame is
            // pushed and ended by a Background-priority callback. Input and rendering run above
            // Background priority, so they are processed first. Any clicks handled during this hit
            // the raised guard and return.
            var frame = new DispatcherFrame();

            DispatcherOperationCallback callbackFrame = (object obj) =>
            {
                ((DispatcherFrame)obj).Continue = false;
                return null;
            };

            Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background, callbackFrame, frame);

            Dispatcher.PushFrame(frame);
        }
    }
}
