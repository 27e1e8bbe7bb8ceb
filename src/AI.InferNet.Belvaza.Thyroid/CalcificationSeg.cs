/*
 * Runs a four-channel ONNX segmentation network on CPU. Each input image is molded twice, once as
 * three-channel color and once as one-channel gray, and the two results are packed into one
 * 1×4×320×320 float buffer. LoadNetwork, or the cloning constructor, creates the InferenceSession
 * and binds fixed-buffer ONNX values directly over _inputDataBuffer and _detectedResultData, so
 * PreProcess only has to overwrite that buffer in place before the model runs. Both constructors
 * call ModelParamsAssign before ConstructIntermediateVariables, because the latter sizes every
 * buffer and shape from those parameters. Only PreProcess and the setup steps are overridden here;
 * the other steps are inherited.
 */
using System;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;


namespace AI.InferNet.Belvaza.Thyroid
{
	public class CalcificationSeg : InferNetOnnxSemanticSegBasic
	{
		/// <summary>
		/// Produces the three color channels of the network input.
		/// </summary>
		private MoldedImage _moldedImageRGB;
		/// <summary>
		/// Produces the fourth, gray channel. It is built with the same settings as the color mold
		/// except for the channel count and the mask ROI index.
		/// </summary>
		private MoldedImage _moldedImageGray;
		/// <summary>
		/// The input tensor wraps this array, so it is filled in place on every call and must not
		/// be replaced after loading, or the session would keep reading the old array.
		/// </summary>
		protected float[] _inputDataBuffer;
		private int _rectRoiIndexRGB;
		private int _rectExpandSizeRGB;
		/// <summary>
		/// The color mold uses -1 here and the gray mold uses 0; these are the only ROI settings in
		/// which the two molds differ.
		/// </summary>
		private int _maskRoiIndexRGB;
		private int _maskKernelSizeRGB;
		private int _rectRoiIndexGray;
		private int _rectExpandSizeGray;
		private int _maskRoiIndexGray;
		private int _maskKernelSizeGray;
		protected MoldedImageMetas _imageMetasRGB;
		/// <summary>
		/// Only the color metas are passed on through _imageMetas; these gray metas are kept but
		/// not forwarded.
		/// </summary>
		protected MoldedImageMetas _imageMetaGray;
		protected override string NetworkHashCode
		{
			get { return "30787a5ed48ad794c4f9aafbd2990740"; }
		}

		public override string NetworkName
		{
			get { return "AI.InferNet.Belvaza.Thyroid.CalcificationSeg.emd"; }
		}

		/// <summary>
		/// Accepts only CPU. It rebuilds the session from raw model bytes and binds the shared
		/// buffers. If a model was already loaded, the old session and bound values are disposed
		/// first. A private copy of the bytes is kept so that Clone can build an independent
		/// instance.
		/// </summary>
		public override void LoadNetwork(AI.Common.InferenceConfig config, AI.Common.EnumDeviceType device,
			byte[] trainedNetwork)
		{
			if (device != AI.Common.EnumDeviceType.CPU)
			{
				throw new ArgumentOutOfRangeException("device",
					"The expected type of device is:" + AI.Common.EnumDeviceType.CPU.ToString() + ",but got:" +
					device.ToString() + ".");
			}

			// The same thread count is applied to both inter-op and intra-op parallelism.
			int cpuThreadsNum = Convert.ToInt32(config.GetConfig(Common.EnumInferenceConfigKey.CPU_THREADS_NUM, device));
			_sessionOption?.Dispose();
			_sessionOption = new SessionOptions() {InterOpNumThreads = cpuThreadsNum, IntraOpNumThreads = cpuThreadsNum};
			// The session swap happens under _modelLocker so that no other thread sees a disposed
			// session partway through.
			lock(_modelLocker)
			{
				if (_modelLoaded)
				{
					_inferSession.Dispose();
					_inputValue?.Dispose();
					_outputValue?.Dispose();
				}

				_inferSession = new InferenceSession(trainedNetwork, _sessionOption);
				List<int[]> inputVariableShape = new List<int[]>() {_inputVariableShape};
				List<int[]> outputVariableShape = new List<int[]>() {_outputVariableShape};
				_inputTensorNames = new string[] {this._inputVariableName};
				_outputTensorNames = new string[] {this._outputVariableName};
				InferenceNetworkUtils.CheckOnnxModel(_inferSession, _inputTensorNames, _outputTensorNames,
					inputVariableShape, outputVariableShape);
			}
			// The output length is the product of all shape dimensions, for example 1·2·320·320 =
			// 204800 floats.
			int outputLength = 1;
			foreach (int value in _outputVariableShape)
			{
				outputLength *= value;
			}

			_detectedResultData = new float[outputLength];
			// These tensors use the existing arrays as their storage, so the model reads
			// _inputDataBuffer and writes _detectedResultData directly, with no per-call copies.
			var inputTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(_inputDataBuffer, _inputVariableShape);
			var outputTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(_detectedResultData, _outputVariableShape);
			_inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
			_outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);
			_inputValues = new FixedBufferOnnxValue[] {_inputValue};
			_outputValues = new FixedBufferOnnxValue[] {_outputValue};
			// The caller's array is copied, so later changes to it do not affect clones.
			_trainedModel = new byte[trainedNetwork.Length];
			Buffer.BlockCopy(trainedNetwork, 0, _trainedModel, 0, trainedNetwork.Length);
			_modelLoaded = true;
		}

