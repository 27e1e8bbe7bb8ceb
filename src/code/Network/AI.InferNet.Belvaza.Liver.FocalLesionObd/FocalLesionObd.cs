using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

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
            // The base YOLO results are passed through PostProcessRemoveOutOfRangeContours with
            // 0.6 as its threshold argument, and only what it returns is reported.
            List<IDetectedObject> detectedResults = new List<IDetectedObject>(base.PostProcess(image));
            return InferenceNetworkUtils.PostProcessRemoveOutOfRangeContours(image, detectedResults, _imageMetas, 0.6f).ToArray();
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

        /// <summary>
        /// 320x320 RGB input, scaled by a constant 255 per channel.
        /// </summary>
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
            // With W set to 0, the output shape is {1, 6375, 9}. 6375 must equal _allBoxesNums,
            // and 9 equals 5 + _classesNums (4).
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
            // Box confidence must reach 0.8 and class confidence 0.55. At most 300 candidates go
            // into filtering and at most 5 results come out.
            _boxConfThres = 0.8f;
            _clsConfThres = 0.55f;
            _postProcessTopK = 300;
            // IoU and IoS filtering at 0.3 is applied both within a class and across classes.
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
