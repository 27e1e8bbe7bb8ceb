using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System;
using System.Collections.Generic;

namespace AI.InferNet.Belvaza.Breast
{
    /// <summary>
    /// Breast lesion segmentation.
    /// </summary>
    public class LesionContourSeg : InferNetOnnxSemanticSegBasic
    {
        /// <summary>
        /// The exclusive hash code of the neural network model.
        /// </summary>
        protected override string NetworkHashCode { get { return "e496359a3ffec7918bd7a61d0952e1c6"; } }
        /// <summary>
        /// The name of the neural network model.
        /// </summary>
        public override string NetworkName { get { return "AI.InferNet.Belvaza.Breast.LesionContourSeg.emd"; } }

        /// <summary>
        /// Post-process the output after the model run finish.
        /// </summary>
        /// <param name="image"></param>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // Base post-processing runs before the ROI count is checked, so the throw below
            // happens after that work is done.
            IDetectedObject[] baseDetectedObjects = base.PostProcess(image);
            // At least 2 ROIs are required. Fewer makes every call throw, even if the base found
            // nothing.
            if (image.ROIs.Length < 2)
            {
                throw new Exception("the length of image.ROIs should be no less than 2 for AI.InferNet.Belvaza.Breast.LesionContourSeg");
            }

            // The base results are copied into a list, which is what
            // CompleteOrganOrPruneLesionContour receives.
            List<IDetectedObject> detectedObjects = new List<IDetectedObject>();
            for (int i = 0; i < baseDetectedObjects.Length; i++)
            {
                detectedObjects.Add(baseDetectedObjects[i]);
            }
            return InferenceNetworkUtils.CompleteOrganOrPruneLesionContour(image, detectedObjects, true).ToArray();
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
                return new LesionContourSeg();
            }
            else
            {
                return new LesionContourSeg(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// Default constructor of LesionContourSeg.
        /// </summary>
        public LesionContourSeg()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// Constructor of LesionContourSeg with trained model assigned, only for iternal use for cloning.
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public LesionContourSeg(byte[] trainedModel, SessionOptions sessionOption)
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
            _outputVariableName = "591";
            _outputAxisOrder = EnumAxisOrder.CHW;
            // The output has 2 channels at 256x256, the same size as the input.
            _modelOutputC = 2;
            _modelOutputH = 256;
            _modelOutputW = 256;
            //pre-process related:
            _resizeMode = EnumResizeMode.Warp;
            _scaleType = EnumScaleValueType.ConstantScale;
            _scaleR = 255;
            _scaleG = 255;
            _scaleB = 255;
            _normType = EnumNormalizationType.None;
            // This network takes BGR order, unlike PlaqueSeg and FocalLesionObd, which use RGB.
            _channelOrder = EnumChannelOrder.BGR;
            // _meanValueType is not assigned here, so it keeps the base-class value.
            _rectExpandSize = 15;
            //post-process related:
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, new SemanticSegmentationPostProcessParams( new List<LesionAreaSelectInfo>()
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.005f, 1),
                },1)}
            };
        }
    }

}
