using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

namespace AI.InferNet.Belvaza.CarotidArtery
{
    /// <summary>
    /// Carotid artery plaque segmentation.
    /// </summary>
    public class PlaqueSeg : InferNetOnnxSemanticSegBasic
    {
        /// <summary>
        /// The exclusive hash code of the neural network model.
        /// </summary>
        protected override string NetworkHashCode { get { return "084184fc5c6bd1e6451a8881ee25f4f4"; } }
        /// <summary>
        /// The name of the neural network model.
        /// </summary>
        public override string NetworkName { get { return "AI.InferNet.Belvaza.CarotidArtery.PlaqueSeg.emd"; } }

        /// <summary>
        /// Post-process the output after the model run finish.
        /// </summary>
        /// <param name="image"></param>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // The base results are copied into a list before contours are removed with _imageMetas
            // and a factor of 0.6.
            IDetectedObject[] firstResult = base.PostProcess(image);
            List<IDetectedObject> secondResult = new List<IDetectedObject>(firstResult);
            return InferenceNetworkUtils.PostProcessRemoveOutOfRangeContours(image, secondResult, _imageMetas, 0.6f).ToArray();
        }

        /// <summary>
        /// Clone a copy of current object.
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            // An unloaded instance yields a fresh unloaded copy. A loaded one passes _trainedModel
            // and _sessionOption to the cloning constructor.
            if (!_modelLoaded)
            {
                return new PlaqueSeg();
            }
            else
            {
                return new PlaqueSeg(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// Default constructor of PlaqueSeg.
        /// </summary>
        public PlaqueSeg()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// Constructor of PlaqueSeg with trained model assigned, only for iternal use for cloning.
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public PlaqueSeg(byte[] trainedModel, SessionOptions sessionOption)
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
            _inputVariableName = "i";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 256;
            _modelInputW = 256;
            _modelInputC = 3;
            //output related:
            _outputVariableName = "o";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 2;
            _modelOutputH = 256;
            _modelOutputW = 256;
            //pre-process related:
            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            // No scaling type is set, so _scaleR, _scaleG and _scaleB are left unassigned here,
            // unlike LesionContourSeg and FocalLesionObd.
            _scaleType = EnumScaleValueType.None;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.RGB;
            // The expansion is 30, twice the 15 used by LesionContourSeg.
            _rectExpandSize = 30;
            //post-process related:
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, new SemanticSegmentationPostProcessParams( new List<LesionAreaSelectInfo>()
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.PixelInMask, 50, -1),
                },1)}
            };

            // This maps [0.5, 1] to [0.5, 0.9]. For example, 0.75 becomes 0.4 * 0.25 / 0.5 + 0.5 =
            // 0.7, and values below 0.5 pass through unchanged.
            ConfidenceMapInfo mapInfo = new ConfidenceMapInfo(0.5f, 1.0f, 0.5f, 0.9f);
            _confidenceMapInfo = new Dictionary<int, ConfidenceMapInfo>()
            {
                {1,mapInfo },
            };
        }

    }
}
