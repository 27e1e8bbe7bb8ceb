/*
 * Segments lesion contours with an ONNX model. The model takes a 256x256 three-channel BGR input
 * and outputs a two-channel mask at that same resolution. It relies entirely on the base
 * semantic-segmentation class for inference and post-processing. It supplies only the model
 * parameters and a per-class rule for keeping mask regions. The constructors and Clone follow the
 * same pattern as the classifier and detector, reusing loaded model bytes when cloning.
 */
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;


namespace AI.InferNet.Belvaza.Thyroid
{
	public class LesionContourSeg : InferNetOnnxSemanticSegBasic
	{
		protected override string NetworkHashCode
		{
			get { return "78bf7630bc710e1016b87b3c8c25b5fe"; }
		}

		public override string NetworkName
		{
			get { return "AI.InferNet.Belvaza.Thyroid.LesionContourSeg.emd"; }
		}

		/// <summary>
		/// Cloning a loaded instance hands its model bytes and session options to the second
		/// constructor, so the model is not reloaded from its name.
		/// </summary>
		public override AI.Common.IInferenceNetwork Clone()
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

		public LesionContourSeg() : base()
		{
			ModelParamsAssign();
			ConstructIntermediateVariables();
		}

		public LesionContourSeg(byte[] trainedModel, SessionOptions sessionOption) : base()
		{
			ModelParamsAssign();
			ConstructIntermediateVariables();
			ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
		}

		private void ModelParamsAssign()
		{
			_inputVariableName = "input.1";
			_inputAxisOrder = EnumAxisOrder.CHW;
			_modelInputH = 256;
			_modelInputW = 256;
			_modelInputC = 3;
			_outputVariableName = "634";
			_outputAxisOrder = EnumAxisOrder.CHW;
			_modelOutputC = 2;
			// Output height and width equal the input size, so masks come back at model
			// resolution.
			_modelOutputH = 256;
			_modelOutputW = 256;
			_resizeMode = EnumResizeMode.Warp;
			_meanValueType = EnumMeanValueType.None;
			_scaleType = EnumScaleValueType.ConstantScale;
			_scaleR = 255.0f;
			_scaleG = 255.0f;
			_scaleB = 255.0f;
			_normType = EnumNormalizationType.None;
			_channelOrder = EnumChannelOrder.BGR;
			_rectExpandSize = 15;
			// Only class 1 gets a rule. Its one area selection uses the RatioInMask threshold type
			// with 0.005, that is 0.5%, and 1.
			_segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
			{
				{1, new SemanticSegmentationPostProcessParams(
					new List<LesionAreaSelectInfo>() {new LesionAreaSelectInfo(EnumLesionAreaThresholdType.RatioInMask, 0.005f, 1)}, 1)}
			};
		}
	}
}
