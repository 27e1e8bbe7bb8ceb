using AI.Common;
using Microsoft.ML.OnnxRuntime;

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
