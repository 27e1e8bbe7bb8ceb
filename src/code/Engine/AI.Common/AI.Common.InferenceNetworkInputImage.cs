using System;

namespace AI.Common
{
    /// <summary>
    /// Input image and ROI(s).
    /// </summary>
    public class InferenceNetworkInputImage : IDisposable
    {
        /// <summary>
        /// The input image of the neural network.
        /// </summary>
        private RawImage _image;
        /// <summary>
        /// The image region(s) of interests.
        /// </summary>
        private IContour[] _rois;

        /// <summary>
        /// The input image.
        /// </summary>
        public RawImage Image { get { return _image; } }
        /// <summary>
        /// Get/Set the preserved image region(s).
        /// </summary>
        public IContour[] ROIs { get { return _rois; } set { _rois = value; } }
        /// <summary>
        /// Constructor of InferenceNetworkInputImage.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="rois"></param>
        public InferenceNetworkInputImage(RawImage image, IContour[] rois)
        {
            if (image.ColorType != EnumColorType.COLOR_RGB && image.ColorType != EnumColorType.GRAY_SCALE)
            {
                _image = image.Clone(EnumColorType.COLOR_RGB);
            }
            else
            {
                _image = image;
            }
            _rois = rois;
        }

        /// <summary>
        /// Release unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.DoDispose();
        }
        /// <summary>
        /// Release unmanaged resources internally.
        /// </summary>
        private void DoDispose()
        {
            _image?.Dispose();
            _image = null;
        }
    }
}
