namespace EasyImages
{
    /// <summary>
    /// The filters of ImageManipulator.Distort: seven box blurs, then the 3x3 kernels of
    /// DistortionMethod.
    /// </summary>
    public enum DistortionStyle
    {
        Blur1,
        Blur2,
        Blur3,
        Blur4,
        Blur5,
        Blur6,
        Blur7,
        EdgeDetect,
        EmbossAllDirections,
        EmbossHorizontal,
        EmbossHorizontalVertical,
        EmbossLossy,
        EmbossVertical,
        LaplascianEmboss,
        MeanRemoval,
        SharpenMore,
        Sharpen
    }
}
