/*
 * Classifies a diffuse lesion with an ONNX model from a 224x224 three-channel image and returns a
 * single label with its score. The constructors fill the model's input, output and preprocessing
 * fields through ModelParamsAssign before the base-class setup calls run. Cloning reuses the
 * loaded model bytes and session options when a model is present. PostProcess reads the scores the
 * base class leaves in _detectedResultData and falls back to label 0 when a non-zero label is not
 * confident enough.
 */
using System;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;


namespace AI.InferNet.Belvaza.Thyroid
{
	public class DiffuseLesionClr : InferNetOnnxClassifierBasic
	{
		protected override string NetworkHashCode
		{
			get { return "22bb701a81f314788c075fe4cc7b477c"; }
		}

		public override string NetworkName
		{
			get { return "AI.InferNet.Belvaza.Thyroid.DiffuseClr.emd"; }
		}

		public override AI.Common.IDetectedObject[] PostProcess(AI.Common.InferenceNetworkInputImage image)
		{
			// Array.IndexOf returns the first match, so tied scores resolve to the lower label; an
			// empty score array makes Max throw.
			float maxProbability = _detectedResultData.Max();
			int labelIndex = Array.IndexOf(_detectedResultData, maxProbability);
			float probabilityThreshold = 0.8f;
			// A non-zero label must reach 0.8 to be kept. For example, scores [0.3, 0.7] give
			// label 1 at 0.7, which falls below 0.8, so the result becomes label 0 with its own
			// score of 0.3.
			if ((maxProbability < probabilityThreshold) && (labelIndex != 0))
			{
				labelIndex = 0;
				maxProbability = _detectedResultData[labelIndex];
			}

			AI.Common.DetectedObject detectedObject = new AI.Common.DetectedObject(labelIndex, maxProbability);
			return new AI.Common.IDetectedObject[] {detectedObject};
		}

		/// <summary>
		/// An unloaded instance yields a fresh, unloaded copy.
		/// </summary>
		public override AI.Common.IInferenceNetwork Clone()
		{
			if (!_modelLoaded)
			{
				return new DiffuseLesionClr();
			}
			else
			{
				return new DiffuseLesionClr(_trainedModel, _sessionOption);
			}
		}

		public DiffuseLesionClr() : base()
		{
			ModelParamsAssign();
			ConstructIntermediateVariables();
		}

		public DiffuseLesionClr(byte[] trainedModel, SessionOptions sessionOption) : base()
		{
			ModelParamsAssign();
			ConstructIntermediateVariables();
			ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
		}

		private void ModelParamsAssign()
		{
			_inputVariableName = "input.1";
			_inputAxisOrder = EnumAxisOrder.CHW;
			_modelInputH = 224;
			_modelInputW = 224;
			_modelInputC = 3;
			_outputVariableName = "543";
			_outputAxisOrder = EnumAxisOrder.CHW;
			// Two output scores, matching the two labels PostProcess chooses between.
			_modelOutputC = 2;
			_modelOutputH = 0;
			_modelOutputW = 0;
			_resizeMode = EnumResizeMode.Warp;
			_meanValueType = EnumMeanValueType.None;
			_scaleType = EnumScaleValueType.ConstantScale;
			_scaleR = 255.0f;
			_scaleG = 255.0f;
			_scaleB = 255.0f;
			_normType = EnumNormalizationType.None;
			_channelOrder = EnumChannelOrder.BGR;
			_rectRoiIndex = 1;
		}
	}
}
