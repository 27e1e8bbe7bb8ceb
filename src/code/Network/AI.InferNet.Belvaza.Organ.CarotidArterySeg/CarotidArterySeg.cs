using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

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

        /// <summary>
        /// One input channel and one output channel, so the output shape is {1, 1, 256, 256}.
        /// </summary>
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
            // _channelOrder is not set here, unlike the other networks, so it keeps whatever value
            // it already had.
            _normType = EnumNormalizationType.None;

            // With a single output channel, the area rule and the confidence map are keyed by
            // class 0, not class 1. Regions are judged by PixelInMask with 500.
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
