using AI.Common;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AI.InferNet.Belvaza.ScanPart
{
    /// <summary>
    /// 人体部位识别网络
    /// BreastAbdomenNeck
    /// </summary>
    public class BreastAbdomenNeckClr : InferNetOnnxClassifierBasic
    {
        /// <inheritdoc/>
        protected override string NetworkHashCode
        {
            get { return "20375d7171837c2a303770edbb7ba41e"; }
        }

        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName
        {
            get { return "AI.InferNet.Belvaza.ScanPart.BreastAbdomenNeckClr.emd"; }
        }

        /// <summary>
        /// Clone 函数
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new BreastAbdomenNeckClr();
            }
            else
            {
                return new BreastAbdomenNeckClr(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// BreastAbdomenNeckClr
        /// </summary>
        public BreastAbdomenNeckClr() : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// BreastAbdomenNeckClr
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public BreastAbdomenNeckClr(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        private void ModelParamsAssign()
        {
            //input
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 224;
            _modelInputW = 224;
            _modelInputC = 3;

            //output
            _outputVariableName = "532";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 5;
            _modelOutputH = 0;
            _modelOutputW = 0;

            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.ConstantScale;
            _scaleR = 255f;
            _scaleG = 255f;
            _scaleB = 255f;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;
        }
    }
}
namespace AI.InferNet.Belvaza.Organ
{
    /// <summary>
    /// 乳腺病灶分割
    /// BreastGlandSeg
    /// </summary>
    public class BreastGlandSeg : InferNetOnnxSemanticSegBasic
    {
        /// <inheritdoc/>
        protected override string NetworkHashCode
        {
            get { return "51508f38e9ba2094a96375e82f8efc27"; }
        }

        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName
        {
            get { return "AI.InferNet.Belvaza.Organ.BreastGlandSeg.emd"; }
        }


        /// <summary>
        /// Clone 函数
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new BreastGlandSeg();
            }
            else
            {
                return new BreastGlandSeg(_trainedModel, _sessionOption);
            }
        }


        /// <summary>
        /// BreastGlandSeg
        /// </summary>
        public BreastGlandSeg() : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// BreastGlandSeg
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public BreastGlandSeg(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();

            //设置主程序相关参数
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        private void ModelParamsAssign()
        {
            //input
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 256;
            _modelInputW = 256;
            _modelInputC = 3;

            //output
            _outputVariableName = "740";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 2;
            _modelOutputH = 256;
            _modelOutputW = 256;

            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.ConstantScale;
            _scaleR = 255f;
            _scaleG = 255f;
            _scaleB = 255f;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;

            LesionAreaSelectInfo _lesion_0_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.01f, 1.0f);
            SemanticSegmentationPostProcessParams _lesion_0 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_0_1 }, 3);
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, _lesion_0 }
            };

            ConfidenceMapInfo _detectedInfo = new ConfidenceMapInfo(0.5f, 1f, 0.5f, 0.9f);
            _confidenceMapInfo = new Dictionary<int, ConfidenceMapInfo>()
            {
                { 0, _detectedInfo },
                { 1, _detectedInfo }
            };
        }
    }
}
namespace AI.InferNet.Belvaza.Organ
{
    /// <summary>
    /// 颈动脉血管分割
    /// CarotidArterySeg
    /// </summary>
    public class CarotidArterySeg : InferNetOnnxSemanticSegBasic
    {
        /// <inheritdoc/>
        protected override string NetworkHashCode
        {
            get { return "0e4d656e0ede791eb97ee9c905f0f3af"; }
        }

        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName
        {
            get { return "AI.InferNet.Belvaza.Organ.CarotidArterySeg.emd"; }
        }


