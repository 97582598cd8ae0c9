/*
 * Converts between physical pixels of the primary screen and WPF device-independent units. It uses
 * per-axis ratios computed once in static fields, e.g. 1280 DIP over 1920 pixels gives 0.667, so
 * DotToDIP(300) is 200.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace EasyScreenRectCapture
{
    public class PixelService
    {
        public static Rectangle boundsArea = Screen.PrimaryScreen.Bounds;
        public static double wpfWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
        public static double wpfHeight = System.Windows.SystemParameters.PrimaryScreenHeight;
        public static System.Windows.Point PixelPerDot = new System.Windows.Point(wpfWidth / boundsArea.Width,
            wpfHeight / boundsArea.Height);

        // DotToDIP : ドット(int) -> ピクセル(double)
        public static double DotToDIP(int dot, Axis axis)
        {
            // Axis.X uses the horizontal ratio and Axis.Y the vertical one.
            return dot *
                (axis == Axis.X ? PixelPerDot.X : PixelPerDot.Y);
        }

        // DIPToDot : ピクセル(double) -> ドット(int)
        public static int DIPToDot(double pixel, Axis axis)
        {
            // Math.Round sends midpoints to the even integer before the cast.
            return (int)Math.Round(pixel /
                (axis == Axis.X ? PixelPerDot.X : PixelPerDot.Y));
        }
    }
}
