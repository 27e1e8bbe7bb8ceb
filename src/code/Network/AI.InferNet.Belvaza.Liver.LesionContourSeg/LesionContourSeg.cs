using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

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

        /// <summary>
        /// 128x128 single-channel input. The output has two 128x128 channels.
        /// </summary>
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
            // The output is declared HWC while the input is CHW, so the output dimensions are
            // ordered H, W, C.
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

            // Area selection is configured for class 1 only; class 0 has no entry.
            LesionAreaSelectInfo _lesion_1 = new LesionAreaSelectInfo(EnumLesionAreaThresholdType.PixelInMask, 20.0f, -1f);
            SemanticSegmentationPostProcessParams _lesion = new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>() { _lesion_1 }, 1);
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, _lesion }
            };
        }
    }
}