        /// <summary>
        /// Clone 函数
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new CarotidArterySeg();
            }
            else
            {
                return new CarotidArterySeg(_trainedModel, _sessionOption);
            }
        }


        /// <summary>
        /// CarotidArterySeg
        /// </summary>
        public CarotidArterySeg() : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// CarotidArterySeg
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public CarotidArterySeg(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();

            //设置主程序相关参数
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        private void ModelParamsAssign()
        {
            //input
            _inputVariableName = "Input3";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 256;
            _modelInputW = 256;
            _modelInputC = 1;

            //output
            _outputVariableName = "StableSigmoid2537_Output_0";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 1;
            _modelOutputH = 256;
            _modelOutputW = 256;

            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.None;
            _normType = EnumNormalizationType.None;

            LesionAreaSelectInfo _lesion_0_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.PixelInMask, 500f, -1.0f);
            SemanticSegmentationPostProcessParams _lesion_0 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_0_1 }, 1);
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 0, _lesion_0 }
            };

            ConfidenceMapInfo _detectedInfo = new ConfidenceMapInfo(0.5f, 1f, 0.5f, 0.9f);
            _confidenceMapInfo = new Dictionary<int, ConfidenceMapInfo>()
            {
                { 0, _detectedInfo }
            };
        }
    }
}
namespace AI.InferNet.Belvaza.Organ
{
    /// <summary>
    /// 肝脏胆囊肾脏脾脏分割
    /// LiverGallbladderKidneySpleenSeg
    /// </summary>
    public class LiverGallbladderKidneySpleenSeg : InferNetOnnxSemanticSegBasic
    {
        /// <inheritdoc/>
        protected override string NetworkHashCode
        {
            get { return "a62fa82fa722a03f14dd7f8307bcbd94"; }
        }

        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName
        {
            get { return "AI.InferNet.Belvaza.Organ.LiverGallbladderKidneySpleenSeg.emd"; }
        }


        /// <summary>
        /// Clone 函数
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new LiverGallbladderKidneySpleenSeg();
            }
            else
            {
                return new LiverGallbladderKidneySpleenSeg(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// LiverGallbladderKidneySpleenSeg
        /// </summary>
        public LiverGallbladderKidneySpleenSeg() : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// LiverGallbladderKidneySpleenSeg
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public LiverGallbladderKidneySpleenSeg(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();

            //设置主程序相关参数
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        private void ModelParamsAssign()
        {
            //input
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 256;
            _modelInputW = 256;
            _modelInputC = 1;

            //output
            _outputVariableName = "583";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 5;
            _modelOutputH = 256;
            _modelOutputW = 256;

            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.None;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;

            LesionAreaSelectInfo _lesion_0_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.033333335f, 1f);
            SemanticSegmentationPostProcessParams _lesion_0 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_0_1 }, 1);
            LesionAreaSelectInfo _lesion_1_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.01f, 1f);
            SemanticSegmentationPostProcessParams _lesion_1 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_1_1 }, 1);
            LesionAreaSelectInfo _lesion_2_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.02f, 1f);
            SemanticSegmentationPostProcessParams _lesion_2 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_2_1 }, 1);
            LesionAreaSelectInfo _lesion_3_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.033333335f, 1f);
            SemanticSegmentationPostProcessParams _lesion_3 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_3_1 }, 1);
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, _lesion_0 },
                { 2, _lesion_1 },
                { 3, _lesion_2 },
                { 4, _lesion_3 }
            };

            ConfidenceMapInfo _detectedInfo = new ConfidenceMapInfo(0.5f, 1f, 0.5f, 0.9f);
            _confidenceMapInfo = new Dictionary<int, ConfidenceMapInfo>()
            {
                { 0, _detectedInfo },
                { 1, _detectedInfo },
                { 2, _detectedInfo },
                { 3, _detectedInfo },
                { 4, _detectedInfo }
            };
        }
    }
}
namespace AI.InferNet.Belvaza.Organ
{
    /// <summary>
    /// ThyroidCarotidArterySeg
    /// </summary>
    public class ThyroidCarotidArterySeg : InferNetOnnxSemanticSegBasic
    {
        /// <inheritdoc/>
        protected override string NetworkHashCode
        {
            get { return "bf857c4988c8330ac93105a92be31a4e"; }
        }

        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName
        {
            get { return "AI.InferNet.Belvaza.Organ.ThyroidCarotidArterySeg.emd"; }
        }

        /// <summary>
        /// 后处理函数
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            return InferenceNetworkUtils.GenericSemanticSegmentationPostProcess(_detectedResultData, _outputAxisOrder, _imageMetas, _modelOutputC, _segPostProcessParam, true).ToArray();
        }
        
