/*
 * Prepares one input image for an inference network. It picks a rectangle of interest and
 * optionally masks the image. It then maps that rectangle onto the fixed network size by warping,
 * letterbox padding or center cropping, and writes the pixels as floats into a reusable buffer.
 * Process drives the flow: it builds a MoldedImageMetas record, CalcResizeImageMetas fills in the
 * geometry, DoResizeCppFix pads, crops, resizes and pastes through native calls into the shared
 * _resizedImage, and one of the native extract calls turns that canvas into _dataBuffer. The
 * working images and buffers belong to the instance and are overwritten on every call, so a result
 * in DataBuffer lasts only until the next Process, and Dispose releases the three working images.
 * Managed versions of the resize and extraction steps sit beside the native-backed ones.
 */
using AI.Common;
using System;
using System.Linq;
using System.Runtime.InteropServices;
namespace AI.InferNet
{
    /// <summary>
    /// mold images
    /// 两种图片处理方式：用RawImage自带功能实现或者用自定义cpp实现
    /// </summary>
    public class MoldedImage : IDisposable
    {
        /// <summary>
        /// Mirrors the native image descriptor; C# structs default to sequential layout, so the
        /// field order here must stay the order the native library expects. The pixel bytes are
        /// interleaved per pixel and stored row after row, as the managed loops below index them.
        /// </summary>
        internal struct StructImageInfo
        {
            public int width;
            public int height;
            public int channel;
            /// <summary>
            /// Holds the address of a pinned managed array; it stays valid only between the
            /// GCHandle.Alloc and Free calls that surround each native call below.
            /// </summary>
            public IntPtr pData;
        };

