using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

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

        /// <summary>
        /// Five output channels, class 0 plus classes 1 to 4, give shape {1, 5, 256, 256}.
        /// </summary>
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

            // 0.033333335f is the float nearest 1/30. Classes 1 and 4 use it, while classes 2 and
            // 3 use 0.01 and 0.02.
            LesionAreaSelectInfo _lesion_0_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.033333335f, 1f);
            SemanticSegmentationPostProcessParams _lesion_0 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_0_1 }, 1);
            LesionAreaSelectInfo _lesion_1_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.01f, 1f);
            SemanticSegmentationPostProcessParams _lesion_1 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_1_1 }, 1);
            LesionAreaSelectInfo _lesion_2_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.02f, 1f);
            SemanticSegmentationPostProcessParams _lesion_2 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_2_1 }, 1);
            LesionAreaSelectInfo _lesion_3_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.033333335f, 1f);
            SemanticSegmentationPostProcessParams _lesion_3 = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_3_1 }, 1);
            // Keys 1 to 4 map to _lesion_0 to _lesion_3, offset by one. Class 0 has no area rule.
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, _lesion_0 },
                { 2, _lesion_1 },
                { 3, _lesion_2 },
                { 4, _lesion_3 }
            };

            // The confidence map covers all five channels, including class 0, with identical
            // settings.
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