        /// <summary>
        /// Clone 函数
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new ThyroidCarotidArterySeg();
            }
            else
            {
                return new ThyroidCarotidArterySeg(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// ThyroidCarotidArterySeg
        /// </summary>
        public ThyroidCarotidArterySeg() : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// ThyroidCarotidArterySeg
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public ThyroidCarotidArterySeg(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();

            //设置主程序相关参数
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        private void ModelParamsAssign()
        {
            //input
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 256;
            _modelInputW = 256;
            _modelInputC = 3;

            //output
            _outputVariableName = "755";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 6;
            _modelOutputH = 256;
            _modelOutputW = 256;

            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.ConstantScale;
            _scaleR = 255f;
            _scaleG = 255f;
            _scaleB = 255f;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;

            LesionAreaSelectInfo _lesion_1_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.04f, 1f);
            SemanticSegmentationPostProcessParams _lesion_1 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_1_1 }, 2);
            LesionAreaSelectInfo _lesion_2_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.04f, 1f);
            SemanticSegmentationPostProcessParams _lesion_2 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_2_1 }, 1);
            LesionAreaSelectInfo _lesion_3_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.01f, 1f);
            SemanticSegmentationPostProcessParams _lesion_3 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_3_1 }, 2);
            LesionAreaSelectInfo _lesion_4_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.01f, 1f);
            SemanticSegmentationPostProcessParams _lesion_4 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_4_1 }, 1);
            LesionAreaSelectInfo _lesion_5_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.04f, 1f);
            SemanticSegmentationPostProcessParams _lesion_5 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_5_1 }, 1);
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, _lesion_1 },
                { 2, _lesion_2 },
                { 3, _lesion_3 },
                { 4, _lesion_4 },
                { 5, _lesion_5 }
            };

            ConfidenceMapInfo _detectedInfo = new ConfidenceMapInfo(0.5f, 1f, 0.5f, 0.9f);
            _confidenceMapInfo = new Dictionary<int, ConfidenceMapInfo>()
            {
                { 1, _detectedInfo },
                { 2, _detectedInfo },
                { 3, _detectedInfo },
                { 4, _detectedInfo },
                { 5, _detectedInfo }
            };
        }
    }
}
namespace AI.InferNet.Belvaza.Liver
{
    /// <summary>
    /// DiffuseLesionClr
    /// </summary>
    public class DiffuseLesionClr : InferNetOnnxClassifierBasic
    {

        private MoldedImage _moldedImageRGB;
        private MoldedImage _moldedImageGray;
        /// <summary>
        /// 输入数据缓存
        /// </summary>
        protected float[] _inputDataBuffer;
        private int _rectRoiIndexRGB;
        private int _rectExpandSizeRGB;
        private int _maskRoiIndexRGB;
        private int _maskKernelSizeRGB;
        private int _rectRoiIndexGray;
        private int _rectExpandSizeGray;
        private int _maskRoiIndexGray;
        private int _maskKernelSizeGray;

        /// <inheritdoc/>
        protected override string NetworkHashCode
        {
            get { return "737ec50f62dad40a691a08c2912bb57d"; }
        }

        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName
        {
            get { return "AI.InferNet.Belvaza.Liver.DiffuseLesionClr.emd"; }
        }


