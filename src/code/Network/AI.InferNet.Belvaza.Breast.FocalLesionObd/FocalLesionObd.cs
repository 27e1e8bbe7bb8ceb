using AI.Common;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

namespace AI.InferNet.Belvaza.Breast
{
    /// <summary>
    /// Breast lesion detection.
    /// </summary>
    public class FocalLesionObd : InferNetOnnxObjectDetectorYOLOBasic
    {
        /// <summary>
        /// The exclusive hash code of the neural network model.
        /// </summary>
        protected override string NetworkHashCode { get { return "d2fc8ba930dc20c9c9755922ccca071c"; } }
        /// <summary>
        /// The name of the neural network model.
        /// </summary>
        public override string NetworkName { get { return "AI.InferNet.Belvaza.Breast.FocalLesionObd.emd"; } }

        /// <summary>
        /// Clone a copy of current object.
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            // An unloaded instance yields a fresh unloaded copy. A loaded one passes the same
            // _trainedModel and _sessionOption references to the cloning constructor.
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
        /// Default constructor of FocalLesionObd.
        /// </summary>
        public FocalLesionObd()
        {
            // Parameters are assigned before ConstructIntermediateVariables. Keep this order in
            // both constructors.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// Constructor of FocalLesionObd with trained model assigned, only for iternal use for cloning.
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public FocalLesionObd(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            // This runs the same two steps as the default constructor, then attaches the given
            // model.
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        /// <summary>
        /// Assign model essential Parameters.
        /// </summary>
        private void ModelParamsAssign()
        {
            //input related:
            _inputVariableName = "images";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 320;
            _modelInputW = 320;
            _modelInputC = 3;
            //output related:
            _outputVariableName = "output";
            _outputAxisOrder = EnumAxisOrder.CHW;
            // _modelOutputC and _allBoxesNums are both 6300. Keep them equal when either changes.
            _modelOutputC = 6300;
            _modelOutputH = 12;
            _modelOutputW = 0;
            //pre-process related:
            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.ConstantScale;
            _scaleR = 255;
            _scaleG = 255;
            _scaleB = 255;
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.RGB;
            //post-process related:
            _resultDataLength = 6;
            _rectRoiIndex = -1;
            _allBoxesNums = 6300;
            _classesNums = 7;
            _maxDet = 5;
            // _clsConfThres (0.45) equals the lower bound of the confidence map below.
            _boxConfThres = 0.65f;
            _clsConfThres = 0.45f;
            _postProcessTopK = 160;
            _enableIouFilt = true;
            _enableIosFilt = true;
            _iouFltth = 0.3f;
            _iosFltth = 0.3f;
            _enableUnion = false;
            _enableIouFiltDiffCls = true;
            _enableIosFiltDiffCls = true;
            _iouFltthDiffCls = 0.3f;
            _iosFltthDiffCls = 0.3f;

            // One immutable instance is shared by labels 1 to 7, matching _classesNums. It maps
            // [0.45, 1] to [0.5, 0.95]: 0.45 becomes 0.5, 0.725 becomes 0.45 * 0.275 / 0.55 + 0.5
            // = 0.725, and 1.0 becomes 0.95. Values below 0.45 pass through unchanged.
            ConfidenceMapInfo mapInfo = new ConfidenceMapInfo(0.45f, 1.0f, 0.50f, 0.95f);
            _confidenceMapInfo = new Dictionary<int, ConfidenceMapInfo>()
            {
                {1,mapInfo },
                {2,mapInfo },
                {3,mapInfo },
                {4,mapInfo },
                {5,mapInfo },
                {6,mapInfo },
                {7,mapInfo }
            };
        }
    }
}
