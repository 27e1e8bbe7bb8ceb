/*
 * Detects focal lesions with a YOLO-style ONNX detector on 320x320 RGB input. PostProcess runs the
 * base detection post-processing first. It then removes any detection that overlaps an extra
 * contour by the 0.5 threshold. The extra contours are every ROI after the first two.
 * ModelParamsAssign sets the tensor shapes and the confidence and overlap filters that the base
 * class uses. The constructors and Clone follow the same load-or-reuse pattern as the other
 * networks here.
 */
using System;
using System.Linq;
using Microsoft.ML.OnnxRuntime;


namespace AI.InferNet.Belvaza.Thyroid
{
	public class FocalLesionObd : InferNetOnnxObjectDetectorYOLOBasic
	{
		protected override string NetworkHashCode
		{
			get { return "d316de31bff3d9b53332712cf9b8a54a"; }
		}
		public override string NetworkName
		{
			get { return "AI.InferNet.Belvaza.Thyroid.FocalLesionObd.emd"; }
		}


		public override AI.Common.IDetectedObject[] PostProcess(AI.Common.InferenceNetworkInputImage image)
		{
			AI.Common.IDetectedObject[] baseDetectedResults = base.PostProcess(image);
			// This check runs only after base.PostProcess has finished, so an image with fewer
			// than two ROIs still goes through detection and then throws.
			if (image.ROIs.Length < 2)
			{
				throw new Exception("the length of image.ROIs should be no less than 2 for AI.InferNet.Belvaza.Thyroid.FocalLesionObd");
			}

			// ROIs 0 and 1 are skipped; five ROIs give three extra contours, and exactly two give
			// an empty array.
			AI.Common.IContour[] extraContours = new AI.Common.IContour[image.ROIs.Length - 2];

			for (int i = 2; i < image.ROIs.Length; i++)
			{
				extraContours[i - 2] = image.ROIs[i];
			}

			var result = InferenceNetworkUtils.PostProcessRemoveObjectsOverlappedWithExtraContour(baseDetectedResults.ToList(), extraContours, _imageMetas, false, 0.5f);
			return result.ToArray();
		}

		public override AI.Common.IInferenceNetwork Clone()
		{
			if (!_modelLoaded)
			{
				return new FocalLesionObd();
			}
			else
			{
				return new FocalLesionObd(_trainedModel, _sessionOption);
			}
		}

		public FocalLesionObd() : base()
		{
			ModelParamsAssign();
			ConstructIntermediateVariables();
		}

		public FocalLesionObd(byte[] trainedModel, SessionOptions sessionOption) : base()
		{
			ModelParamsAssign();
			ConstructIntermediateVariables();
			ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
		}

		private void ModelParamsAssign()
		{
			_inputVariableName = "images";
			_inputAxisOrder = EnumAxisOrder.CHW;
			_modelInputH = 320;
			_modelInputW = 320;
			_modelInputC = 3;
			_outputVariableName = "output";
			_outputAxisOrder = EnumAxisOrder.CHW;
			// 6300 candidate boxes, repeated in _allBoxesNums, each with 11 values.
			_modelOutputC = 6300;
			_modelOutputH = 11;
			_modelOutputW = 0;
			_resizeMode = EnumResizeMode.Warp;
			_meanValueType = EnumMeanValueType.None;
			_scaleType = EnumScaleValueType.ConstantScale;
			_scaleR = 255.0f;
			_scaleG = 255.0f;
			_scaleB = 255.0f;
			_normType = EnumNormalizationType.None;
			// RGB here, whereas the classifier and segmenter in this namespace use BGR.
			_channelOrder = EnumChannelOrder.RGB;
			_resultDataLength = 6;
			_rectRoiIndex = 1;
			_allBoxesNums =6300;
			_classesNums = 6;
			// At most 5 detections are kept, after box and class confidence both pass 0.6.
			_maxDet = 5;
			_boxConfThres = 0.6f;
			_clsConfThres = 0.6f;
			_postProcessTopK = 320;
			_enableIouFilt = true;
			_enableIosFilt = true;
			_iouFltth = 0.3f;
			_iosFltth = 0.3f;
			_enableUnion = false;
			_enableIouFiltDiffCls = true;
			_enableIosFiltDiffCls = true;
			// Overlap between different classes is filtered like same-class overlap at IoU 0.3,
			// but by IoS only at 0.9, so one box must almost contain another.
			_iouFltthDiffCls = 0.3f;
			_iosFltthDiffCls = 0.9f;
		}
	}
}