		/// <summary>
		/// Fills _inputDataBuffer from the image in the layout chosen by _inputAxisOrder, then
		/// publishes metas for the later steps.
		/// </summary>
		public override void PreProcess(AI.Common.InferenceNetworkInputImage image)
		{
			if (!_modelLoaded)
			{
				throw new ArgumentNullException("_inferSession", "The model should be successfully loaded before use.");
			}

			_imageMetasRGB = _moldedImageRGB.Process(image);
			_imageMetaGray = _moldedImageGray.Process(image);
			// 320·320 = 102400 pixels.
			var pixelCount = _modelInputH * _modelInputW;
			if (_inputAxisOrder == EnumAxisOrder.HWC)
			{
				// HWC interleaves four values per pixel. Pixel 10, for example, fills indexes
				// 40–43 from color indexes 30–32 and gray index 10.
				for (int i = 0; i < pixelCount; i++)
				{
					_inputDataBuffer[i * 4 + 0] = _moldedImageRGB.DataBuffer[i * 3 + 0];
					_inputDataBuffer[i * 4 + 1] = _moldedImageRGB.DataBuffer[i * 3 + 1];
					_inputDataBuffer[i * 4 + 2] = _moldedImageRGB.DataBuffer[i * 3 + 2];
					_inputDataBuffer[i * 4 + 3] = _moldedImageGray.DataBuffer[i];
				}
			}
			else
			{
				// In CHW the planes are concatenated: the three color planes come first, then the
				// gray plane. Buffer.BlockCopy counts bytes, so float counts are multiplied by 4.
				// A 307200-float color buffer therefore puts the gray plane at byte offset
				// 1228800.
				var singleFloatDataSize = 4;
				Buffer.BlockCopy(_moldedImageRGB.DataBuffer, 0, _inputDataBuffer, 0, _moldedImageRGB.DataBuffer.Length*singleFloatDataSize);
				Buffer.BlockCopy(_moldedImageGray.DataBuffer, 0, _inputDataBuffer, _moldedImageRGB.DataBuffer.Length*singleFloatDataSize, _moldedImageGray.DataBuffer.Length*singleFloatDataSize);

				for (int i = 0; i < _inputDataBuffer.Length; i++)
				{
					_inputDataBuffer[i] = (float) _inputDataBuffer[i];
				}
			}
			// The color metas describe the image geometry; the channel count is overwritten to 4
			// so it matches the combined network input.
			_imageMetas = _imageMetasRGB;
			_imageMetas.NetImgInputChannels = _modelInputC;
		}

		/// <summary>
		/// An unloaded instance clones to a fresh unloaded one. A loaded instance builds its own
		/// session from the stored model bytes and thread settings.
		/// </summary>
		public override AI.Common.IInferenceNetwork Clone()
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

		public CalcificationSeg() : base()
		{
			ModelParamsAssign();
			ConstructIntermediateVariables();
		}

		public CalcificationSeg(byte[] trainedModel, SessionOptions sessionOption) : base()
		{
			ModelParamsAssign();
			ConstructIntermediateVariables();
			ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
		}

		/// <summary>
		/// Fixed parameters of this network: a 320×320 input with 4 channels in CHW order, a
		/// 2-channel output, warp resize, and no mean, scale or normalization.
		/// </summary>
		private void ModelParamsAssign()
		{
			_inputVariableName = "input.1";
			_inputAxisOrder = EnumAxisOrder.CHW;
			_modelInputH = 320;
			_modelInputW = 320;
			_modelInputC = 4;
			_outputVariableName = "644";
			_outputAxisOrder = EnumAxisOrder.CHW;
			_modelOutputC = 2;
			_modelOutputH = 320;
			_modelOutputW = 320;
			_resizeMode = EnumResizeMode.Warp;
			_meanValueType = EnumMeanValueType.None;
			_scaleType = EnumScaleValueType.None;
			_normType = EnumNormalizationType.None;
			_channelOrder = EnumChannelOrder.BGR;
			_rectRoiIndexRGB = 0;
			_rectExpandSizeRGB = 0;
			_maskRoiIndexRGB = -1;
			_maskKernelSizeRGB = 0;
			_rectRoiIndexGray = 0;
			_rectExpandSizeGray = 0;
			_maskRoiIndexGray = 0;
			_maskKernelSizeGray = 0;
			// Post-processing parameters are given only for output class 1.
			_segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
			{
				{1, new SemanticSegmentationPostProcessParams(
					new List<LesionAreaSelectInfo>() {new LesionAreaSelectInfo(EnumLesionAreaThresholdType.PixelInMask, 15, -1)}, 40)}
			};
		}