        /// <summary>
        ///加载预加载模型到内存
        /// </summary>
        /// <param name="config"> 模型配置</param>
        /// <param name="device">执行设备</param>
        /// <param name="trainedNetwork">预加载权重</param>
        public override void LoadNetwork(InferenceConfig config, EnumDeviceType device, byte[] trainedNetwork)
        {
            //可能会抛出异常
            if (device != EnumDeviceType.CPU)
            {
                throw new ArgumentOutOfRangeException("device", "The expected type of device is:" + EnumDeviceType.CPU.ToString() + ",but got:" + device.ToString() + ".");
            }

            //配置网络参数
            int cpuCores = Convert.ToInt32(config.GetConfig(EnumInferenceConfigKey.CPU_THREADS_NUM, device));
            _sessionOption = new SessionOptions() { InterOpNumThreads = cpuCores, IntraOpNumThreads = cpuCores };

            //绑定网络
            lock (_modelLocker)
            {
                //防止重复加载模型的情况
                if (_modelLoaded)
                {
                    _inferSession.Dispose();
                    _inputValue?.Dispose();
                    _outputValue?.Dispose();
                }

                _inferSession = new InferenceSession(trainedNetwork, _sessionOption);
                List<int[]> inputsValueShapes = new List<int[]>() { _inputVariableShape };
                List<int[]> outputsValueShapes = new List<int[]>() { _outputVariableShape };
                _inputTensorNames = new string[] { _inputVariableName };
                _outputTensorNames = new string[] { _outputVariableName };
                InferenceNetworkUtils.CheckOnnxModel(_inferSession, _inputTensorNames, _outputTensorNames, inputsValueShapes, outputsValueShapes);
            }


            int detectdResultDataLen = 1;
            foreach (int value in _outputVariableShape)
            {
                detectdResultDataLen *= value;
            }
            _detectedResultData = new float[detectdResultDataLen];



            DenseTensor<float> _input_value = new DenseTensor<float>(_inputDataBuffer, _inputVariableShape);
            DenseTensor<float> _output_value = new DenseTensor<float>(_detectedResultData, _outputVariableShape);

            _inputValue = FixedBufferOnnxValue.CreateFromTensor(_input_value);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(_output_value);
            _inputValues = new FixedBufferOnnxValue[] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[] { _outputValue };

            _trainedModel = new byte[trainedNetwork.Length];
            Buffer.BlockCopy(trainedNetwork, 0, _trainedModel, 0, trainedNetwork.Length);
            _modelLoaded = true;
        }

        /// <inheritdoc/>
        public override void PreProcess(InferenceNetworkInputImage image)
        {
            if (!_modelLoaded)
            {
                throw new ArgumentNullException("_inferSession", "The model should be successfully loaded before use.");
            }

            _moldedImageRGB.Process(image);
            _moldedImageGray.Process(image);

            int dimDot = _modelInputH * _modelInputW;

            if (_inputAxisOrder == EnumAxisOrder.HWC)
            {
                for (int i = 0; i < dimDot; i++)
                {
                    _inputDataBuffer[i * 4] = _moldedImageRGB.DataBuffer[i * 3] / 255.0f;
                    _inputDataBuffer[i * 4 + 1] = _moldedImageRGB.DataBuffer[i * 3 + 1] / 255.0f;
                    _inputDataBuffer[i * 4 + 2] = _moldedImageRGB.DataBuffer[i * 3 + 2] / 255.0f;
                    _inputDataBuffer[i * 4 + 3] = _moldedImageGray.DataBuffer[i] / 255.0f;
                }
            }
            else
            {
                int sizeFloatInByte = 4;
                Buffer.BlockCopy(_moldedImageRGB.DataBuffer, 0, _inputDataBuffer, 0, _moldedImageRGB.DataBuffer.Length * sizeFloatInByte);
                Buffer.BlockCopy(_moldedImageGray.DataBuffer, 0, _inputDataBuffer, _moldedImageRGB.DataBuffer.Length * sizeFloatInByte, _moldedImageGray.DataBuffer.Length * sizeFloatInByte);

                for (int i = 0; i < _inputDataBuffer.Length; i++)
                {
                    _inputDataBuffer[i] = _inputDataBuffer[i] / 255.0f;
                }
            }
        }

        /// <inheritdoc/>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            float _maxConfidence = _detectedResultData.Max();
            int _maxIndex = Array.IndexOf(_detectedResultData, _maxConfidence);

            float threshold = 0.5f;
            if (_maxConfidence < threshold && _maxIndex != 0)
            {
                _maxIndex = 0;
                _maxConfidence = _detectedResultData[_maxIndex];
            }

