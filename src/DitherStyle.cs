namespace EasyImages
{
    /// <summary>
    /// The palettes that ImageManipulator.Dither reduces a picture to.
    /// </summary>
    public enum DitherStyle
    {
        BlackAndWhite,
        Gray4,
        Gray16,
        Color16,
        Color256,
        Gray256
    }
}
