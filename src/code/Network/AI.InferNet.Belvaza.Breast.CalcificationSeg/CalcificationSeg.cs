using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

namespace AI.InferNet.Belvaza.Breast
{
    /// <summary>
    /// Breast calcification segmentation.
    /// </summary>
    public class CalcificationSeg : InferNetOnnxSemanticSegBasic
    {
        /// <summary>
        /// The exclusive hash code of the neural network model.
        /// </summary>
        protected override string NetworkHashCode { get { return "5423bb26c7767bab1e139c1b305684af"; } }
        /// <summary>
        /// The name of the neural network model.
        /// </summary>
        public override string NetworkName { get { return "AI.InferNet.Belvaza.Breast.CalcificationSeg.emd"; } }

        /// <summary>
        /// Clone a copy of current object.
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new CalcificationSeg();
            }
            else
            {
                return new CalcificationSeg(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// Default constructor of CalcificationSeg.
        /// </summary>
        public CalcificationSeg()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// Constructor of CalcificationSeg with trained model assigned, only for iternal use for cloning.
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public CalcificationSeg(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        /// <summary>
        /// Assign model essential Parameters.
        /// </summary>
        private void ModelParamsAssign()
        {
            //input related:
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 256;
            _modelInputW = 256;
            _modelInputC = 3;
            //output related:
            _outputVariableName = "644";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 2;
            _modelOutputH = 256;
            _modelOutputW = 256;
            //pre-process related:
            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.None;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;
            //post-process related:
            _maskRoiIndex = 0;
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, new SemanticSegmentationPostProcessParams( new List<LesionAreaSelectInfo>()
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.PixelInMask, 15, -1)
                },40)}
            };
        }

    }

}