            DetectedObject objectInfo = new DetectedObject(_maxIndex, _maxConfidence);
            return new IDetectedObject[] { objectInfo };
        }
        /// <summary>
        /// Clone 函数
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new DiffuseLesionClr();
            }
            else
            {
                return new DiffuseLesionClr(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// DiffuseLesionClr
        /// </summary>
        public DiffuseLesionClr() : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// DiffuseLesionClr
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public DiffuseLesionClr(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();

            //设置主程序相关参数
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        private void ModelParamsAssign()
        {
            //input
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 224;
            _modelInputW = 224;
            _modelInputC = 4;

            //output
            _outputVariableName = "564";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 5;
            _modelOutputH = 0;
            _modelOutputW = 0;

            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.None;

            //手动改动，不要放到CS_Network_gen.py生成
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;

            //改动过的参数
            _rectRoiIndexRGB = 1;
            _rectExpandSizeRGB = 0;
            _maskRoiIndexRGB = -1;
            _maskKernelSizeRGB = 0;
            _rectRoiIndexGray = 1;
            _rectExpandSizeGray = 0;
            _maskRoiIndexGray = 0;
            _maskKernelSizeGray = 0;

        }
        /// <summary>
        /// 辅助构建参数
        /// </summary>
        protected override void ConstructIntermediateVariables()
        {
            _moldedImageRGB = new MoldedImage(_modelInputH, _modelInputW, 3, _resizeMode, _meanValueType, _meanR, _meanG, _meanB, _scaleType, _scaleR, _scaleG, _scaleB, _normType, _channelOrder, _inputAxisOrder, _rectRoiIndexRGB, _rectExpandSizeRGB, _maskRoiIndexRGB, _maskKernelSizeRGB);
            _moldedImageGray = new MoldedImage(_modelInputH, _modelInputW, 1, _resizeMode, _meanValueType, _meanR, _meanG, _meanB, _scaleType, _scaleR, _scaleG, _scaleB, _normType, _channelOrder, _inputAxisOrder, _rectRoiIndexGray, _rectExpandSizeGray, _maskRoiIndexGray, _maskKernelSizeGray);


            _inputDataBuffer = new float[_modelInputH * _modelInputW * _modelInputC];
            if (_inputAxisOrder == EnumAxisOrder.CHW)
            {
                _inputVariableShape = new int[] { 1, _modelInputC, _modelInputH, _modelInputW };
            }
            else
            {
                _inputVariableShape = new int[] { 1, _modelInputH, _modelInputW, _modelInputC };
            }


            List<int> outputShape = new List<int>
            {
                1
            };

            if (_outputAxisOrder == EnumAxisOrder.CHW)
            {
                if (_modelOutputC != 0)
                {
                    outputShape.Add(_modelOutputC);
                }
                if (_modelOutputH != 0)
                {
                    outputShape.Add(_modelOutputH);
                }
                if (_modelOutputW != 0)
                {
                    outputShape.Add(_modelOutputW);
                }
            }
            else
            {
                if (_modelOutputH != 0)
                {
                    outputShape.Add(_modelOutputH);
                }
                if (_modelOutputW != 0)
                {
                    outputShape.Add(_modelOutputW);
                }
                if (_modelOutputC != 0)
                {
                    outputShape.Add(_modelOutputC);
                }
            }

            _outputVariableShape = outputShape.ToArray();
        }


        /// <summary>
        /// 辅助构建参数
        /// </summary>
        protected override void ConstructClonedModelRelatedVariables(byte[] trainedModel, SessionOptions sessionOption)
        {
            //配置网络参数，sessionOption先手动复制
            _sessionOption = new SessionOptions
            {
                InterOpNumThreads = sessionOption.InterOpNumThreads,
                IntraOpNumThreads = sessionOption.IntraOpNumThreads
            };

            //绑定网络
            lock (_modelLocker)
            {
                _inferSession = new InferenceSession(trainedModel, sessionOption);
            }
            _inputTensorNames = new string[] { _inputVariableName };
            _outputTensorNames = new string[] { _outputVariableName };

            int detectdResultDataLen = 1;
            foreach (int value in _outputVariableShape)
            {
                detectdResultDataLen *= value;
            }
            _detectedResultData = new float[detectdResultDataLen];

            DenseTensor<float> _input_value = new DenseTensor<float>(_inputDataBuffer, _inputVariableShape);
            DenseTensor<float> _output_value = new DenseTensor<float>(_detectedResultData, _outputVariableShape);

            _inputValue = FixedBufferOnnxValue.CreateFromTensor(_input_value);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(_output_value);
            _inputValues = new FixedBufferOnnxValue[] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[] { _outputValue };

            _trainedModel = new byte[trainedModel.Length];
            Buffer.BlockCopy(trainedModel, 0, _trainedModel, 0, trainedModel.Length);
            _modelLoaded = true;
        }
    }
}
namespace AI.InferNet.Belvaza.Liver
{
    /// <summary>
    /// FocalLesionObd
    /// </summary>
    public class FocalLesionObd : InferNetOnnxObjectDetectorYOLOBasic
    {
        /// <inheritdoc/>
        protected override string NetworkHashCode
        {
            get { return "6465d52112997cad10c720e2fcf6ecb3"; }
        }

        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName
        {
            get { return "AI.InferNet.Belvaza.Liver.FocalLesionObd.emd"; }
        }

        /// <summary>
        /// 后处理函数
        /// 采用以AI.Common.DetectedObject为实现接口的结果数组
        /// 后处理：输出分类+检测框
        /// </summary>
        /// <returns></returns>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            List<IDetectedObject> result0 = new List<IDetectedObject>(base.PostProcess(image));
            return InferenceNetworkUtils.PostProcessRemoveOutOfRangeContours(image, result0, _imageMetas, 0.6f).ToArray();
        }

        /// <summary>
        /// Clone 函数
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new FocalLesionObd();
            }
            else
            {
                return new FocalLesionObd(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// FocalLesionObd
        /// </summary>
        public FocalLesionObd() : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// FocalLesionObd
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public FocalLesionObd(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();

            //设置主程序相关参数
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        private void ModelParamsAssign()
        {
            //input
            _inputVariableName = "images";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 320;
            _modelInputW = 320;
            _modelInputC = 3;

            //output
            _outputVariableName = "output";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 6375;
            _modelOutputH = 9;
            _modelOutputW = 0;

            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.ConstantScale;
            _scaleR = 255f;
            _scaleG = 255f;
            _scaleB = 255f;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.RGB;


            _resultDataLength = 6;
            _maskRoiIndex = 0;
            _allBoxesNums = 6375;
            _classesNums = 4;
            _maxDet = 5;
            _boxConfThres = 0.8f;
            _clsConfThres = 0.55f;
            _postProcessTopK = 300;
            _enableIouFilt = true;
            _enableIosFilt = true;
            _iouFltth = 0.3f;
            _iosFltth = 0.3f;
            _enableUnion = false;
            _enableIouFiltDiffCls = true;
            _enableIosFiltDiffCls = true;
            _iouFltthDiffCls = 0.3f;
            _iosFltthDiffCls = 0.3f;
        }
    }
}
namespace AI.InferNet.Belvaza.Liver
{
    /// <summary>
    /// LesionContourSeg
    /// </summary>
    public class LesionContourSeg : InferNetOnnxSemanticSegBasic
    {
        /// <inheritdoc/>
        protected override string NetworkHashCode
        {
            get { return "03c0a6d0015080e21cc4ed3823f57b37"; }
        }

        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName
        {
            get { return "AI.InferNet.Belvaza.Liver.LesionContourSeg.emd"; }
        }


        /// <summary>
        /// Clone 函数
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new LesionContourSeg();
            }
            else
            {
                return new LesionContourSeg(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// LesionContourSeg
        /// </summary>
        public LesionContourSeg() : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// LesionContourSeg
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public LesionContourSeg(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();

            //设置主程序相关参数
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        private void ModelParamsAssign()
        {
            //input
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 128;
            _modelInputW = 128;
            _modelInputC = 1;

            //output
            _outputVariableName = "660";
            _outputAxisOrder = EnumAxisOrder.HWC;
            _modelOutputC = 2;
            _modelOutputH = 128;
            _modelOutputW = 128;

            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.None;

            //手动改动，不要放到CS_Network_gen.py生成
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;

            //改动过的参数
            _rectExpandSize = 30;

            LesionAreaSelectInfo _lesion_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.PixelInMask, 20.0f, -1f);
            SemanticSegmentationPostProcessParams _lesion = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_1 }, 1);
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, _lesion }
            };
        }
    }
}
