namespace AI.InferNet
{
    /// <summary>
    /// The axis order of a tensor.
    /// </summary>
    public enum EnumAxisOrder
    {
        /// <summary>
        /// Axis order: Channel, Height, Width.
        /// </summary>
        CHW,
        /// <summary>
        /// Axis order: Height, Width, Channel.
        /// </summary>
        HWC,
    }

    /// <summary>
    /// The order of the color channels.
    /// </summary>
    public enum EnumChannelOrder
    {
        /// <summary>
        /// Channel order: Red, Green, Blue.
        /// </summary>
        RGB,
        /// <summary>
        /// Channel order: Blue, Green, Red.
        /// </summary>
        BGR
    }

    /// <summary>
    /// Indicates the contents of the output tensor.
    /// </summary>
    public enum EnumObjectDetectionOutputDataType
    {
        ClassId,
        Confidence,
        NormBoxLeft,
        NormBoxTop,
        NormBoxRight,
        NormBoxBottom,
    }

    public enum EnumLesionAreaThresholdType
    {
        None,
        PixelInMask,
        RatioInMask,
        PixelInOrigImg,
        RatioInOrigImg,
    }

    public enum EnumResizeMode
    {
        FitLargeSizeAndPad,
        FitSmallSizeAndCrop,
        Warp
    }

    public enum EnumMeanValueType
    {
        None = 0,
        ConstantMean,
        CalcMeanImage,
        CalcMeanPerChannel
    }

    public enum EnumScaleValueType
    {
        None = 0,
        ConstantScale,
        CalcStdImage,
        CalcStdPerChannel
    }

    public enum EnumNormalizationType
    {
        None = 0,
        MinMaxScalingImage,
        MinMaxScalingPerChannel,
    }
}
