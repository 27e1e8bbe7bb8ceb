using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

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

        /// <summary>
        /// 256x256 input with 3 channels, each scaled by a constant 255. The two output channels
        /// give shape {1, 2, 256, 256}.
        /// </summary>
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

            // Only class 1 has an area rule, using RatioInMask with 0.01 and 1.0. The second
            // constructor argument is 3 here, where the other networks pass 1.
            LesionAreaSelectInfo _lesion_0_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.01f, 1.0f);
            SemanticSegmentationPostProcessParams _lesion_0 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_0_1 }, 3);
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, _lesion_0 }
            };

            // Classes 0 and 1 use the same confidence map settings.
            ConfidenceMapInfo _detectedInfo = new ConfidenceMapInfo(0.5f, 1f, 0.5f, 0.9f);
            _confidenceMapInfo = new Dictionary<int, ConfidenceMapInfo>()
            {
                { 0, _detectedInfo },
                { 1, _detectedInfo }
            };
        }
    }
}
