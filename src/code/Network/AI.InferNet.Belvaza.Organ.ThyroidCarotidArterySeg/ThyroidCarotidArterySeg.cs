using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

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
