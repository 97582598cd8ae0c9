/*
 * Main window of a screen-capture tool. It restores saved settings into the window position, the
 * delay and mask tray menus, and the folder, filename-definition and extension combo boxes. It
 * then routes capture, transform, save, clipboard and info commands to ScreenWindow,
 * TransformWindow and static services. A filename definition becomes a concrete file name through
 * DefineService.Analyse, run on a worker task by ExecFilenameDef, which merges rapid edits through
 * DefineService.latestFilenameDef and the analysing flag. Static flags in Setting guard against
 * reentry: waitForDelayTimer makes most commands inert during a delayed capture, and
 * comboEventEnable and menuEventEnable mute handlers while code itself edits combo items or menu
 * checks. On closing, the window asks before discarding an edited image that matches no saved
 * pattern, then copies the UI state into ConfigService and saves it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EasyScreenRectCapture
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The editable TextBox inside ComboFilenameDef's template, found in
        /// ComboFilenameDef_Loaded. It stays null until then, which is why
        /// ComboFilenameDef_SelectionChanged returns early and ExecFilenameDef checks it before
        /// moving the caret.
        /// </summary>
        private TextBox filenameDefTextBox;

        /// <summary>
        /// The most recent capture overlay created by CaptureStart. Each capture replaces this
        /// reference without closing the previous overlay, and Window_Closing closes only the one
        /// held here.
        /// </summary>
        public ScreenWindow screenWindow;

        /// <summary>
        /// Order matters: cStrage is read for position, menus and combos only after it has been
        /// loaded and validated.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            ConfigService.LoadParameter();
            ConfigService.ValidateParameter();

            Title = "EasyScreenRectCapture";

            // Only left and top of the stored rectangle are applied; SaveMainWindowParameter also
            // stores width and height, but they are not read back here.
            Left = ConfigService.cStrage.MainWindowRect.left;
            Top = ConfigService.cStrage.MainWindowRect.top;

            // Capture-with-rectangle and recapture start disabled. Transform and save are enabled
            // only when ImageService.confirmedBitmapEdit2 is non-null.
            SetAbility_UICaptureWithRect(false);
            SetAbility_UIReCapture(false);
            SetAbility_UITransform();
            SetAbility_UISave();
            MenuCopyToClipboard.IsEnabled = false;

            ImageService.SetAbility_UIBitmapTransform(this);

            // The menus must exist before the CheckSelected calls, which match item names built
            // here; for example, a stored DelayTime of 3000 checks the item named "Delay3000".
            MakeMenuDelays();
            MakeMenuMasks();
            CheckSelectedDelayItem();
            CheckSelectedMaskItem();

            // The folder and definition builders switch comboEventEnable off while filling, so
            // their SelectionChanged handlers neither reorder history nor start an analysis during
            // construction.
            MakeComboFoldernames();
            MakeComboFilenameDefs();
            MakeComboExtensions();

            StatusMessage.Text = "";
            StatusImageSize.Text = "";
        }

        /// <summary>
        /// Runs one analysis of the restored definition and folder so TextBoxFilename shows a name
        /// at startup. It calls DefineService.Analyse directly rather than through ExecFilenameDef,
        /// so it neither checks nor sets DefineService.analysing, and errIndex is ignored.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The texts are read on the UI thread before Task.Run, because WPF controls may not be
            // touched from the worker thread.
            var filenameDefText = string.Copy(ComboFilenameDef.Text);
            var foldername = string.Copy(ComboFoldername.Text);

            // Seeding latestFilenameDef gives later ExecFilenameDef calls a current value to
            // compare against.
            DefineService.latestFilenameDef = string.Copy(filenameDefText);

            StatusMessage.Text = "ファイル名を作成中。しばらくお待ちください...";

            // これが曲者。まれにハングる
            var results = await Task.Run(() =>
                DefineService.Analyse(filenameDefText, foldername)
            );

            var resultCode = results.resultCode;
            var errorMessage = results.errorMessage;
            var filename = results.filename;

            if (resultCode == AnalysisResult.Success)
            {
                // The displayed name is the analysed name plus the extension text; for example,
                // "shot_001" with ".png" selected shows "shot_001.png".
                TextBoxFilename.Text = filename + ComboExtension.Text;
                StatusMessage.Text = "";
            }
            else
            {
                StatusMessage.Text = errorMessage;
            }
        }

        /// <summary>
        /// Closes the transform window and the capture overlay first. These stay closed even if the
        /// user then cancels at the unsaved-image prompt. Next, the current definition is added to
        /// history if its analysis is acceptable, and finally all settings are saved.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (Setting.transformWindow != null)
            {
                Setting.transformWindow.Close();
            }

            if (screenWindow != null)
            {
                screenWindow.Close();
            }

            if (ImageService.confirmedBitmapEdit2 != null)
            {
                // Describes the current edited image by size, rotation, flips and adjustments.
                // ValueTuple equality compares element by element, including the nested
                // (saturation, sharpness) pair, so changing any of these values since the last
                // recorded pattern makes Contains fail and brings up the prompt.
                var thisImageInfo = (
                    ImageService.confirmedBitmapEdit2.Width,
                    ImageService.confirmedBitmapEdit2.Height,
                    ImageService.currentRotateDigree,
                    ImageService.currentFlipUD,
                    ImageService.currentFlipLR,
                    ImageService.brightness,
                    ImageService.contrast,
                   (ImageService.saturation, ImageService.sharpness)
                );

                if (ImageService.confirmedBitmapEdit2 != null && !ImageService.SavedImageInfos.Contains(thisImageInfo))
                {
                    if (CustomMsgBox.Show(this, "イメージをセーブしていません。\n\n終了してよろしいですか？", "EasyScreenRectCapture",
                          MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.Cancel)
                    {
                        // Setting e.Cancel keeps the window open, and the return skips the history
                        // update and parameter saving below.
                        e.Cancel = true;
                        return;
                    }
                }
            }

            // Called synchronously on the UI thread, so the result is known before the handler
            // returns and the close continues.
            var ret = DefineService.Analyse(ComboFilenameDef.Text, ComboFoldername.Text);
            var resultCode = ret.resultCode;

            // The same acceptance set is used by SaveCapturedImage and
            // ContextMenuExecFilenameDef_Click: a definition that fails only on the serial number
            // or on folder access is still kept in history, while other failures are not.
            if (resultCode == AnalysisResult.Success || resultCode == AnalysisResult.FalureSerialNum
                                                     || resultCode == AnalysisResult.FalureFolderAccess)
            {
                AddItemToComboFilenameDef();
            }

            // This must run before ConfigService.SaveParameter, since it copies the UI state into
            // cStrage, which SaveParameter then writes out.
            SaveMainWindowParameter();

            if (Setting.usageWindow != null)
            {
                Setting.usageWindow.Close();
            }

            ConfigService.SaveParameter();
        }

        // メインウインドウ固有のパラメータセーブ
        // LoadParameter() はこれ以前（コンストラクタ）で実行されている
        public void SaveMainWindowParameter()
        {
            // The window is put back to Normal first, so the rectangle stored below comes from a
            // window in its normal state.
            if ((WindowState == WindowState.Minimized) || (WindowState == WindowState.Maximized))
            {
                WindowState = WindowState.Normal;
            }

            ConfigService.cStrage.MainWindowRect = (left: Left, top: Top, width: this.Width, height: this.Height);

            // Parses the number back from the checked item's Name suffix; for example, "Delay500"
            // becomes 500. If no item is checked, DelayTime keeps its previous value; if several
            // were checked, the last one wins.
            foreach (MenuItem item in TrayDelay.Items)
            {
                if (item.IsChecked)
                {
                    ConfigService.cStrage.DelayTime = int.Parse(item.Name.Substring("Delay".Length));
                }
            }

            // Same scheme as the delay menu; for example, "Mask30" becomes MaskPercent 30.
            foreach (MenuItem item in TrayMask.Items)
            {
                if (item.IsChecked)
                {
                    ConfigService.cStrage.MaskPercent = int.Parse(item.Name.Substring("Mask".Length));
                }
            }

            // The history lists are rebuilt in combo order. The handlers below keep the most
            // recently used entry at index 0, so it is saved first.
            ConfigService.cStrage.Foldernames.Clear();
            foreach (string str in ComboFoldername.Items) { ConfigService.cStrage.Foldernames.Add(str); }
            // Casting a null SelectedItem yields null, and that null is stored as is when nothing
            // is selected, for example after the history was cleared.
            ConfigService.cStrage.FoldernameSelectedItem = (string)ComboFoldername.SelectedItem;

            ConfigService.cStrage.FilenameDefs.Clear();
            foreach (string str in ComboFilenameDef.Items) { ConfigService.cStrage.FilenameDefs.Add(str); }
            ConfigService.cStrage.FilenameDefSelectedItem = (string)ComboFilenameDef.SelectedItem;

            ConfigService.cStrage.Extension = (string)ComboExtension.SelectedItem;

            return;
        }

        /// <summary>
        /// Shared by the save button and the save menu. It analyses the current definition (adding
        /// it to history when acceptable), refuses to save unless the analysis fully succeeds,
        /// saves with the format mapped from the extension, and finally analyses again so
        /// TextBoxFilename is recomputed after the file is written.
        /// </summary>
        private async void SaveCapturedImage()
        {
            // editing is false, so a failure moves the caret and shows the error. If another
            // analysis is still running, ExecFilenameDef returns FalureOther, which also ends here
            // with the message box.
            var resultCode = await ExecFilenameDef(ComboFilenameDef.Text, ComboFoldername.Text, false);
            if (resultCode == AnalysisResult.Success || resultCode == AnalysisResult.FalureSerialNum
                                                       || resultCode == AnalysisResult.FalureFolderAccess)
            {
                AddItemToComboFilenameDef();
            }
            if (resultCode != AnalysisResult.Success)
            {
                CustomMsgBox.Show(this, "ファイル名が設定されていません", "EasyScreenRectCapture",
                    MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            StatusMessage.Text = "イメージを保存しています...";
            // ButtonSave is disabled around the call and re-enabled afterwards whether or not the
            // save succeeded.
            ButtonSave.IsEnabled = false;
            // The extension text selects the save format from Extension_SaveFormat, the same map
            // whose keys fill ComboExtension.
            if (ImageService.SaveImage(this, ComboFoldername.Text, TextBoxFilename.Text,
                                  ConfigService.Extension_SaveFormat[ComboExtension.Text]))
            {
                // The current image pattern is recorded only after a successful save; a failed
                // save records nothing.
                ImageService.AddCurrentImagePattern();
            }
            ButtonSave.IsEnabled = true;

            await ExecFilenameDef(ComboFilenameDef.Text, ComboFoldername.Text, false);
        }

        //--- for "tray" menu ---

        private void MakeMenuDelays()
        {
            // Builds one checkable item per DelayTimes entry, in milliseconds. The label is the
            // no-delay text for 0, one decimal of seconds below 1000 (500 gives "0.5"), and
            // otherwise whole seconds by integer division (2500 gives "2").
            TrayDelay.Items.Clear();

            foreach (var delay in ConfigService.DelayTimes)
            {
                string disp;
                if (delay == 0)
                {
                    disp = "遅延なし";
                }
                else if (delay < 1000)
                {
                    disp = ((double)delay / 1000).ToString("F1") + "秒";
                }
                else
                {
                    disp = string.Format("{0}秒", delay / 1000);
                }

                // The Name encodes the millisecond value, such as "Delay500".
                // SaveMainWindowParameter, CheckSelectedDelayItem and MenuDelay_Click all depend
                // on this prefix-plus-number form.
                TrayDelay.Items.Add(new MenuItem
                {
                    Name = string.Format("Delay{0}", delay),
                    Header = disp,
                    IsCheckable = true
                });
            }

            foreach (MenuItem item in TrayDelay.Items)
            {
                item.Click += MenuDelay_Click;
            }
        }

        private void MakeMenuMasks()
        {
            TrayMask.Items.Clear();
            foreach (var maskPercent in ConfigService.MaskPercents)
            {
                // Items are named "Mask" plus the percent and labelled like "30%". The name
                // carries the value that SaveMainWindowParameter, CheckSelectedMaskItem and
                // MenuMask_Click parse back.
                TrayMask.Items.Add(new MenuItem
                {
                    Name = string.Format("Mask{0}", maskPercent),
                    Header = string.Format("{0}%", maskPercent),
                    IsCheckable = true
                });
            }
            foreach (MenuItem item in TrayMask.Items)
            {
                item.Click += MenuMask_Click;
            }
        }

        // 起動時のみ
        public void CheckSelectedDelayItem()
        {
            // Checks only the item whose name matches the stored delay and unchecks all others; if
            // the stored value is not among DelayTimes, no item ends up checked.
            string capName = string.Format("Delay{0}", ConfigService.cStrage.DelayTime);
            foreach (MenuItem item in TrayDelay.Items)
            {
                if (item.Name == capName)
                {
                    item.IsChecked = true;
                }
                else
                {
                    item.IsChecked = false;
                }
            }

            return;
        }

        // 起動時のみ
        public void CheckSelectedMaskItem()
        {
            // Same matching as the delay menu, using the stored MaskPercent and the "Mask" prefix.
            string capName = string.Format("Mask{0}", ConfigService.cStrage.MaskPercent);
            foreach (MenuItem item in TrayMask.Items)
            {
                if (item.Name == capName)
                {
                    item.IsChecked = true;
                }
                else
                {
                    item.IsChecked = false;
                }
            }

            return;
        }

        private void MakeComboFoldernames()
        {
            // With events muted, ComboFoldername_SelectionChanged ignores the selection changes
            // caused by refilling the list.
            Setting.comboEventEnable = false;

            ComboFoldername.Items.Clear();
            foreach (string name in ConfigService.cStrage.Foldernames)
            {
                ComboFoldername.Items.Add(name);
            }
            // string.Copy throws on null, so this relies on ConfigService having a non-null
            // FoldernameSelectedItem, which ValidateParameter ensures. If the value is not among
            // the items, nothing is selected.
            ComboFoldername.SelectedItem = string.Copy(ConfigService.cStrage.FoldernameSelectedItem);

            Setting.comboEventEnable = true;

            return;
        }

        private void MakeComboFilenameDefs()
        {
            // Muted for the same reason as the folder combo, so ComboFilenameDef_SelectionChanged
            // neither reorders history nor analyses while the list is refilled.
            Setting.comboEventEnable = false;

            ComboFilenameDef.Items.Clear();
            foreach (string name in ConfigService.cStrage.FilenameDefs)
            {
                ComboFilenameDef.Items.Add(name);
            }
            ComboFilenameDef.SelectedItem = string.Copy(ConfigService.cStrage.FilenameDefSelectedItem);

            Setting.comboEventEnable = true;

            return;
        }

        private void MakeComboExtensions()
        {
            // UI 制御ではないが一連の動作のため、ここで実施

            ComboExtension.Items.Clear();

            // The items are exactly the keys of Extension_SaveFormat, so every selectable
            // extension has a save format for SaveCapturedImage. comboEventEnable is not toggled
            // here; ComboExtension_SelectionChanged returns early while TextBoxFilename is blank.
            foreach (var str in ConfigService.Extension_SaveFormat.Keys)
            {
                ComboExtension.Items.Add(str);
            }
            ComboExtension.SelectedItem = string.Copy(ConfigService.cStrage.Extension);

            return;
        }

        // メインパネルの UI 操作
        public void SetAbility_UICaptureWithRect(bool enableCaptureWithRect)
        {
            MenuCaptureWithRect.IsEnabled = enableCaptureWithRect;
        }

        // メインパネルの UI 操作
        public void SetAbility_UIReCapture(bool enableReCapture)
        {
            // The button and the menu entry for recapture are always switched together.
            ButtonReCapture.IsEnabled = enableReCapture;
            MenuReCapture.IsEnabled = enableReCapture;
        }

        // メインパネルの UI 操作
        public void SetAbility_UITransform()
        {
            // Transforming requires an edited bitmap; without one, both the tray and the menu
            // entries are disabled.
            if (ImageService.confirmedBitmapEdit2 == null)
            {
                TrayTransform.IsEnabled = false;
                MenuTransform.IsEnabled = false;
            }
            else
            {
                TrayTransform.IsEnabled = true;
                MenuTransform.IsEnabled = true;
            }

            return;
        }

        // メインパネルの UI 操作
        public void SetAbility_UISave()
        {
            if (ImageService.confirmedBitmapEdit2 == null)
            {
                ButtonSave.IsEnabled = false;
                MenuSave.IsEnabled = false;
            }
            else
            {
                ButtonSave.IsEnabled = true;
                MenuSave.IsEnabled = true;
            }

            return;
        }

        // メインパネルの UI 操作
        public void ChangeAbilityWhenTransform(bool enableFlag)
        {
            // ImageTransform calls this with false before opening the transform window. A later
            // call with true restores the panel from the state saved by the false call, so the two
            // must come in that order.
            MainMenu.IsEnabled = enableFlag;
            ChangeMainPanelAbility(enableFlag);
            ComboFoldername.IsEnabled = enableFlag;
            ButtonSaveFolderPick.IsEnabled = enableFlag;
            ButtonSaveFolderBrowse.IsEnabled = enableFlag;
            ComboFilenameDef.IsEnabled = enableFlag;
            ComboExtension.IsEnabled = enableFlag;

            return;
        }

        private void ChangeMainPanelAbility(bool enableFlag)
        {
            // On true, the seven enabled states saved by the false branch are restored. Both
            // tuples list the controls in the same order, which must be kept in step. If true
            // arrives without an earlier false, whatever MainPanelAbilities holds is applied.
            if (enableFlag)
            {
                (ButtonSelectRect.IsEnabled,
                 ButtonReCapture.IsEnabled,
                 TrayDelay.IsEnabled,
                 TrayMask.IsEnabled,
                 TrayOption.IsEnabled,
                 TrayTransform.IsEnabled,
                 ButtonSave.IsEnabled) = Setting.MainPanelAbilities;
            }
            else
            {
                // Saves the current states, then disables everything except TrayTransform, which
                // stays enabled; ImageTransform then only restores and focuses the open transform
                // window.
                Setting.MainPanelAbilities = (
                    ButtonSelectRect.IsEnabled,
                    ButtonReCapture.IsEnabled,
                    TrayDelay.IsEnabled,
                    TrayMask.IsEnabled,
                    TrayOption.IsEnabled,
                    TrayTransform.IsEnabled,
                    ButtonSave.IsEnabled
                 );

                (ButtonSelectRect.IsEnabled,
                 ButtonReCapture.IsEnabled,
                 TrayDelay.IsEnabled,
                 TrayMask.IsEnabled,
                 TrayOption.IsEnabled,
                 TrayTransform.IsEnabled,
                 ButtonSave.IsEnabled) = (false, false, false, false, false, true, false);
            }

            return;
        }

        //------ buttons -------

        private void ButtonSelectRect_Click(object sender, RoutedEventArgs e)
        {
            // While a delayed capture counts down, this button does nothing.
            if (Setting.waitForDelayTimer) { return; }

            // Shift chooses NewWithRect only while MenuCaptureWithRect is enabled; every other
            // case starts NewWithoutRect.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                if (MenuCaptureWithRect.IsEnabled)
                {
                    CaptureStart(CaptureMode.NewWithRect);
                }
                else
                {
                    CaptureStart(CaptureMode.NewWithoutRect);
                }
            }
            else
            {
                CaptureStart(CaptureMode.NewWithoutRect);
            }
        }

        private void ButtonReCapture_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            // Undo mode skips the delay countdown in CaptureStart.
            CaptureStart(CaptureMode.Undo);
        }

        //--- for キャプチャ操作 ---
        // 「後勝ち」になるので、前のが動作中であったとしても止めずに、上書きする

        private async void CaptureStart(CaptureMode captureMode)
        {
            // When minimizing is configured, the usage window is minimized too, and its previous
            // state is kept in Setting.usageWindowState.
            if (ConfigService.cStrage.MinimizeWindowChecked)
            {
                WindowState = WindowState.Minimized;

                if (Setting.usageWindow != null)
                {
                    Setting.usageWindowState = Setting.usageWindow.WindowState;
                    Setting.usageWindow.WindowState = WindowState.Minimized;
                }
            }

            // Only new captures wait for the delay. The wait is split as DelayTime minus 100 ms,
            // then the status is cleared, then 100 ms more; for example, 3000 gives 2900 plus 100.
            if (captureMode == CaptureMode.NewWithoutRect || captureMode == CaptureMode.NewWithRect)
            {
                if (ConfigService.cStrage.DelayTime > 0)
                {
                    // While this flag is set, nearly every command handler returns at once. It is
                    // cleared before the overlay is created.
                    Setting.waitForDelayTimer = true;
                    StatusMessage.Text = "遅延タイマー作動中...";

                    // StatusMessage の動作を確実にするため時間をずらす
                    await Task.Delay(ConfigService.cStrage.DelayTime - 100);
                    StatusMessage.Text = "";
                    await Task.Delay(100);
                    Setting.waitForDelayTimer = false;
                }
            }

            try
            {
                // If the constructor throws, screenWindow still refers to the previous overlay; if
                // Show throws, it refers to the new one. Whichever it holds has Topmost cleared
                // before the exception is rethrown.
                screenWindow = new ScreenWindow(this, captureMode);
                screenWindow.Show();
            }
            catch (Exception ex)
            {
                if (screenWindow != null)
                {
                    screenWindow.Topmost = false;
                }
                throw ex;
            }
        }

        /// <summary>
        /// menuEventEnable blocks reentry while check states are changed below.
        /// </summary>
        private void MenuDelay_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }
            if (!Setting.menuEventEnable) { return; }

            Setting.menuEventEnable = false;

            MenuItem selectedItem = (MenuItem)sender;

            // Unchecking all items and then checking the sender makes the items act as a single
            // choice, and the clicked item stays checked even if it was already checked.
            foreach (MenuItem item in TrayDelay.Items)
            {
                item.IsChecked = false;
            }

            selectedItem.IsChecked = true;
            // The new delay takes effect for the next capture through cStrage; it is saved to disk
            // only when the window closes.
            ConfigService.cStrage.DelayTime = int.Parse(selectedItem.Name.Substring("Delay".Length));

            Setting.menuEventEnable = true;
        }

        private void MenuMask_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }
            if (!Setting.menuEventEnable) { return; }

            Setting.menuEventEnable = false;

            MenuItem selectedItem = (MenuItem)sender;

            foreach (MenuItem item in TrayMask.Items)
            {
                item.IsChecked = false;
            }

            selectedItem.IsChecked = true;
            // The mask percent is parsed from the item name, as for the delay.
            ConfigService.cStrage.MaskPercent = int.Parse(selectedItem.Name.Substring("Mask".Length));

            Setting.menuEventEnable = true;
        }

        private void TrayOption_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            var optionWindow = new OptionWindow(this);
            optionWindow.ShowDialog();
        }

        private void TrayTransform_Click(object sender, RoutedEventArgs e)
        {
            ImageTransform();
        }

        /// <summary>
        /// Only one transform window exists at a time. A second request restores and focuses the
        /// existing window instead of creating another.
        /// </summary>
        private void ImageTransform()
        {
            if (Setting.waitForDelayTimer) { return; }

            if (Setting.transformWindow == null)
            {
                // The main panel is locked before the transform window is shown, with
                // TrayTransform left enabled.
                ChangeAbilityWhenTransform(false);
                Setting.transformWindow = new TransformWindow(this);
                Setting.transformWindow.Show();
            }
            else
            {
                if (Setting.transformWindow.WindowState == WindowState.Minimized)
                {
                    Setting.transformWindow.WindowState = WindowState.Normal;
                }
                Setting.transformWindow.Focus();
            }
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            SaveCapturedImage();
        }

        //--- for メニュー ---

        private void MenuSave_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            SaveCapturedImage();
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            // Close raises Window_Closing, so the unsaved-image prompt and settings saving apply
            // to this exit path as well.
            Close();
        }

        private void MenuTransform_Click(object sender, RoutedEventArgs e)
        {
            ImageTransform();
        }

        private void MenuCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            ImageService.CopyImageToClipboard();
        }

        private void MenuCapture_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            CaptureStart(CaptureMode.NewWithoutRect);
        }

        private void MenuCaptureWithRect_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            CaptureStart(CaptureMode.NewWithRect);
        }

        private void MenuReCapture_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            CaptureStart(CaptureMode.Undo);
        }

        /// <summary>
        /// Captures the whole screen without an overlay. It does not set waitForDelayTimer, so
        /// other commands stay usable during its wait.
        /// </summary>
        private async void MenuCaptureAll_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            if (ConfigService.cStrage.MinimizeWindowChecked)
            {
                WindowState = WindowState.Minimized;
            }

            // The full DelayTime is awaited here; 0 continues at once.
            await Task.Delay(ConfigService.cStrage.DelayTime);

            ImageService.StoreScreenBitmap();                // 画面全体のキャプチャ（undo のため格納）
            // The stored full-screen bitmap becomes the confirmed image, which is then copied to
            // the clipboard when configured and drawn in the main window.
            ImageService.StoredScreenBitmapToConfirmedBitmap();

            if (ConfigService.cStrage.CopyToClipboardChecked)
            {
                ImageService.CopyImageToClipboard();
            }

            ViewService.ReDrawMainWindowWithImage(this);

            // The previous rectangle is reset to empty points and SquareSide.None, in step with
            // disabling capture-with-rectangle and recapture.
            ViewService.prevStartPoint = new Point(0, 0);
            ViewService.prevEndPoint = new Point(0, 0);
            ViewService.prevSquareSide = SquareSide.None;
            SetAbility_UICaptureWithRect(false);
            SetAbility_UIReCapture(false);

            StatusImageSize.Text = ViewService.GetCaptureRectSizeText();

            // The window is restored and activated even if it was not minimized.
            WindowState = WindowState.Normal;
            Activate();
        }

        private void MenuScreenInfo_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            var scrInfoWindow = new ScrInfoWindow(this);
            scrInfoWindow.ShowDialog();
        }

        private void MenuOption_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            var optionWindow = new OptionWindow(this);
            optionWindow.ShowDialog();
        }

        private void MenuDeleteAllFoldernameHistory_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            // Unlike clearing definitions, clearing folder history does not run an analysis
            // afterwards.
            DeleteAllFoldernameHistory();
        }

        private void DeleteAllFoldernameHistory()
        {
            if (ComboFoldername.Items.Count == 0)
            {
                CustomMsgBox.Show(this, "保存フォルダー名の履歴がありません。", "EasyScreenRectCapture", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (CustomMsgBox.Show(this, "保存フォルダー名の履歴をすべて削除します。よろしいですか？", "EasyScreenRectCapture", MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.OK)
            {
                // With events muted, clearing the list and setting SelectedIndex to -1 leaves no
                // selection. The empty history is saved when the window closes.
                Setting.comboEventEnable = false;
                ComboFoldername.Items.Clear();
                ComboFoldername.SelectedIndex = -1;
                Setting.comboEventEnable = true;
            }
        }

        private async void MenuDeleteAllFilenameDefHistory_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            // The analysis runs even if the user cancelled or the history was already empty; it
            // uses whatever text remains in the combo.
            DeleteAllFilenameDefHistory();
            await ExecFilenameDef(ComboFilenameDef.Text, ComboFoldername.Text, false);
        }

        private void DeleteAllFilenameDefHistory()
        {
            if (ComboFilenameDef.Items.Count == 0)
            {
                CustomMsgBox.Show(this, "ファイル名定義の履歴がありません。", "EasyScreenRectCapture", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (CustomMsgBox.Show(this, "ファイル名定義の履歴をすべて削除します。よろしいですか？", "EasyScreenRectCapture", MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.OK)
            {
                // Muted, so removing every item does not trigger
                // ComboFilenameDef_SelectionChanged.
                Setting.comboEventEnable = false;
                ComboFilenameDef.Items.Clear();
                ComboFilenameDef.SelectedIndex = -1;
                Setting.comboEventEnable = true;
            }
        }

        private void Usage_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }
            // Only one usage window is created. Later clicks restore it to Normal, even if it was
            // maximized, and activate it.
            if (Setting.usageWindow == null)
            {
                // The wait cursor is set here and is not reset in this method; the usage window
                // clears it once loaded.
                Mouse.OverrideCursor = Cursors.Wait;
                Setting.usageWindow = new UsageWindow();
                Setting.usageWindow.Show();
            }
            else
            {
                Setting.usageWindow.WindowState = WindowState.Normal;
                Setting.usageWindow.Activate();
            }
        }

        private void ApplicationPath_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            try
            {
                // このアプリケーションのパスを取得
                string appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EasyScreenRectCapture.exe");

                if (!File.Exists(appPath))
                {
                    CustomMsgBox.Show(this, "EasyScreenRectCaptureのパスが見つかりません。", "EasyScreenRectCapture", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                CustomMsgBox.Show(this, "このアプリケーションの場所：\n\n" + appPath, "EasyScreenRectCapture", MessageBoxButton.OK, MessageBoxImage.None);
            }
            catch (Exception ex)
            {
                CustomMsgBox.Show(this, "EasyScreenRectCaptureのパスが見つかりません。\n\n" + ex.Message, "EasyScreenRectCapture", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void Version_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            var versionWindow = new VersionWindow();
            // Setting Owner keeps the modal version dialog above this window.
            versionWindow.Owner = this;
            versionWindow.ShowDialog();
        }

        //--- 保存フォルダー名 ---

        private void ComboFoldername_Loaded(object sender, RoutedEventArgs e)
        {
            // < コンテキストメニュー >
            // (1) 保存フォルダー名を削除 (Delete)

            var visual = ViewService.GetChildVisual<TextBox>(ComboFoldername);
            // The editable TextBox is found in the combo's visual tree. It gets a context menu
            // with one delete item and a Delete-key handler. If it is not found, only a plain
            // message is shown and no custom menu or key handler is installed.
            if (visual != null)
            {
                var textBox = (TextBox)visual;

                var contextMenu = new ContextMenu();
                contextMenu.Opened += ComboFoldernameContextMenu_Opened;

                var contectMenuDeleteFoldername = new MenuItem { Header = "フォルダー名を削除　(Delete)" };
                contectMenuDeleteFoldername.Click += ContextMenuDeleteFoldername_Click;
                contextMenu.Items.Add(contectMenuDeleteFoldername);

                textBox.ContextMenu = contextMenu;
                textBox.KeyUp += ComboFoldernameText_KeyUp;
            }
            else
            {
                MessageBox.Show("保存フォルダーのコンテキストメニューが取得できない");
            }
        }

        /// <summary>
        /// Moves the chosen folder to the top of history (most recent first) and re-analyses.
        /// comboEventEnable stays false across the awaited analysis, so definition text changes are
        /// not analysed until it finishes.
        /// </summary>
        private async void ComboFoldername_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Typed text that matches no history entry leaves nothing selected.
            if (ComboFoldername.SelectedItem == null) { return; }
            if (!Setting.comboEventEnable) { return; }
            Setting.comboEventEnable = false;

            // The string is copied before Remove, because removing the selected item clears
            // SelectedItem. The Remove and Insert raise SelectionChanged again, and those nested
            // calls return because of the flag.
            var foldername = string.Copy((string)ComboFoldername.SelectedItem);
            ComboFoldername.Items.Remove(ComboFoldername.SelectedItem);
            ComboFoldername.Items.Insert(0, foldername);

            ComboFoldername.SelectedIndex = 0;

            await ExecFilenameDef(ComboFilenameDef.Text, ComboFoldername.Text, false);

            Setting.comboEventEnable = true;
        }

        private void ComboFoldernameText_KeyUp(object sender, KeyEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            // Delete in the folder text removes the selected history entry after confirmation.
            if (e.Key == Key.Delete)
            {
                DeleteFoldername();
            }
        }

        /// <summary>
        /// Items[0] is the delete entry created in ComboFoldername_Loaded. It is disabled during a
        /// countdown or when the history is empty.
        /// </summary>
        private void ComboFoldernameContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // ここでコンテキストメニューのアイテムの有効状態を操作する
            if (Setting.waitForDelayTimer)
            {
                ((MenuItem)((ContextMenu)sender).Items[0]).IsEnabled = false;
                return;
            }

            if (ComboFoldername.Items.Count == 0)
            {
                ((MenuItem)((ContextMenu)sender).Items[0]).IsEnabled = false;
                return;
            }

            ((MenuItem)((ContextMenu)sender).Items[0]).IsEnabled = true;
        }

        private void ContextMenuDeleteFoldername_Click(object sender, RoutedEventArgs e)
        {
            DeleteFoldername();
        }

        /// <summary>
        /// Requires a selected entry. After removal the first remaining entry is selected with
        /// events muted, so no analysis runs.
        /// </summary>
        private void DeleteFoldername()
        {
            if (ComboFoldername.Items.Count == 0)
            {
                return;
            }

            if (ComboFoldername.SelectedIndex < 0)
            {
                return;
            }

            // ComboFoldername.Text is the selected entry's text, and that entry is the one
            // removed.
            if (CustomMsgBox.Show(this, "フォルダー名 \"" + ComboFoldername.Text + "\"\n\nをリストから削除します。よろしいですか？",
                "EasyScreenRectCapture", MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.OK)
            {
                Setting.comboEventEnable = false;

                ComboFoldername.Items.RemoveAt(ComboFoldername.SelectedIndex);
                if (ComboFoldername.Items.Count > 0)
                {
                    ComboFoldername.SelectedIndex = 0;
                }
                Setting.comboEventEnable = true;
            }
        }

        private async void ButtonSaveFolderPick_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            // The picker starts from the current folder. An empty result, such as a cancelled
            // dialog, or the same folder ends here without changes.
            var folderPath = FolderPickService.PickFolder(ComboFoldername.Text);
            if (folderPath == "") { return; }
            if (folderPath == ComboFoldername.Text) { return; }

            // ここでも Analysis を実行し、UI で編集中をエラーと解釈してしまうのを事前に防ぐ

            Setting.comboEventEnable = false;

            // An existing entry is moved rather than duplicated, so each path appears only once.
            if (ComboFoldername.Items.Contains(folderPath))
            {
                ComboFoldername.Items.Remove(folderPath);
            }
            ComboFoldername.Items.Insert(0, folderPath);

            ComboFoldername.SelectedIndex = 0;

            // Trims the oldest entry; for example, with a maximum of 10, an 11th item is removed
            // from index 10.
            if (ComboFoldername.Items.Count > ConfigService.foldernameMaxCount)
            {
                ComboFoldername.Items.RemoveAt(ConfigService.foldernameMaxCount);
            }

            await ExecFilenameDef(ComboFilenameDef.Text, ComboFoldername.Text, false);

            Setting.comboEventEnable = true;
        }

        private void ButtonSaveFolderBrowse_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            // Opens the folder using the current folder text and the current file name.
            FolderOpenService.OpenFolder(this, ComboFoldername.Text, TextBoxFilename.Text);
        }

        //--- 保存ファイル名定義 ---

        private void ComboFilenameDef_Loaded(object sender, RoutedEventArgs e)
        {
            // < コンテキストメニュー >
            // (1) 定義を検証　(Enter)
            //
            // (2) 定義を削除　(Delete)
            //
            // (3) 切り取り　(Ctrl+X)
            // (4) コピー　　(Ctrl+C)
            // (5) 貼り付け　(Ctrl+V)
            //
            // (6) 連番を追加
            //      [n;1..]
            //      [nn;1..]
            //      [nnn;1..]
            //
            // (7) 年月日を追加
            //    [yyyy]年[MM]月[dd]日
            //    [yyyy]-[MM]-[dd]
            //    [yyyy]__[MM]__[dd]

            var visual = ViewService.GetChildVisual<TextBox>(ComboFilenameDef);
            if (visual != null)
            {
                // Kept in a field, because later handlers edit this text box directly.
                filenameDefTextBox = (TextBox)visual;

                var contextMenu = new ContextMenu();

                contextMenu.Opened += ComboFilenameDefContextMenu_Opened;

                var contectMenuExecFilenameDef = new MenuItem { Header = "定義を検証　(Enter)" };
                contectMenuExecFilenameDef.Click += ContextMenuExecFilenameDef_Click;

                var contectMenuDeleteFilenameDef = new MenuItem { Header = "定義を削除　(Delete)" };
                contectMenuDeleteFilenameDef.Click += ContextMenuDeleteFilenameDef_Click;

                var contectMenuCutOrdinal = new MenuItem { Header = "切り取り　(Ctrl+X)" };
                contectMenuCutOrdinal.Click += ContextMenuCutOrdinal_Click;

                var contectMenuCopyOrdinal = new MenuItem { Header = "コピー　　(Ctrl+C)" };
                contectMenuCopyOrdinal.Click += ContextMenuCopyOrdinal_Click;

                var contectMenuPasteOrdinal = new MenuItem { Header = "貼り付け　(Ctrl+V)" };
                contectMenuPasteOrdinal.Click += ContextMenuPasteOrdinal_Click;

                var contectMenuSerealNum1 = new MenuItem { Header = "[n;1..]" };
                contectMenuSerealNum1.Click += ContextMenuSerealNum1_Click;

                var contectMenuSerealNum2 = new MenuItem { Header = "[nn;1..]" };
                contectMenuSerealNum2.Click += ContextMenuSerealNum2_Click;

                var contectMenuSerealNum3 = new MenuItem { Header = "[nnn;1..]" };
                contectMenuSerealNum3.Click += ContextMenuSerealNum3_Click;

                var contectMenuSerealNum = new MenuItem { Header = "連番を追加" };
                contectMenuSerealNum.Items.Add(contectMenuSerealNum1);
                contectMenuSerealNum.Items.Add(contectMenuSerealNum2);
                contectMenuSerealNum.Items.Add(contectMenuSerealNum3);

                var contectMenuDate1 = new MenuItem { Header = "[yyyy]年[MM]月[dd]日" };
                contectMenuDate1.Click += ContextMenuDate1_Click;

                var contectMenuDate2 = new MenuItem { Header = "[yyyy]-[MM]-[dd]" };
                contectMenuDate2.Click += ContextMenuDate2_Click;

                var contectMenuDate3 = new MenuItem { Header = "[yyyy]__[MM]__[dd]" };
                contectMenuDate3.Click += ContextMenuDate3_Click;

                var contectMenuDate = new MenuItem { Header = "年月日を追加" };
                contectMenuDate.Items.Add(contectMenuDate1);
                contectMenuDate.Items.Add(contectMenuDate2);
                contectMenuDate.Items.Add(contectMenuDate3);

                // The top-level order is fixed: 0 validate, 1 separator, 2 delete, 3 separator, 4
                // cut, 5 copy, 6 paste, 7 separator, 8 serial number submenu, 9 date submenu.
                // ComboFilenameDefContextMenu_Opened addresses items by these indices, so
                // inserting an item shifts them.
                contextMenu.Items.Add(contectMenuExecFilenameDef);
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(contectMenuDeleteFilenameDef);
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(contectMenuCutOrdinal);
                contextMenu.Items.Add(contectMenuCopyOrdinal);
                contextMenu.Items.Add(contectMenuPasteOrdinal);
                contextMenu.Items.Add(new Separator());
                contextMenu.Items.Add(contectMenuSerealNum);
                contextMenu.Items.Add(contectMenuDate);

                filenameDefTextBox.ContextMenu = contextMenu;
                filenameDefTextBox.KeyUp += ComboFilenameDefText_KeyUp;
                // TextChanged drives live analysis with editing set to true, and MaxLength limits
                // a definition to 256 characters.
                filenameDefTextBox.TextChanged += ComboFilenameDefText_TextChanged;
                filenameDefTextBox.MaxLength = 256;
            }
            else
            {
                MessageBox.Show("ファイル名定義のテキストボックス領域が取得できない");
            }
        }

        /// <summary>
        /// Does nothing until ComboFilenameDef_Loaded has found the text box. A picked entry is
        /// moved to index 0 with events muted, so the TextChanged from the new selection is ignored
        /// and only the explicit analysis below runs.
        /// </summary>
        private async void ComboFilenameDef_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (filenameDefTextBox == null)
            {
                return;
            }

            if (ComboFilenameDef.SelectedItem != null)
            {
                if (!Setting.comboEventEnable) { return; }

                Setting.comboEventEnable = false;

                if (ComboFilenameDef.SelectedItem != null)
                {
                    // The value is copied before Remove, which would otherwise clear SelectedItem.
                    var selectedItem = string.Copy((string)ComboFilenameDef.SelectedItem);
                    ComboFilenameDef.Items.Remove(ComboFilenameDef.SelectedItem);
                    ComboFilenameDef.Items.Insert(0, selectedItem);
                    ComboFilenameDef.SelectedIndex = 0;
                }
                Setting.comboEventEnable = true;

                // Events are re-enabled before awaiting here, so text edited during this analysis
                // starts further ExecFilenameDef calls, which merge through latestFilenameDef.
                await ExecFilenameDef(filenameDefTextBox.Text, ComboFoldername.Text, false);
            }
        }

        private async void ComboFilenameDefText_KeyUp(object sender, KeyEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            // Enter forces an analysis that shows errors. Delete removes the history entry after
            // confirmation and then analyses what remains in the text.
            if (e.Key == Key.Return)
            {
                await ExecFilenameDef(ComboFilenameDef.Text, ComboFoldername.Text, false);
            }
            else if (e.Key == Key.Delete)
            {
                DeleteFilenameDef();
                await ExecFilenameDef(ComboFilenameDef.Text, ComboFoldername.Text, false);
            }
        }

        private async void ComboFilenameDefText_TextChanged(object sender, EventArgs e)
        {
            if (!Setting.comboEventEnable) { return; }

            // editing is true, so a failure while typing clears the file name but shows no error
            // and leaves the caret where it is.
            await ExecFilenameDef(filenameDefTextBox.Text, ComboFoldername.Text, true);
        }

        /// <summary>
        /// Indices follow the order built in ComboFilenameDef_Loaded. A countdown disables
        /// validate, delete, cut, copy and paste, while the two submenus stay enabled. Otherwise
        /// delete needs history, cut and copy need a selection, and paste needs text on the
        /// clipboard.
        /// </summary>
        private void ComboFilenameDefContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // ここでコンテキストメニューのアイテムの有効状態を操作する
            if (Setting.waitForDelayTimer)
            {
                ((MenuItem)((ContextMenu)sender).Items[0]).IsEnabled = false;
                ((MenuItem)((ContextMenu)sender).Items[2]).IsEnabled = false;
                ((MenuItem)((ContextMenu)sender).Items[4]).IsEnabled = false;
                ((MenuItem)((ContextMenu)sender).Items[5]).IsEnabled = false;
                ((MenuItem)((ContextMenu)sender).Items[6]).IsEnabled = false;
                return;
            }

            ((MenuItem)((ContextMenu)sender).Items[0]).IsEnabled = true;
            ((MenuItem)((ContextMenu)sender).Items[2]).IsEnabled = true;
            ((MenuItem)((ContextMenu)sender).Items[4]).IsEnabled = true;
            ((MenuItem)((ContextMenu)sender).Items[5]).IsEnabled = true;
            ((MenuItem)((ContextMenu)sender).Items[6]).IsEnabled = true;

            if (ComboFilenameDef.Items.Count == 0)
            {
                ((MenuItem)((ContextMenu)sender).Items[2]).IsEnabled = false;
            }
            if (filenameDefTextBox.SelectedText == "")
            {
                ((MenuItem)((ContextMenu)sender).Items[4]).IsEnabled = false;    // Cut
                ((MenuItem)((ContextMenu)sender).Items[5]).IsEnabled = false;    // Copy
            }
            if (!Clipboard.ContainsText())
            {
                ((MenuItem)((ContextMenu)sender).Items[6]).IsEnabled = false;
            }
        }

        // for visibility:Visible.
        private async void ContextMenuExecFilenameDef_Click(object sender, RoutedEventArgs e)
        {
            if (Setting.waitForDelayTimer) { return; }

            // A definition analysed acceptably from this menu is also recorded at the top of
            // history.
            var resultCode = await ExecFilenameDef(ComboFilenameDef.Text, ComboFoldername.Text, false);
            if (resultCode == AnalysisResult.Success || resultCode == AnalysisResult.FalureSerialNum
                                                     || resultCode == AnalysisResult.FalureFolderAccess)
            {
                AddItemToComboFilenameDef();
            }
        }

        // for visibility:Collapsed.
        // (ユーザーに対しては隠蔽されているので、コンテキストメニューからの呼出には対応しない)
        private async Task<AnalysisResult> ExecFilenameDef(string filenameDef, string foldername, bool editing)
        {
            // latestFilenameDef is updated before the busy check, so a call that returns early
            // still passes its text to the running call. For example, typing "a", "ab", "abc"
            // quickly: the first call analyses "a", while the next two only update latest and
            // return FalureOther. The first call then sees "a" differs from "abc", waits 300 ms
            // and analyses "abc"; with no further typing it shows that result. Folder and editing
            // stay those of the first call.
            DefineService.latestFilenameDef = string.Copy(filenameDef);

            // analysing is a shared static flag; Window_Loaded and Window_Closing call Analyse
            // directly and never set it.
            if (DefineService.analysing)
            {
                return AnalysisResult.FalureOther;
            }

            DefineService.analysing = true;

            StatusMessage.Text = "ファイル名を作成中。しばらくお待ちください...";

            (AnalysisResult resultCode, int errIndex, string errorMessage, string filename) results;

            while (true)
            {
                // これが曲者。まれにハングる
                results = await Task.Run(() =>
                    DefineService.Analyse(filenameDef, foldername)
                );

                // A blank definition is still analysed once, then clears the file name and status,
                // releases the flag and returns FalureOther.
                if (string.IsNullOrWhiteSpace(filenameDef))
                {
                    TextBoxFilename.Text = "";
                    StatusMessage.Text = "";
                    DefineService.analysing = false;
                    return AnalysisResult.FalureOther;
                }

                // The loop ends only when no newer text arrived while the last analysis ran;
                // otherwise it pauses 300 ms and analyses the newest text.
                if (filenameDef == DefineService.latestFilenameDef)
                {
                    break;
                }
                filenameDef = DefineService.latestFilenameDef;

                await Task.Delay(300);
            }

            var resultCode = results.resultCode;
            var errIndex = results.errIndex;
            var errorMessage = results.errorMessage;
            var filename = results.filename;

            // The result belongs to the text finally analysed, which is the latest one, so
            // errIndex applies to the definition now in the box.
            if (resultCode == AnalysisResult.Success)
            {
                TextBoxFilename.Text = filename + ComboExtension.Text;
                StatusMessage.Text = "";
            }
            else
            {
                TextBoxFilename.Text = "";
                // Only non-editing calls put the caret at errIndex and show the message; while
                // typing, the status is simply cleared.
                if (!editing)
                {
                    if (filenameDefTextBox != null)
                    {
                        filenameDefTextBox.SelectionStart = errIndex;
                        filenameDefTextBox.SelectionLength = 0;
                    }
                    StatusMessage.Text = errorMessage;
                }
                else
                {
                    StatusMessage.Text = "";
                }
            }

            DefineService.analysing = false;
            return resultCode;
        }

        /// <summary>
        /// Puts the current definition at the top of history. An entry already at index 0 is left
        /// alone, an existing entry elsewhere is moved, and a new one is inserted. The list is
        /// trimmed with the same foldernameMaxCount limit as the folder list, and events are muted
        /// so the reordering triggers no analysis.
        /// </summary>
        private void AddItemToComboFilenameDef()
        {
            Setting.comboEventEnable = false;

            // The text is copied first, because Remove and Insert change the selection and with it
            // the combo's Text.
            var definition = string.Copy(ComboFilenameDef.Text);

            // ここでは何がなんでもくっつける
            if (ComboFilenameDef.Items.Contains(definition))
            {
                if (ComboFilenameDef.SelectedIndex != 0)
                {
                    ComboFilenameDef.Items.Remove(definition);
                    ComboFilenameDef.Items.Insert(0, definition);
                    ComboFilenameDef.SelectedIndex = 0;
                }
            }
            else
            {
                ComboFilenameDef.Items.Insert(0, definition);
                ComboFilenameDef.SelectedIndex = 0;
            }

            if (ComboFilenameDef.Items.Count > ConfigService.foldernameMaxCount)
            {
                ComboFilenameDef.Items.RemoveAt(ConfigService.foldernameMaxCount);
            }

            Setting.comboEventEnable = true;
        }

        // for visibility:Visible.
        private async void ContextMenuDeleteFilenameDef_Click(object sender, RoutedEventArgs e)
        {
            DeleteFilenameDef();
            await ExecFilenameDef(ComboFilenameDef.Text, ComboFoldername.Text, false);
        }

        private void DeleteFilenameDef()
        {
            if (ComboFilenameDef.Items.Count == 0)
            {
                return;
            }

            // Only text equal to a history entry can be deleted. Backslashes are doubled in the
            // text shown in the messages.
            if (!ComboFilenameDef.Items.Contains(filenameDefTextBox.Text))
            {
                CustomMsgBox.Show(this, "定義 \"" + filenameDefTextBox.Text.Replace(@"\", @"\\") + "\"\n\n" +
                    "は履歴に存在しないので、削除できません。", "EasyScreenRectCapture", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            if (CustomMsgBox.Show(this, "定義 \"" + filenameDefTextBox.Text.Replace(@"\", @"\\") + "\"\n\nをリストから削除します。よろしいですか？",
                "EasyScreenRectCapture", MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.OK)
            {
                Setting.comboEventEnable = false;

                // Removes the entry at SelectedIndex, then selects the new first entry with events
                // muted.
                ComboFilenameDef.Items.RemoveAt(ComboFilenameDef.SelectedIndex);

                if (ComboFilenameDef.Items.Count > 0)
                {
                    ComboFilenameDef.SelectedIndex = 0;
                }

                Setting.comboEventEnable = true;
            }
        }

        private void ContextMenuCutOrdinal_Click(object sender, RoutedEventArgs e)
        {
            // Cut and paste change the text and so raise TextChanged, which starts a live
            // analysis.
            filenameDefTextBox.Cut();
        }

        private void ContextMenuCopyOrdinal_Click(object sender, RoutedEventArgs e)
        {
            filenameDefTextBox.Copy();
        }

        private void ContextMenuPasteOrdinal_Click(object sender, RoutedEventArgs e)
        {
            filenameDefTextBox.Paste();
        }

        private void ContextMenuSerealNum1_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the selection with the template, which then becomes the selection. Adding
            // its length moves the caret to its end; for example, a caret at 4 with "[n;1..]" (7
            // characters) ends at 11.
            filenameDefTextBox.SelectedText = "[n;1..]";
            filenameDefTextBox.SelectionStart += filenameDefTextBox.SelectionLength;
            filenameDefTextBox.SelectionLength = 0;
        }

        private void ContextMenuSerealNum2_Click(object sender, RoutedEventArgs e)
        {
            // Same insertion pattern; the 8-character template leaves the caret 8 places later.
            filenameDefTextBox.SelectedText = "[nn;1..]";
            filenameDefTextBox.SelectionStart += filenameDefTextBox.SelectionLength;
            filenameDefTextBox.SelectionLength = 0;
        }

        private void ContextMenuSerealNum3_Click(object sender, RoutedEventArgs e)
        {
            // Same insertion pattern; the 9-character template leaves the caret 9 places later.
            filenameDefTextBox.SelectedText = "[nnn;1..]";
            filenameDefTextBox.SelectionStart += filenameDefTextBox.SelectionLength;
            filenameDefTextBox.SelectionLength = 0;
        }

        private void ContextMenuDate1_Click(object sender, RoutedEventArgs e)
        {
            // Same insertion pattern as the serial number items, with a date template.
            filenameDefTextBox.SelectedText = "[yyyy]年[MM]月[dd]日";
            filenameDefTextBox.SelectionStart += filenameDefTextBox.SelectionLength;
            filenameDefTextBox.SelectionLength = 0;
        }

        private void ContextMenuDate2_Click(object sender, RoutedEventArgs e)
        {
            filenameDefTextBox.SelectedText = "[yyyy]-[MM]-[dd]";
            filenameDefTextBox.SelectionStart += filenameDefTextBox.SelectionLength;
            filenameDefTextBox.SelectionLength = 0;
        }

        private void ContextMenuDate3_Click(object sender, RoutedEventArgs e)
        {
            filenameDefTextBox.SelectedText = "[yyyy]_[MM]_[dd]";
            filenameDefTextBox.SelectionStart += filenameDefTextBox.SelectionLength;
            filenameDefTextBox.SelectionLength = 0;
        }

        //----------

        private void ComboExtension_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while the combo field is still null or no file name is shown.
            if (ComboExtension == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(TextBoxFilename.Text))
            {
                return;
            }
            // Everything from the last '.' is replaced with the new extension; for example,
            // "shot_001.png" with ".jpg" selected becomes "shot_001.jpg". A name without '.' is
            // left unchanged.
            int i = TextBoxFilename.Text.LastIndexOf('.');
            if (i < 0)
            {
                return;
            }

            TextBoxFilename.Text = TextBoxFilename.Text.Substring(0, i) + (string)ComboExtension.SelectedItem;

            return;
        }

        //--- status bar
        // 常時表示するとステータスメッセージが消えてからツールチップが開くのでこのように実装した方がよかった。
        // (1) ツールチップにステータスメッセージをバインドする (2) ToolTipOpening イベントに MessageError のチェックを入れる、と言う作戦。

        private void Status_Bar_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // Setting Handled suppresses the tooltip when there is no message. Otherwise its
            // content is refreshed from the current status text each time it opens.
            if (StatusMessage.Text == "")
            {
                e.Handled = true;
                return;
            }

            StatusToolTip.Content = StatusMessage.Text;
        }
    }
}
