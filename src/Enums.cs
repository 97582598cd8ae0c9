/*
 * Enumerations shared across the program, covering the results of filename analysis, the kinds of
 * unit in a filename definition, rectangle sides, axes, save formats, bitmap transforms and their
 * outcomes, and capture modes.
 */
namespace EasyScreenRectCapture
{
    public enum AnalysisResult
    {
        Success,
        FalureSerialNum,
        FalureFolderAccess,
        FalureOther,
        /// <summary>
        /// The tests get this when DefineService.latestFilenameDef no longer equals the definition
        /// that was passed to Analyse.
        /// </summary>
        FalureRetry
    }

    public enum UnitType
    {
        Text,
        Year,
        Month,
        Day,
        Hour,
        Minute,
        Second,
        SerialNum
    }

    public enum SquareSide
    {
        None,
        Left,
        Right,
        Up,
        Down
    }

    public enum Axis
    {
        X,
        Y
    }

    public enum SaveFormat
    {
        Bmp,
        Png,
        Jpeg,
        Tiff,
        Gif
    }

    public enum BitmapTransform
    {
        Rotate90Right,
        Rotate90Left,
        FlipUD,
        FlipLR
    }

    public enum TransformResult
    {
        Success,
        Failure,
        NoChange
    }

    public enum CaptureMode
    {
        NewWithoutRect,
        NewWithRect,
        Undo
    }
}