        /// <summary>
        /// Bilinear resize from the source descriptor into a destination whose size and buffer the
        /// caller has already set; the destination is passed by ref, which marshals it as a
        /// pointer. Every wrapper here treats a nonzero return as failure.
        /// </summary>
        [DllImport("ImageProcessUtilsLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ResizeBilinear(StructImageInfo origImg, ref StructImageInfo dstImg);

        /// <summary>
        /// Fills the described image using the bytes at padValue; the wrappers pass a pinned
        /// three-byte array.
        /// </summary>
        [DllImport("ImageProcessUtilsLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int FillWithPadValue(ref StructImageInfo origImg, IntPtr padValue);

        /// <summary>
        /// Rectangle in pixel units for the native crop and paste calls, copied field by field from
        /// a managed Rect.
        /// </summary>
        internal struct StructRect
        {
            public int left;
            public int top;
            public int width;
            public int height;
        }

        /// <summary>
        /// Copies the cropRect area of origImg into dstImg; the wrappers size dstImg to the
        /// rectangle's width and height.
        /// </summary>
        [DllImport("ImageProcessUtilsLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CropRect(StructImageInfo origImg,
            StructRect cropRect, ref StructImageInfo dstImg);

        /// <summary>
        /// Source comes first here, while the managed wrapper PasteRectWithCpp takes the
        /// destination image first.
        /// </summary>
        [DllImport("ImageProcessUtilsLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int PasteRect(StructImageInfo srcImg, StructRect pasteRect,
            ref StructImageInfo dstImg);

        /// <summary>
        /// Carries the preprocessing settings to the native extract calls; the enum fields are sent
        /// as their int values, so enum members and native constants must keep matching numbers. A
        /// bool field is marshalled by default as a four-byte value.
        /// </summary>
        internal struct StructExtractInfo
        {
            public int meanValueType;
            public float meanR;
            public float meanG;
            public float meanB;
            public int scaleValueType;
            public float scaleR;
            public float scaleG;
            public float scaleB;
            public int normalizationType;
            /// <summary>
            /// Set to true when the configured channel order is BGR.
            /// </summary>
            public bool reverseInputChannels;
            public int axisOrder;
        };

        /// <summary>
        /// Reads the three-byte-per-pixel canvas and writes floats starting at dstDataPtr, which
        /// points into the pinned float buffer.
        /// </summary>
        [DllImport("ImageProcessUtilsLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ExtractRGB24AsGray(StructImageInfo srcImg, IntPtr dstDataPtr,
            StructExtractInfo extractInfo);

        /// <summary>
        /// Color counterpart of the gray call, with the same descriptor, destination pointer and
        /// settings struct.
        /// </summary>
        [DllImport("ImageProcessUtilsLib.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int ExtractRGB24AsColor(StructImageInfo srcImg, IntPtr dstDataPtr,
            StructExtractInfo extractInfo);

        #region ----公有接口----

        /// <summary>
        /// Returns the instance's own array, not a copy, so its contents are replaced by the next
        /// Process call; copy it if a result must outlive that call.
        /// </summary>
        public float[] DataBuffer
        {
            get
            {
                return _dataBuffer;
            }
        }

        /// <summary>
        /// 获取处理类对象（需提前传入处理参数）
        /// </summary>
        /// <param name="netImgH">目标高度</param>
        /// <param name="netImgW">目标宽度</param>
        /// <param name="netImgC">目标通道数</param>
        /// <param name="resizeMode">resize模式（如何缩放）</param>
        /// <param name="meanType">计算每个像素均值的方式</param>
        /// <param name="meanR">R通道的均值，meanType设置为SetMeanValue时可用</param>
        /// <param name="meanG">G通道的均值，meanType设置为SetMeanValue时可用</param>
        /// <param name="meanB">B通道的均值，meanType设置为SetMeanValue时可用</param>
        /// <param name="scaleType">计算每个像素缩放比例的方式</param>
        /// <param name="scaleR">R通道的缩放比例，scaleType设置为SetMeanValue时可用</param>
        /// <param name="scaleG">G通道的缩放比例，scaleType设置为SetMeanValue时可用</param>
        /// <param name="scaleB">B通道的缩放比例，scaleType设置为SetMeanValue时可用</param>
        /// <param name="normType">归一化方式normalization(如果设置则在指定的flag下会默认做归一化)</param>
        /// <param name="channelOrder">通道颜色的排列顺序（RGB或者BGR顺序）</param>
        /// <param name="axisOrder">矩阵轴存储顺序（上下左右对应的轴存储顺序）</param>
        /// <param name="rectRoiIndex">取图片矩形roi区域的索引（不传则使用整张图片）</param>
        /// <param name="rectExpandSize">将rectRoiIndex指定的矩形框向四周扩展像素大小</param>
        /// <param name="maskRoiIndex">取图片内mask的区域的索引（不生成mask则返回-1）</param>
        /// <param name="maskKernelSize">mask区域的mask参数</param>
        public MoldedImage(int netImgH, int netImgW, int netImgC, EnumResizeMode resizeMode, EnumMeanValueType meanType,
            float meanR, float meanG, float meanB, EnumScaleValueType scaleType, float scaleR, float scaleG, float scaleB,
            EnumNormalizationType normType, EnumChannelOrder channelOrder, EnumAxisOrder axisOrder,
            int rectRoiIndex, int rectExpandSize, int maskRoiIndex, int maskKernelSize)
        {
            // Only one or three output channels are accepted, matching the gray and color branches
            // chosen in Process.
            if (netImgC != 3 && netImgC != 1)
            {
                throw new ArgumentOutOfRangeException("netImgC", "The expected channel number is 1 or 3, but got " + netImgC.ToString() + ".");
            }
            // Height and width must be positive because they size both the working canvas and the
            // float buffer.
            if (netImgH <= 0)
            {
                throw new ArgumentOutOfRangeException("netImgH", "The expected network height is greater than 0, but got " + netImgH.ToString() + ".");
            }
            if (netImgW <= 0)
            {
                throw new ArgumentOutOfRangeException("netImgW", "The expected network width is greater than 0, but got " + netImgW.ToString() + ".");
            }
            // With constant scaling these values are divisors during extraction, so each channel
            // rejects a magnitude below 1e-10, including zero; the other scale types skip these
            // checks.
            if (scaleType == EnumScaleValueType.ConstantScale && Math.Abs(scaleR) < 1e-10)
            {
                throw new ArgumentOutOfRangeException("scaleR", "The expected scaleR is greater than 1e-10 or less than -1e10 when devideScale is true, but got " + scaleR.ToString() + ".");
            }
            if (scaleType == EnumScaleValueType.ConstantScale && Math.Abs(scaleG) < 1e-10)
            {
                throw new ArgumentOutOfRangeException("scaleG", "The expected scaleG is greater than 1e-10 or less than -1e10 when devideScale is true, but got " + scaleG.ToString() + ".");
            }
            if (scaleType == EnumScaleValueType.ConstantScale && Math.Abs(scaleB) < 1e-10)
            {
                throw new ArgumentOutOfRangeException("scaleB", "The expected scaleB is greater than 1e-10 or less than -1e10 when devideScale is true, but got " + scaleB.ToString() + ".");
            }
            _netImgH = netImgH;
            _netImgW = netImgW;
            _netImgC = netImgC;
            _resizeMode = resizeMode;
            _meanValueType = meanType;
            _meanR = meanR;
            _meanG = meanG;
            _meanB = meanB;
            _scaleValueType = scaleType;
            _scaleR = scaleR;
            _scaleG = scaleG;
            _scaleB = scaleB;
            _normalizationType = normType;
            _channelOrder = channelOrder;
            _axisOrder = axisOrder;
            _rectRoiIndex = rectRoiIndex;
            _rectExpandSize = rectExpandSize;
            _maskRoiIndex = maskRoiIndex;
            _maskKernelSize = maskKernelSize;
            // The working canvas is always three bytes per pixel at network size, even for a
            // one-channel network, because both extraction paths read interleaved three-byte
            // pixels and the gray path converts them.
            _resizedImage = new RawImage(new byte[netImgH * netImgW * 3], netImgW, netImgH, EnumColorType.RGB24);
            // Empty placeholders that DoResizeFix and DoResizeCppFix resize and refill on each
            // call instead of allocating new images.
            _croppedROIImage = new RawImage(new byte[0], 0, 0, EnumColorType.RGB24);
            _moldedImage = new RawImage(new byte[0], 0, 0, EnumColorType.RGB24);
            // Pad bytes in B, G, R order, the same byte order CalcMean reads from the canvas; the
            // cast drops the fractional part, so a mean of 123.68 pads with 123.
            _padValue = new byte[3] { (byte)_meanB, (byte)_meanG, (byte)_meanR };
            // One float per network pixel per channel, e.g. 224 x 224 x 3 = 150528 values.
            _dataBuffer = new float[netImgH * netImgW * netImgC];
        }

        /// <summary>
        /// 释放所占用的资源
        /// </summary>
        public void Dispose()
        {
            // Releases the three working images; the float buffer is not touched and DataBuffer
            // still returns it.
            DoDispose();
        }

        /// <summary>
        /// 处理图片
        /// </summary>
        /// <param name="image">处理的图片</param>
        /// <returns>提取的图片信息</returns>
        public MoldedImageMetas Process(InferenceNetworkInputImage image)
        {
            #region ----预分配resize之后的图片buffer大小(图片size固定)----
            {
                // Keeps the output buffer exactly as long as the network tensor before extraction
                // writes into it.
                int numberOfValueOfOutTensorLayer = _netImgH * _netImgW * _netImgC;
                if (numberOfValueOfOutTensorLayer != _dataBuffer.Length)
                {
                    Array.Resize(ref _dataBuffer, numberOfValueOfOutTensorLayer);
                }
            }
            #endregion

            Rect rectROI;
            // The ROI is taken only when its index is not -1 and lies inside the ROI array;
            // otherwise the whole image is the rectangle.
            if (_rectRoiIndex != -1 && _rectRoiIndex < image.ROIs.Length)
            {
                rectROI = image.ROIs[_rectRoiIndex].BoundingBox;
                // A nonzero expand size moves all four sides outward (or inward when negative) and
                // clamps the result to the image.
                if (_rectExpandSize != 0)
                {
                    rectROI = ChangeRectSize(rectROI, _rectExpandSize, image.Image.Width, image.Image.Height);
                }
            }
            else
            {
                rectROI = new Rect(0, 0, image.Image.Width, image.Image.Height);
            }

            // The metas start with this ROI; in crop mode CalcResizeImageMetas later shifts and
            // narrows it inside the same record.
            MoldedImageMetas imageMetas = new MoldedImageMetas(_netImgH, _netImgW, _netImgC,
                image.Image.Height, image.Image.Width, rectROI.Top, rectROI.Left, rectROI.Height, rectROI.Width);

            RawImage image2process;
            if (_maskRoiIndex != -1 && _maskRoiIndex < image.ROIs.Length)
            {
                // The mask is drawn on a clone so the caller's image is not altered by the
                // masking; without a mask the original image is read directly.
                image2process = image.Image.Clone();
                InferenceNetworkUtils.GenMaskOnImageAccordingToContours(image2process, image.ROIs[_maskRoiIndex], _maskKernelSize);
            }
            else
            {
                image2process = image.Image;
            }

            // Geometry must be computed first, because the resize reads both the ROI and the mold
            // rectangle from the metas.
            CalcResizeImageMetas(ref imageMetas);
            // Writes the network-size picture into _resizedImage, which the extract step below
            // then reads.
            DoResizeCppFix(image2process, imageMetas);

            //处理mold信息汇总
            if (imageMetas.NetImgInputChannels == 1)
            {
                ExtractRGB24AsGrayCpp(0);
            }
            else
            {
                ExtractRGB24AsColorCpp(0);
            }

            // The returned metas hold the original image size, the final ROI and the mold
            // rectangle used for this call.
            return imageMetas;
        }

        #endregion

        #region ----私有成员----
        /// <summary>
        /// Network input height, width and channel count fixed at construction; they size the
        /// canvas and the float buffer.
        /// </summary>
        private readonly int _netImgH;
        private readonly int _netImgW;
        private readonly int _netImgC;
        private readonly EnumResizeMode _resizeMode = EnumResizeMode.Warp;
        private readonly EnumMeanValueType _meanValueType;
        /// <summary>
        /// Constant per-channel means and scales used when the mean or scale type does not measure
        /// the canvas; the native extract calls receive them in every mode.
        /// </summary>
        private readonly float _meanR;
        private readonly float _meanG;
        private readonly float _meanB;
        private readonly EnumScaleValueType _scaleValueType;
        private readonly float _scaleR = 1.0f;
        private readonly float _scaleG = 1.0f;
        private readonly float _scaleB = 1.0f;
        private readonly EnumNormalizationType _normalizationType;
        private readonly EnumChannelOrder _channelOrder;
        private readonly EnumAxisOrder _axisOrder;
        /// <summary>
        /// An index of -1 means no ROI or no mask; any index is checked against the ROI count on
        /// each call.
        /// </summary>
        private readonly int _rectRoiIndex;
        private readonly int _rectExpandSize;
        private readonly int _maskRoiIndex = -1;
        private readonly int _maskKernelSize;

        /// <summary>
        /// Reused working images: _resizedImage is the network-size canvas, and the other two hold
        /// the cropped ROI and its resized copy between steps of the Fix variants.
        /// </summary>
        private RawImage _resizedImage;
        private RawImage _croppedROIImage;
        private RawImage _moldedImage;
        /// <summary>
        /// Kept as an array so it can be pinned and handed to native code as a pointer.
        /// </summary>
        private byte[] _padValue;

        private float[] _dataBuffer;
        #endregion

        #region ----私有函数----

        /// <summary>
        /// 获取网络输入图片的信息(roi参数)
        /// </summary>
        /// <param name="imageMetas">roi参数</param>
        private void CalcResizeImageMetas(ref MoldedImageMetas imageMetas)
        {
            //ROI宽度与网络输入宽度之比
            double widthRatio = (double)imageMetas.ROIRectWidth / imageMetas.NetImgInputWidth;
            //ROI高度与网络输入高度之比
            double heightRatio = (double)imageMetas.ROIRectHeight / imageMetas.NetImgInputHeight;
            // Ratios above 1 mean the ROI is larger than the network input on that axis; Warp
            // ignores the aspect ratio, while both fit modes copy one ratio onto the other axis so
            // the shape is kept.
            switch (_resizeMode)
            {
                case EnumResizeMode.Warp:
                    imageMetas.MoldLeft = 0;
                    imageMetas.MoldTop = 0;
                    imageMetas.MoldWidth = imageMetas.NetImgInputWidth;
                    imageMetas.MoldHeight = imageMetas.NetImgInputHeight;
                    break;

                // Example: ROI 640 x 480 into 320 x 320 gives widthRatio 2 and heightRatio 1.5;
                // the larger ratio 2 is used, so the inner image is 320 x round(480 / 2) = 320 x
                // 240, placed at left 0 and top (320 - 240) / 2 = 40, leaving 40 padded rows above
                // and below.
                case EnumResizeMode.FitLargeSizeAndPad:
                    {
                        int innerImageWidth;
                        int innerImageHeight;
                        if (widthRatio > heightRatio) //ROI在横向上比较长，将长边对齐后在竖直方向pad
                        {
                            heightRatio = widthRatio;
                            innerImageWidth = imageMetas.NetImgInputWidth;
                            innerImageHeight = (int)Math.Round(imageMetas.ROIRectHeight / heightRatio);
                        }
                        else //ROI在竖直方向上较长，将长边对齐后在横向方向pad
                        {
                            widthRatio = heightRatio;
                            innerImageWidth = (int)Math.Round(imageMetas.ROIRectWidth / widthRatio);
                            innerImageHeight = imageMetas.NetImgInputHeight;
                        }
                        // Integer division rounds the offset down, so an odd leftover puts the
                        // extra pixel on the right or bottom, e.g. 320 - 241 = 79 gives offset 39.
                        imageMetas.MoldLeft = (imageMetas.NetImgInputWidth - innerImageWidth) / 2;
                        imageMetas.MoldTop = (imageMetas.NetImgInputHeight - innerImageHeight) / 2;
                        imageMetas.MoldWidth = innerImageWidth;
                        imageMetas.MoldHeight = innerImageHeight;
                    }
                    break;

                // Example: the same 640 x 480 ROI into 320 x 320 keeps the smaller ratio 1.5; the
                // ROI is narrowed to round(320 x 1.5) = 480 wide and shifted right by (640 - 480)
                // / 2 = 80, so the centered 480 x 480 part fills the whole network input.
                case EnumResizeMode.FitSmallSizeAndCrop:
                    {
                        int pixelsToChange;
                        if (widthRatio > heightRatio) //ROI在横向上比较长，将ROI的短边放缩到网络图片的大小，然后从两边剪裁ROI
                        {
                            widthRatio = heightRatio;
                            int cropedImageWidth = (int)Math.Round(imageMetas.NetImgInputWidth * widthRatio);
                            pixelsToChange = (imageMetas.ROIRectWidth - cropedImageWidth) / 2;
                            // The ROI in the metas is rewritten here, so the crop step and the
                            // returned metas both use the narrowed rectangle.
                            imageMetas.ROIRectLeft += pixelsToChange;
                            imageMetas.ROIRectWidth = cropedImageWidth;
                        }
                        else //ROI在竖直方向上较长，将ROI的短边放缩到网络图片的大小，然后从中间剪裁ROI
                        {
                            heightRatio = widthRatio;
                            int cropedImageHeight = (int)Math.Round(imageMetas.NetImgInputHeight * heightRatio);
                            pixelsToChange = (imageMetas.ROIRectHeight - cropedImageHeight) / 2;
                            imageMetas.ROIRectTop += pixelsToChange;
                            imageMetas.ROIRectHeight = cropedImageHeight;
                        }

                        // After cropping, the ROI already has the network aspect ratio, so the
                        // mold covers the whole canvas with no padding.
                        imageMetas.MoldLeft = 0;
                        imageMetas.MoldTop = 0;
                        imageMetas.MoldWidth = imageMetas.NetImgInputWidth;
                        imageMetas.MoldHeight = imageMetas.NetImgInputHeight;
                    }
                    break;

                // Any other mode leaves the mold fields unchanged.
                default:
                    break;
            }
        }

        /// <summary>
        /// 做resize（调用RawImage实现）
        /// </summary>
        /// <param name="image">原图片</param>
        /// <param name="imageMetas">mold后的信息</param>
        private void DoResize(RawImage image, MoldedImageMetas imageMetas)
        {
            //初始化resize之后的图片内存
            _resizedImage.Fill(_padValue);
            //截图ROI
            var croppedROIImage = image.CropRect(new Rect(imageMetas.ROIRectLeft, imageMetas.ROIRectTop,
                imageMetas.ROIRectWidth, imageMetas.ROIRectHeight));
            //resize掉croppedROIImage
            var moldedImage = croppedROIImage.Resize(imageMetas.MoldWidth, imageMetas.MoldHeight,
                EnumResizeMethod.Bilinear);
            //将moldedImage放到_resizedImage中
            _resizedImage.PasteRect(moldedImage, new Rect(imageMetas.MoldLeft, imageMetas.MoldTop,
                imageMetas.MoldWidth, imageMetas.MoldHeight));

            // The cropped and resized images are created anew on each call, so they are disposed
            // once pasted into the canvas.
            croppedROIImage.Dispose();
            moldedImage.Dispose();
        }

        /// <summary>
        /// 做resize（调用只复制内存的RawImage实现）
        /// </summary>
        /// <param name="image">原图片</param>
        /// <param name="imageMetas">mold后的信息</param>
        private void DoResizeFix(RawImage image, MoldedImageMetas imageMetas)
        {
            //初始化resize之后的图片内存
            _resizedImage.Fill(_padValue);
            //截图ROI
            _croppedROIImage.Width = imageMetas.ROIRectWidth;
            _croppedROIImage.Height = imageMetas.ROIRectHeight;
            // The ROI bytes go into the existing buffer of _croppedROIImage, whose width and
            // height were set just above to the ROI size.
            var dataBuffer = _croppedROIImage.DataBuffer;
            image.CropRect(new Rect(imageMetas.ROIRectLeft, imageMetas.ROIRectTop,
                imageMetas.ROIRectWidth, imageMetas.ROIRectHeight), ref dataBuffer);
            //resize掉_croppedROIImage
            _moldedImage.Width = imageMetas.MoldWidth;
            _moldedImage.Height = imageMetas.MoldHeight;
            var dataBuffer2 = _moldedImage.DataBuffer;
            // Resizes into the buffer of _moldedImage, which already reports the mold size set
            // just above.
            _croppedROIImage.Resize(imageMetas.MoldWidth, imageMetas.MoldHeight,
                EnumResizeMethod.Bilinear, ref dataBuffer2);
            //将_moldedImage放到_resizedImage中
            _resizedImage.PasteRect(_moldedImage, new Rect(imageMetas.MoldLeft, imageMetas.MoldTop,
                imageMetas.MoldWidth, imageMetas.MoldHeight));
        }

        /// <summary>
        /// 做resize（调用cpp实现）
        /// </summary>
        /// <param name="image">原图片</param>
        /// <param name="imageMetas">mold后的信息</param>
        private void DoResizeCpp(RawImage image, MoldedImageMetas imageMetas)
        {
            //初始化resize之后的图片内存
            FillPadValWithCpp(_resizedImage, _padValue);
            //截图ROI
            var croppedROIImage = CropRectWithCpp(image, new Rect(imageMetas.ROIRectLeft, imageMetas.ROIRectTop,
                imageMetas.ROIRectWidth, imageMetas.ROIRectHeight));
            //resize掉croppedROIImage
            var moldedImage = ResizeBilinearWithCpp(croppedROIImage, imageMetas.MoldWidth, imageMetas.MoldHeight);
            //将moldedImage放到_resizedImage中
            PasteRectWithCpp(_resizedImage, moldedImage, new Rect(imageMetas.MoldLeft, imageMetas.MoldTop,
                imageMetas.MoldWidth, imageMetas.MoldHeight));

            // As in DoResize, the two per-call images from the native wrappers are owned here and
            // disposed after the paste.
            croppedROIImage.Dispose();
            moldedImage.Dispose();
        }

        /// <summary>
        /// 做resize（调用cpp实现，复用已分配的内存）
        /// </summary>
        /// <param name="image">原图片</param>
        /// <param name="imageMetas">mold后的信息</param>
        private void DoResizeCppFix(RawImage image, MoldedImageMetas imageMetas)
        {
            //初始化resize之后的图片内存
            FillPadValWithCpp(_resizedImage, _padValue);
            //截图ROI
            _croppedROIImage.Width = imageMetas.ROIRectWidth;
            // The canvas is padded first because it is reused across calls: the paste overwrites
            // only the mold rectangle, so in pad mode the border would otherwise keep the previous
            // picture. Width and height of the working images are set before their buffers are
            // filled, so each descriptor reports the ROI and mold sizes.
            _croppedROIImage.Height = imageMetas.ROIRectHeight;

            // CropRectWithCpp grows this buffer only when it is shorter than width x height x
            // channels; a longer buffer left by an earlier, larger ROI is reused and only its
            // front part is written.
            var dataBuffer = _croppedROIImage.DataBuffer;
            CropRectWithCpp(image, new Rect(imageMetas.ROIRectLeft, imageMetas.ROIRectTop,
                imageMetas.ROIRectWidth, imageMetas.ROIRectHeight), ref dataBuffer);
            //resize掉_croppedROIImage
            _moldedImage.Width = imageMetas.MoldWidth;
            _moldedImage.Height = imageMetas.MoldHeight;
            // The mold-size output goes into _moldedImage's buffer under the same grow-only rule.
            var dataBuffer2 = _moldedImage.DataBuffer;
            // The source descriptor is built from _croppedROIImage's Width, Height and
            // BytesPerPixel, so those values must match the bytes just cropped.
            ResizeBilinearWithCpp(_croppedROIImage, imageMetas.MoldWidth, imageMetas.MoldHeight, ref dataBuffer2);
            //将_moldedImage放到_resizedImage中
            PasteRectWithCpp(_resizedImage, _moldedImage, new Rect(imageMetas.MoldLeft, imageMetas.MoldTop,
                imageMetas.MoldWidth, imageMetas.MoldHeight));
        }

        /// <summary>
        /// 从图片数据中提取出灰度图的数据到类内部数据列表中（调用功能函数实现）
        /// </summary>
        /// <param name="startInd">存储到类内数据缓存的起始索引位置</param>
        private void ExtractRGB24AsGray(int startInd)
        {
            //计算颜色均值
            float meanR;
            float meanG;
            float meanB;
            float meanImg;
            // The two Calc types measure the canvas itself; any other type uses the constructor
            // values, and the gray mean is the weighted sum of the three channel means.
            if (_meanValueType == EnumMeanValueType.CalcMeanImage
                || _meanValueType == EnumMeanValueType.CalcMeanPerChannel)
            {
                CalcMean(out meanR, out meanG, out meanB, out meanImg);
            }
            else
            {
                meanR = _meanR;
                meanG = _meanG;
                meanB = _meanB;
                meanImg = PixelRGBToGray(meanR, meanG, meanB);
            }

            //计算颜色方差
            float stdR;
            float stdG;
            float stdB;
            float stdImg;
            // Measured deviations replace the scales in the Calc modes; otherwise the constant
            // scales are combined into one gray divisor in the same way as the means.
            if (_scaleValueType == EnumScaleValueType.CalcStdImage
                || _scaleValueType == EnumScaleValueType.CalcStdPerChannel)
            {
                CalcStd(meanR, meanG, meanB, meanImg, out stdR, out stdG, out stdB, out stdImg);
            }
            else
            {
                stdR = _scaleR;
                stdG = _scaleG;
                stdB = _scaleB;
                stdImg = PixelRGBToGray(stdR, stdG, stdB);
            }

            //计算颜色的最大值最小值
            float minR = 0f, minG = 0f, minB = 0f, minImg = 0f, maxR = 0f, maxG = 0f, maxB = 0f, maxImg = 0f;
            // The image limits are shifted and divided exactly like each pixel below, so the
            // min-max step works in the same units as the pixel values.
            if (_normalizationType != EnumNormalizationType.None)
            {
                // minImg and maxImg come from every byte of the canvas buffer with all channels
                // pooled, see CalcMinMax.
                CalcMinMax(out minR, out maxR, out minG, out maxG, out minB, out maxB, out minImg, out maxImg);
                if (_meanValueType != EnumMeanValueType.None)
                {
                    minImg = minImg - meanImg;
                    maxImg = maxImg - meanImg;
                }
                if (_scaleValueType != EnumScaleValueType.None)
                {
                    minImg = minImg / stdImg;
                    maxImg = maxImg / stdImg;
                }
            }

            //提取信息
            byte[] imgDataBuffer = _resizedImage.DataBuffer;
            // Gray output is a single plane, so the index r x cols + c serves both axis orders and
            // the channel order is not consulted here.
            int rows = _resizedImage.Height;
            int cols = _resizedImage.Width;//得到图片每行的存储偏移
            for (int r = 0; r < rows; ++r)
            {
                int rowOffset = cols * r;
                for (int c = 0; c < cols; ++c)
                {
                    // Each canvas pixel occupies three bytes, in rows of cols x 3 bytes.
                    int ind = rowOffset * 3 + 3 * c;
                    float valueR = imgDataBuffer[ind];
                    float valueG = imgDataBuffer[ind + 1];
                    float valueB = imgDataBuffer[ind + 2];

                    // The argument order gives the third byte the 0.299 weight and the first byte
                    // the 0.114 weight, matching the B, G, R byte order that CalcMean assumes.
                    float value = PixelRGBToGray(valueB, valueG, valueR);
                    if (_meanValueType != EnumMeanValueType.None)
                    {
                        value -= meanImg;
                    }
                    if (_scaleValueType != EnumScaleValueType.None)
                    {
                        value /= stdImg;
                    }
                    if (_normalizationType != EnumNormalizationType.None)
                    {
                        // This is float division, so equal maxImg and minImg give a non-finite
                        // value rather than an exception.
                        value = (value - minImg) / (maxImg - minImg);
                    }

                    //转置矩阵
                    int pos = startInd + rowOffset + c;

                    // Example: on a 4-wide canvas the pixel at row 2, column 1 goes to startInd +
                    // 9.
                    _dataBuffer[pos] = value;
                }
            }
        }

        /// <summary>
        /// 从图片数据中提取出灰度图的数据到类内部数据列表中（调用cpp实现）
        /// </summary>
        /// <param name="startInd">存储到类内数据缓存的起始索引位置</param>
        private void ExtractRGB24AsGrayCpp(int startInd)
        {
            // Both arrays are pinned so the garbage collector cannot move them while native code
            // works through the raw pointers.
            var imgHandler = GCHandle.Alloc(_resizedImage.DataBuffer, GCHandleType.Pinned);
            IntPtr imgPtr = imgHandler.AddrOfPinnedObject();
            StructImageInfo srcImgInfo = new StructImageInfo()
            {
                width = _resizedImage.Width,
                height = _resizedImage.Height,
                channel = _resizedImage.BytesPerPixel,
                pData = imgPtr
            };

            var tensorLayerDataHandler = GCHandle.Alloc(_dataBuffer, GCHandleType.Pinned);
            IntPtr tensorLayerDataPtr = tensorLayerDataHandler.AddrOfPinnedObject();//float类型占用四个字节
            // startInd counts floats and each float takes four bytes, so startInd 10 moves the
            // pointer 40 bytes.
            tensorLayerDataPtr = IntPtr.Add(tensorLayerDataPtr, startInd * 4);
            // The constant mean and scale values are sent in every mode, together with the type
            // codes as ints.
            StructExtractInfo extractInfo = new StructExtractInfo()
            {
                meanValueType = (int)_meanValueType,
                meanR = _meanR,
                meanG = _meanG,
                meanB = _meanB,
                scaleValueType = (int)_scaleValueType,
                scaleR = _scaleR,
                scaleG = _scaleG,
                scaleB = _scaleB,
                normalizationType = (int)_normalizationType,
                reverseInputChannels = _channelOrder == EnumChannelOrder.BGR,
                axisOrder = (int)_axisOrder,
            };
            // The handles are freed before the error check, so a nonzero return still releases
            // both pins before the exception is raised.
            int error = ExtractRGB24AsGray(srcImgInfo, tensorLayerDataPtr, extractInfo);
            if (imgHandler.IsAllocated)
            {
                imgHandler.Free();
            }            
            if (tensorLayerDataHandler.IsAllocated)
            {
                tensorLayerDataHandler.Free();
            }
            if (error != 0) throw new Exception("Failed at calling cpp func: ExtractRGB24AsGray.(error code: " + error.ToString() + ").");
        }

        /// <summary>
        /// 从图片数据中提取出彩色图的数据到类内部数据列表中（调用功能函数实现）
        /// </summary>
        /// <param name="startInd">存储到类内数据缓存的起始索引位置</param>
        private void ExtractRGB24AsColor(int startInd)
        {
            //计算颜色均值
            float meanR;
            float meanG;
            float meanB;
            float meanImg;
            if (_meanValueType == EnumMeanValueType.CalcMeanImage
                || _meanValueType == EnumMeanValueType.CalcMeanPerChannel)
            {
                CalcMean(out meanR, out meanG, out meanB, out meanImg);
            }
            else
            {
                meanR = _meanR;
                meanG = _meanG;
                meanB = _meanB;
                meanImg = PixelRGBToGray(meanR, meanG, meanB);
            }

            //计算颜色方差
            float stdR;
            float stdG;
            float stdB;
            float stdImg;
            if (_scaleValueType == EnumScaleValueType.CalcStdImage
                || _scaleValueType == EnumScaleValueType.CalcStdPerChannel)
            {
                CalcStd(meanR, meanG, meanB, meanImg, out stdR, out stdG, out stdB, out stdImg);
            }
            else
            {
                stdR = _scaleR;
                stdG = _scaleG;
                stdB = _scaleB;
                stdImg = PixelRGBToGray(stdR, stdG, stdB);
            }

            //计算颜色的最大值最小值
            float minR = 0f, minG = 0f, minB = 0f, minImg = 0f, maxR = 0f, maxG = 0f, maxB = 0f, maxImg = 0f;
            if (_normalizationType != EnumNormalizationType.None)
            {
                CalcMinMax(out minR, out maxR, out minG, out maxG, out minB, out maxB, out minImg, out maxImg);
                if (_meanValueType != EnumMeanValueType.None)
                {
                    minR = minR - meanR;
                    maxR = maxR - meanR;
                    minG = minG - meanG;
                    maxG = maxG - meanG;
                    minB = minB - meanB;
                    maxB = maxB - meanB;
                    minImg = minImg - meanImg;
                    maxImg = maxImg - meanImg;
                }
                if (_scaleValueType != EnumScaleValueType.None)
                {
                    minR = minR / stdR;
                    maxR = maxR / stdR;
                    minG = minG / stdG;
                    maxG = maxG / stdG;
                    minB = minB / stdB;
                    maxB = maxB / stdB;
                    minImg = minImg / stdImg;
                    maxImg = maxImg / stdImg;
                }
            }

            //提取信息
            float[] meanForSubtract = new float[3];
            // CalcMeanImage subtracts the one gray mean from all three channels; every other type
            // subtracts per-channel means, stored by byte position 0, 1, 2 as B, G, R.
            if (_meanValueType == EnumMeanValueType.CalcMeanImage)
            {
                meanForSubtract[0] = meanImg;
                meanForSubtract[1] = meanImg;
                meanForSubtract[2] = meanImg;
            }
            else
            {
                meanForSubtract[0] = meanB;
                meanForSubtract[1] = meanG;
                meanForSubtract[2] = meanR;
            }
            float[] stdForDevide = new float[3];
            // CalcStdImage divides all channels by the one pooled deviation; the other types
            // divide each byte position by its own channel value.
            if (_scaleValueType == EnumScaleValueType.CalcStdImage)
            {
                stdForDevide[0] = stdImg;
                stdForDevide[1] = stdImg;
                stdForDevide[2] = stdImg;
            }
            else
            {
                stdForDevide[0] = stdB;
                stdForDevide[1] = stdG;
                stdForDevide[2] = stdR;
            }
            float[] minForNormalize = new float[3];
            float[] maxForNormalize = new float[3];
            // MinMaxScalingImage uses the image-wide limits for all channels; any other
            // normalization type uses each channel's own limits.
            if (_normalizationType == EnumNormalizationType.MinMaxScalingImage)
            {
                minForNormalize[0] = minImg;
                minForNormalize[1] = minImg;
                minForNormalize[2] = minImg;
                maxForNormalize[0] = maxImg;
                maxForNormalize[1] = maxImg;
                maxForNormalize[2] = maxImg;
            }
            else
            {
                minForNormalize[0] = minB;
                minForNormalize[1] = minG;
                minForNormalize[2] = minR;
                maxForNormalize[0] = maxB;
                maxForNormalize[1] = maxG;
                maxForNormalize[2] = maxR;
            }

            //提取信息
            byte[] imgDataBuffer = _resizedImage.DataBuffer;
            int rows = _resizedImage.Height;
            int cols = _resizedImage.Width;//得到图片每行的存储偏移
            // Size of one channel plane, used as the plane stride in the CHW layout.
            int tensorLayerSize = rows * cols;
            for (int i = 0; i < 3; ++i)
            {
                for (int r = 0; r < rows; ++r)
                {
                    int rowOffset = cols * r;
                    for (int c = 0; c < cols; ++c)
                    {
                        // i picks the byte within the pixel, so the outer loop walks the whole
                        // canvas once per channel.
                        int ind = cols * 3 * r + 3 * c + i;//得到图片的颜色偏移
                        float value = imgDataBuffer[ind];
                        if (_meanValueType != EnumMeanValueType.None)
                        {
                            value -= meanForSubtract[i];
                        }
                        if (_scaleValueType != EnumScaleValueType.None)
                        {
                            value /= stdForDevide[i];
                        }
                        if (_normalizationType != EnumNormalizationType.None)
                        {
                            value = (value - minForNormalize[i]) / (maxForNormalize[i] - minForNormalize[i]);
                        }

                        //转置矩阵
                        int pos = 0;
                        // With BGR the plane or slot follows the byte position; with RGB it is
                        // mirrored by 2 - i, so the third byte, taken as red, comes first.
                        switch (_axisOrder)
                        {
                            case EnumAxisOrder.CHW:
                                if (_channelOrder == EnumChannelOrder.BGR)
                                {
                                    // Example on a 2 x 2 canvas: tensorLayerSize is 4 and the
                                    // pixel at row 1, column 0 has rowOffset 2, so its first byte
                                    // (i = 0) goes to 4 x 0 + 2 = 2 in BGR and to 4 x 2 + 2 = 10
                                    // in RGB.
                                    pos = tensorLayerSize * i + rowOffset + c;
                                }
                                else //设置为RGB
                                {
                                    pos = tensorLayerSize * (2 - i) + rowOffset + c;
                                }
                                break;
                            case EnumAxisOrder.HWC:
                                if (_channelOrder == EnumChannelOrder.BGR)
                                {
                                    // Interleaved layout keeps three floats per pixel; the same
                                    // pixel's first byte lands at 2 x 3 + 0 + 0 = 6 in BGR and at
                                    // 6 + 2 = 8 in RGB.
                                    pos = rowOffset * 3 + 3 * c + i;
                                }
                                else //设置为RGB
                                {
                                    pos = rowOffset * 3 + 3 * c + (2 - i);
                                }
                                break;
                            default:
                                break;
                        }

                        // The start offset is added after the layout index, so every layout is
                        // shifted by the same number of floats.
                        pos += startInd;
                        _dataBuffer[pos] = value;
                    }
                }
            }
        }

        /// <summary>
        /// 从图片数据中提取出彩色图的数据到类内部数据列表中（调用cpp实现）
        /// </summary>
        /// <param name="startInd">存储到类内数据缓存的起始索引位置</param>
        private void ExtractRGB24AsColorCpp(int startInd)
        {
            var imgHandler = GCHandle.Alloc(_resizedImage.DataBuffer, GCHandleType.Pinned);//固定内存
            IntPtr imgPtr = imgHandler.AddrOfPinnedObject();
            StructImageInfo srcImgInfo = new StructImageInfo()
            {
                width = _resizedImage.Width,
                height = _resizedImage.Height,
                channel = _resizedImage.BytesPerPixel,
                pData = imgPtr
            };

            var tensorHandler = GCHandle.Alloc(_dataBuffer, GCHandleType.Pinned);
            IntPtr tensorPtr = tensorHandler.AddrOfPinnedObject();//float类型占用四个字节
            // Moves the destination by startInd floats of four bytes each, as in the gray wrapper.
            tensorPtr = IntPtr.Add(tensorPtr, startInd * 4);
            // The channel order reaches native code only as reverseInputChannels, and the axis
            // order goes as its int value.
            StructExtractInfo extractInfo = new StructExtractInfo()
            {
                meanValueType = (int)_meanValueType,
                meanR = _meanR,
                meanG = _meanG,
                meanB = _meanB,
                scaleValueType = (int)_scaleValueType,
                scaleR = _scaleR,
                scaleG = _scaleG,
                scaleB = _scaleB,
                normalizationType = (int)_normalizationType,
                reverseInputChannels = _channelOrder == EnumChannelOrder.BGR,
                axisOrder = (int)_axisOrder,
            };
            // Both pins are released before the return code is checked, so a failing call still
            // unpins the arrays.
            int error = ExtractRGB24AsColor(srcImgInfo, tensorPtr, extractInfo);
            if (imgHandler.IsAllocated)
            {
                imgHandler.Free();
            }
            if (tensorHandler.IsAllocated)
            {
                tensorHandler.Free();
            }
            if (error != 0) throw new Exception("Failed at calling cpp func: ExtractRGB24AsColor.(error code: " + error.ToString() + ").");
        }

        //释放内存
        private void DoDispose()
        {
            _resizedImage.Dispose();
            _croppedROIImage.Dispose();
            _moldedImage.Dispose();
        }

        //计算均值
        private void CalcMean(out float meanR, out float meanG, out float meanB, out float meanImg)
        {
            meanR = 0.0f;
            meanG = 0.0f;
            meanB = 0.0f;

            int numberOfValidPixels;
            // The pixel count comes from the canvas dimensions, so exactly width x height x 3
            // bytes are read.
            numberOfValidPixels = _resizedImage.Width * _resizedImage.Height;

            byte[] imgDataBuffer = _resizedImage.DataBuffer;
            for (int c = 0; c < numberOfValidPixels; ++c)
            {
                int dataBufferPos = 3 * c;
                // Byte positions 0, 1, 2 are read as B, G, R, the order the rest of the class
                // follows.
                meanB += imgDataBuffer[dataBufferPos];
                meanG += imgDataBuffer[dataBufferPos + 1];
                meanR += imgDataBuffer[dataBufferPos + 2];
            }
            // The float sums become per-channel averages here, and the gray mean is the weighted
            // sum of those averages.
            meanR /= numberOfValidPixels;
            meanG /= numberOfValidPixels;
            meanB /= numberOfValidPixels;
            meanImg = PixelRGBToGray(meanR, meanG, meanB);
        }

        //计算方差
        private void CalcStd(float meanR, float meanG, float meanB, float meanImg,
            out float stdR, out float stdG, out float stdB, out float stdImg)
        {
            // Squared deviations are summed in double before the final square root.
            double stdPowR = 0.0;
            double stdPowG = 0.0;
            double stdPowB = 0.0;
            double stdPowImg = 0.0;

            int numberOfValidPixels;
            numberOfValidPixels = _resizedImage.Width * _resizedImage.Height;

            byte[] imgDataBuffer = _resizedImage.DataBuffer;
            for (int c = 0; c < numberOfValidPixels; ++c)
            {
                int dataBufferPos = 3 * c;
                byte valueB = imgDataBuffer[dataBufferPos];
                byte valueG = imgDataBuffer[dataBufferPos + 1];
                byte valueR = imgDataBuffer[dataBufferPos + 2];

                stdPowB += Math.Pow((valueB - meanB), 2);
                stdPowG += Math.Pow((valueG - meanG), 2);
                stdPowR += Math.Pow((valueR - meanR), 2);
                // The image-wide value pools the squared distances of all three channels from the
                // single gray mean, hence the 3N divisor below.
                stdPowImg += Math.Pow((valueR - meanImg), 2) + Math.Pow((valueG - meanImg), 2) + Math.Pow((valueB - meanImg), 2);
            }
            // Dividing by N rather than N - 1 gives the population standard deviation.
            stdR = (float)Math.Sqrt(stdPowR / numberOfValidPixels);
            stdG = (float)Math.Sqrt(stdPowG / numberOfValidPixels);
            stdB = (float)Math.Sqrt(stdPowB / numberOfValidPixels);
            // Example: one pixel with B, G, R = 10, 20, 30 and measured means has gray mean 21.85;
            // squared deviations 140.42 + 3.42 + 66.42 = 210.27 divided by 3 give 70.09, so stdImg
            // is about 8.37 while each per-channel value is 0.
            stdImg = (float)Math.Sqrt(stdPowImg / (numberOfValidPixels * 3));
        }

        //计算最大、最小值
        private void CalcMinMax(out float minR, out float maxR, out float minG, out float maxG, out float minB, out float maxB, out float minImg, out float maxImg)
        {
            // Starting at the float extremes lets the first pixel replace them, so each
            // per-channel result ends within 0 to 255.
            minR = float.MaxValue;
            minG = float.MaxValue;
            minB = float.MaxValue;
            maxR = float.MinValue;
            maxG = float.MinValue;
            maxB = float.MinValue;

            int numberOfValidPixels;
            numberOfValidPixels = _resizedImage.Width * _resizedImage.Height;

            byte[] imgDataBuffer = _resizedImage.DataBuffer;
            for (int c = 0; c < numberOfValidPixels; ++c)
            {
                int dataBufferPos = 3 * c;
                byte valueB = imgDataBuffer[dataBufferPos];
                byte valueG = imgDataBuffer[dataBufferPos + 1];
                byte valueR = imgDataBuffer[dataBufferPos + 2];

                if (valueR < minR) minR = valueR;
                if (valueR > maxR) maxR = valueR;

                if (valueG < minG) minG = valueG;
                if (valueG > maxG) maxG = valueG;

                if (valueB < minB) minB = valueB;
                if (valueB > maxB) maxB = valueB;
            }
            // The image-wide limits are taken through LINQ over the whole byte buffer, with all
            // channels pooled rather than per pixel gray values.
            minImg = imgDataBuffer.Min();
            maxImg = imgDataBuffer.Max();
        }

        //计算灰度像素值
        private float PixelRGBToGray(float Rvalue, float Gvalue, float Bvalue)
        {
            // The weights sum to 1, so equal inputs map to themselves, e.g. 100, 100, 100 gives
            // 100; callers that pass the bytes in B, G, R order depend on the parameter positions,
            // not the names.
            return 0.299f * Rvalue + 0.587f * Gvalue + 0.114f * Bvalue;
        }

        private RawImage ResizeBilinearWithCpp(RawImage image, int dstWidth, int dstHeight)
        {
            // The source array stays pinned only for the duration of the native call.
            var imgHandler = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgPtr = imgHandler.AddrOfPinnedObject();
            StructImageInfo srcImgInfo = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgPtr
            };

            // The destination is a new image of the requested size with the source's color type
            // and bytes per pixel.
            RawImage dstImg = new RawImage(new byte[dstWidth * dstHeight * image.BytesPerPixel], dstWidth, dstHeight, image.ColorType);
            var dstImgHandler = GCHandle.Alloc(dstImg.DataBuffer, GCHandleType.Pinned);
            IntPtr dstImgPtr = dstImgHandler.AddrOfPinnedObject();
            StructImageInfo dstImgInfo = new StructImageInfo()
            {
                width = dstImg.Width,
                height = dstImg.Height,
                channel = dstImg.BytesPerPixel,
                pData = dstImgPtr
            };

            // Both pins are released before the return code is checked.
            int error = ResizeBilinear(srcImgInfo, ref dstImgInfo);
            if (imgHandler.IsAllocated)
            {
                imgHandler.Free();
            }
            if (dstImgHandler.IsAllocated)
            {
                dstImgHandler.Free();
            }

            if (error != 0) throw new Exception("Failed at calling cpp func: ResizeBilinear.(error code: " + error.ToString() + ").");

            // The caller owns the returned image and must dispose it, as DoResizeCpp does.
            return dstImg;
        }
        private void ResizeBilinearWithCpp(RawImage image, int dstWidth, int dstHeight, ref byte[] dstImgDataBuffer)
        {
            int channel = image.BytesPerPixel;
            int numel = dstWidth * dstHeight * channel;

            // A buffer already long enough is reused as is; a shorter one is replaced by
            // Array.Resize, which allocates a new array and copies the old contents, and the new
            // array reaches the caller through ref.
            if (dstImgDataBuffer.Length < numel)
            {
                Array.Resize(ref dstImgDataBuffer, numel);
            }

            var imgHandler = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgPtr = imgHandler.AddrOfPinnedObject();
            StructImageInfo srcImgInfo = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgPtr
            };

            // Pinning happens after the possible resize, so the pointer refers to the array the
            // caller finally holds.
            var dstImgHandler = GCHandle.Alloc(dstImgDataBuffer, GCHandleType.Pinned);
            IntPtr dstImgPtr = dstImgHandler.AddrOfPinnedObject();
            // The descriptor uses the requested size, not the buffer length, so extra bytes of a
            // longer buffer are left outside the described image.
            StructImageInfo dstImgInfo = new StructImageInfo()
            {
                width = dstWidth,
                height = dstHeight,
                channel = channel,
                pData = dstImgPtr
            };

            int error = ResizeBilinear(srcImgInfo, ref dstImgInfo);
            if (imgHandler.IsAllocated)
            {
                imgHandler.Free();
            }
            if (dstImgHandler.IsAllocated)
            {
                dstImgHandler.Free();
            }

            if (error != 0) throw new Exception("Failed at calling cpp func: ResizeBilinear.(error code: " + error.ToString() + ").");
        }

        //填充pad值
        private void FillPadValWithCpp(RawImage image, byte[] padValue)
        {
            // The canvas buffer and the pad array are both pinned; the pad array here holds one
            // byte per canvas channel, in B, G, R order.
            var imgHandler = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgPtr = imgHandler.AddrOfPinnedObject();
            StructImageInfo srcImgInfo = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgPtr
            };

            var padPtrHandler = GCHandle.Alloc(padValue, GCHandleType.Pinned);
            IntPtr padPtr = padPtrHandler.AddrOfPinnedObject();
            // The descriptor is passed by ref, but its fields are set from the canvas and not read
            // back afterwards.
            int error = FillWithPadValue(ref srcImgInfo, padPtr);
            if (imgHandler.IsAllocated)
            {
                imgHandler.Free();
            }
            if (padPtrHandler.IsAllocated)
            {
                padPtrHandler.Free();
            }
            if (error != 0) throw new Exception("Failed at calling cpp func: FillWithPadValue.(error code: " + error.ToString() + ").");
        }

        //裁剪ROI区域
        private RawImage CropRectWithCpp(RawImage image, Rect cropRect)
        {
            var imgHandler = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgPtr = imgHandler.AddrOfPinnedObject();
            StructImageInfo srcImgInfo = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgPtr
            };

            // The new destination is the rectangle size times the source bytes per pixel, e.g. 480
            // x 480 x 3 = 691200 bytes.
            RawImage dstImg = new RawImage(new byte[cropRect.Width * cropRect.Height * image.BytesPerPixel],
                cropRect.Width, cropRect.Height, image.ColorType);
            var dstImgHandler = GCHandle.Alloc(dstImg.DataBuffer, GCHandleType.Pinned);
            IntPtr dstImgPtr = dstImgHandler.AddrOfPinnedObject();
            StructImageInfo dstImgInfo = new StructImageInfo()
            {
                width = dstImg.Width,
                height = dstImg.Height,
                channel = dstImg.BytesPerPixel,
                pData = dstImgPtr
            };
            // The managed Rect is copied field by field into the struct the native call expects.
            StructRect cropRectInCpp = new StructRect()
            {
                left = cropRect.Left,
                top = cropRect.Top,
                width = cropRect.Width,
                height = cropRect.Height,
            };

            int error = CropRect(srcImgInfo, cropRectInCpp, ref dstImgInfo);
            if (imgHandler.IsAllocated)
            {
                imgHandler.Free();
            }
            if (dstImgHandler.IsAllocated)
            {
                dstImgHandler.Free();
            }
            if (error != 0) throw new Exception("Failed at calling cpp func: CropRect.(error code: " + error.ToString() + ").");

            // The caller disposes the returned image.
            return dstImg;
        }
        //裁剪ROI区域
        private void CropRectWithCpp(RawImage image, Rect cropRect, ref byte[] dstImgDataBuffer)
        {
            int channel = image.BytesPerPixel;
            int dstWidth = cropRect.Width;
            int dstHeight = cropRect.Height;
            int numel = dstWidth * dstHeight * channel;

            // Grows the reused buffer only when it is too short, the same rule as the buffer form
            // of ResizeBilinearWithCpp, and pins it only afterwards.
            if (dstImgDataBuffer.Length < numel)
            {
                Array.Resize(ref dstImgDataBuffer, numel);
            }

            var imgHandler = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            IntPtr imgPtr = imgHandler.AddrOfPinnedObject();
            StructImageInfo srcImgInfo = new StructImageInfo()
            {
                width = image.Width,
                height = image.Height,
                channel = image.BytesPerPixel,
                pData = imgPtr
            };

            var dstImgHandler = GCHandle.Alloc(dstImgDataBuffer, GCHandleType.Pinned);
            IntPtr dstImgPtr = dstImgHandler.AddrOfPinnedObject();
            // Described with the rectangle size and the source channel count, not the buffer
            // length.
            StructImageInfo dstImgInfo = new StructImageInfo()
            {
                width = dstWidth,
                height = dstHeight,
                channel = channel,
                pData = dstImgPtr
            };

            StructRect cropRectInCpp = new StructRect()
            {
                left = cropRect.Left,
                top = cropRect.Top,
                width = cropRect.Width,
                height = cropRect.Height,
            };
            int error = CropRect(srcImgInfo, cropRectInCpp, ref dstImgInfo);
            if (imgHandler.IsAllocated)
            {
                imgHandler.Free();
            }
            if (dstImgHandler.IsAllocated)
            {
                dstImgHandler.Free();
            }
            if (error != 0) throw new Exception("Failed at calling cpp func: CropRect.(error code: " + error.ToString() + ").");
        }

        //粘贴ROI区域
        private void PasteRectWithCpp(RawImage dstImg, RawImage srcImg, Rect pasteRect)
        {
            // Reads from srcImg and writes into dstImg's own buffer, so the destination is changed
            // in place and nothing is returned.
            var imgHandler = GCHandle.Alloc(srcImg.DataBuffer, GCHandleType.Pinned);
            IntPtr imgPtr = imgHandler.AddrOfPinnedObject();
            StructImageInfo srcImgInfo = new StructImageInfo()
            {
                width = srcImg.Width,
                height = srcImg.Height,
                channel = srcImg.BytesPerPixel,
                pData = imgPtr
            };

            var dstImgHandler = GCHandle.Alloc(dstImg.DataBuffer, GCHandleType.Pinned);
            IntPtr dstImgPtr = dstImgHandler.AddrOfPinnedObject();
            StructImageInfo dstImgInfo = new StructImageInfo()
            {
                width = dstImg.Width,
                height = dstImg.Height,
                channel = dstImg.BytesPerPixel,
                pData = dstImgPtr
            };

            // pasteRect gives the position and size inside dstImg; the callers here pass the mold
            // rectangle, whose size equals the source image.
            StructRect pasteRectInCpp = new StructRect()
            {
                left = pasteRect.Left,
                top = pasteRect.Top,
                width = pasteRect.Width,
                height = pasteRect.Height,
            };

            int error = PasteRect(srcImgInfo, pasteRectInCpp, ref dstImgInfo);
            if (imgHandler.IsAllocated)
            {
                imgHandler.Free();
            }
            if (dstImgHandler.IsAllocated)
            {
                dstImgHandler.Free();
            }

            if (error != 0) throw new Exception("Failed at calling cpp func: PasteRect.(error code: " + error.ToString() + ").");
        }

        /// <summary>
        /// 根据roi生成一个大roi（在原有roi向四周扩大一定范围）
        /// </summary>
        /// <param name="roi">原有roi</param>
        /// <param name="size">向四周扩张的像素大小</param>
        /// <param name="imageWidth">图片的宽度</param>
        /// <param name="imageHeight">图片的高度</param>
        /// <returns>扩张后的矩形框</returns>
        private Rect ChangeRectSize(Rect roi, int size, int imageWidth, int imageHeight)
        {
            // Example: a box with left 10, top 20, Right 60 and Bottom 50 expanded by 15 in a 100
            // x 100 image gives left -5, right 75, top 5 and bottom 65, clamped to Rect(0, 5, 75,
            // 60).
            int left = roi.Left - size;
            int right = roi.Right + size;
            int top = roi.Top - size;
            int bottom = roi.Bottom + size;
            // A negative size can make the sides cross; they then collapse to their midpoint, e.g.
            // left 40 and right 30 both become 35, giving zero width.
            if (right < left)
            {
                right = left = (right + left) / 2;
            }
            if (bottom < top)
            {
                bottom = top = (bottom + top) / 2;
            }

            // Each edge is clamped to 0 through the image size, so a box lying fully outside the
            // image ends with zero width or height rather than a negative one.
            left = Math.Min(Math.Max(left, 0), imageWidth);
            right = Math.Min(Math.Max(right, 0), imageWidth);
            top = Math.Min(Math.Max(top, 0), imageHeight);
            bottom = Math.Min(Math.Max(bottom, 0), imageHeight);

            int width = right - left;
            int height = bottom - top;

            return new Rect(left, top, width, height);
        }
        #endregion
    }
}