		protected override void ConstructIntermediateVariables()
		{
			// Both molds share the input size, resize mode and axis order, so their buffers line
			// up plane for plane when they are packed in PreProcess.
			_moldedImageRGB = new MoldedImage(_modelInputH, _modelInputW, 3, _resizeMode, _meanValueType, _meanR, _meanG,
				_meanB, _scaleType, _scaleR, _scaleG, _scaleB, _normType, _channelOrder, _inputAxisOrder, _rectRoiIndexRGB,
				_rectExpandSizeRGB, _maskRoiIndexRGB, _maskKernelSizeRGB);
			_moldedImageGray = new MoldedImage(_modelInputH, _modelInputW, 1, _resizeMode, _meanValueType, _meanR, _meanG,
				_meanB, _scaleType, _scaleR, _scaleG, _scaleB, _normType, _channelOrder, _inputAxisOrder, _rectRoiIndexGray,
				_rectExpandSizeGray, _maskRoiIndexGray, _maskKernelSizeGray);
			_inputDataBuffer = new float[_modelInputH * _modelInputW * _modelInputC];
			// With the values above this gives [1, 4, 320, 320].
			if (_inputAxisOrder == EnumAxisOrder.CHW)
			{
				_inputVariableShape = new int[] {1, _modelInputC, _modelInputH, _modelInputW};
			}
			else
			{
				_inputVariableShape = new int[] {1, _modelInputH, _modelInputW, _modelInputC};
			}

			// Any output dimension set to 0 is left out of the shape. With C=2, H=320 and W=320 in
			// CHW order the shape is [1, 2, 320, 320]; if C were 0 it would be [1, 320, 320].
			List<int> outputShape = new List<int>();
			outputShape.Add(1);
			if (_outputAxisOrder == EnumAxisOrder.CHW)
			{
				if (_modelOutputC != 0)
				{
					outputShape.Add(_modelOutputC);
				}

				if (_modelOutputH != 0)
				{
					outputShape.Add(_modelOutputH);
				}

				if (_modelOutputW != 0)
				{
					outputShape.Add(_modelOutputW);
				}
			}
			else
			{
				if (_modelOutputH != 0)
				{
					outputShape.Add(_modelOutputH);
				}

				if (_modelOutputW != 0)
				{
					outputShape.Add(_modelOutputW);
				}

				if (_modelOutputC != 0)
				{
					outputShape.Add(_modelOutputC);
				}
			}

			_outputVariableShape = outputShape.ToArray();
		}

		/// <summary>
		/// Called only by the cloning constructor, after ConstructIntermediateVariables has sized
		/// the buffers. It gives the clone its own SessionOptions object with the same thread
		/// counts, then binds buffers and marks the instance loaded, just as LoadNetwork does.
		/// </summary>
		protected override void ConstructClonedModelRelatedVariables(byte[] trainedModel, SessionOptions sessionOption)
		{
			_sessionOption = new SessionOptions();
			_sessionOption.InterOpNumThreads = sessionOption.InterOpNumThreads;
			_sessionOption.IntraOpNumThreads = sessionOption.IntraOpNumThreads;
			lock(_modelLocker)
			{
				_inferSession = new InferenceSession(trainedModel, sessionOption);
			}

			_inputTensorNames = new string[] {this._inputVariableName};
			_outputTensorNames = new string[] {this._outputVariableName};
			int outputLength = 1;
			foreach (int value in _outputVariableShape)
			{
				outputLength *= value;
			}

			_detectedResultData = new float[outputLength];
			var inputTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(_inputDataBuffer, _inputVariableShape);
			var outputTensor = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(_detectedResultData, _outputVariableShape);
			_inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
			_outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);
			_inputValues = new FixedBufferOnnxValue[] {_inputValue};
			_outputValues = new FixedBufferOnnxValue[] {_outputValue};
			_trainedModel = new byte[trainedModel.Length];
			Buffer.BlockCopy(trainedModel, 0, _trainedModel, 0, trainedModel.Length);
			_modelLoaded = true;
		}
	}
}
