using System;
using System.Windows;

namespace EasyScreenRectCapture
{
    /// <summary>
    /// State shared by the windows for the lifetime of the program.
    /// </summary>
    public static class Setting
    {
        public static string AppFolder = AppDomain.CurrentDomain.BaseDirectory;
        public static string InfFileName = "EasyScreenRectCapture.json";

        public static bool comboEventEnable = true;
        public static bool menuEventEnable = true;
        public static bool waitForDelayTimer = false;
        public static bool cancelContextMenu = false;
        public static bool IsOpenCoordinate = false;

        /// <summary>
        /// ButtonSelectRect, ButtonReCapture, TrayDelay, TrayMask, TrayOption, TrayTransform and
        /// ButtonSave, as ChangeMainPanelAbility saves and restores them.
        /// </summary>
        public static (bool, bool, bool, bool, bool, bool, bool) MainPanelAbilities;

        public static (double prevStartPointX, double prevStartPointY, double prevEndPointX, double prevEndPointY) CopiedCoordinate = (0.0, 0.0, 0.0, 0.0);

        public static TransformWindow transformWindow = null;
        public static UsageWindow usageWindow = null;
        public static WindowState usageWindowState = WindowState.Normal;

        public static string UsageScrollTop = "0";
        public static string UsageScrollLeft = "0";

        /// <summary>
        /// Pixel count up to which TransformWindow adjusts the image without the wait cursor and
        /// disabled controls.
        /// </summary>
        public static int MaxSquareWithoutWait = 500 * 500;
    }
}
