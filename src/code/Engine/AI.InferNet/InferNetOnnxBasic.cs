/*
 * Runs an ONNX Runtime session on the CPU, using input and output buffers that are allocated once
 * and reused for every call. LoadNetwork creates the session and checks the model's tensor names
 * and shapes against the configured ones. It then binds the molded image's DataBuffer as the input
 * tensor and _detectedResultData as the output tensor. PreProcess passes the image to _moldedImage
 * and stores the returned metas, RunModel runs the session under _modelLocker, and subclasses read
 * _detectedResultData in PostProcess. ConstructIntermediateVariables must run before loading,
 * because it creates _moldedImage and the shape arrays used here.
 */
using System;
using System.Collections.Generic;

using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using AI.Common;

namespace AI.InferNet
{
    public abstract class InferNetOnnxBasic : InferNetBasic
    {
        /// <summary>
        /// Kept as a field so a clone can copy its thread counts in
        /// ConstructClonedModelRelatedVariables.
        /// </summary>
        protected SessionOptions _sessionOption = null;
        protected InferenceSession _inferSession = null;

        /// <summary>
        /// FixedBufferOnnxValue binds a tensor to its existing buffer, so each Run writes the
        /// output straight into _detectedResultData instead of allocating new result objects.
        /// </summary>
        protected FixedBufferOnnxValue _inputValue = null;
        protected FixedBufferOnnxValue _outputValue = null;

        /// <summary>
        /// Name arrays and value arrays are parallel: the name at index i belongs to the value at
        /// index i. Both hold exactly one entry.
        /// </summary>
        protected string[] _inputTensorNames = null;
        protected string[] _outputTensorNames = null;

        protected FixedBufferOnnxValue[] _inputValues = null;
        protected FixedBufferOnnxValue[] _outputValues = null;

        /// <summary>
        /// Flattened raw model output that subclasses decode in PostProcess. Its length is the
        /// product of _outputVariableShape, so a shape of {1, 3, 4} gives 12 floats.
        /// </summary>
        protected float[] _detectedResultData = null;

        /// <summary>
        /// A private copy of the model bytes, so a clone can build its own session from them.
        /// </summary>
        protected byte[] _trainedModel = null;

        public override void LoadNetwork(InferenceConfig config, EnumDeviceType device, byte[] trainedNetwork)
        {
            // Only the CPU is accepted, and the exception is thrown before any field is changed.
            if (device != EnumDeviceType.CPU)
            {
                throw new ArgumentOutOfRangeException(nameof(device), "The expected type of device is:"
                    + EnumDeviceType.CPU.ToString() + ",but got:" + device.ToString() + ".");
            }

            // The same configured count is used for both inter-op and intra-op threads.
            int inferenceCPUThreadNum = Convert.ToInt32(config.GetConfig(EnumInferenceConfigKey.CPU_THREADS_NUM, device));
            _sessionOption?.Dispose();
            _sessionOption = new SessionOptions() { InterOpNumThreads = inferenceCPUThreadNum, IntraOpNumThreads = inferenceCPUThreadNum };

            // The lock keeps a concurrent RunModel from using a session while it is being disposed
            // or replaced.
            lock (_modelLocker)
            {
                // ONNX model must be loaded to get the IO variable shape from it.
                if (_modelLoaded)
                {
                    // On a reload, the old session and its bound values are released before new
                    // ones replace them further down.
                    _inferSession.Dispose();
                    _inputValue?.Dispose();
                    _outputValue?.Dispose();
                }

                _inferSession = new InferenceSession(trainedNetwork, _sessionOption);

                // These shapes come from ConstructIntermediateVariables; CheckOnnxModel compares
                // them with what the loaded model declares.
                List<int[]> inputTensorShapes = new List<int[]> { _inputVariableShape };
                List<int[]> outputTensorShapes = new List<int[]> { _outputVariableShape };

                _inputTensorNames = new string[] { _inputVariableName };
                _outputTensorNames = new string[] { _outputVariableName };

                InferenceNetworkUtils.CheckOnnxModel(_inferSession, _inputTensorNames, _outputTensorNames, inputTensorShapes, outputTensorShapes);
            }

            int outputLength = 1;
            foreach (var len in _outputVariableShape)
                outputLength *= len;

            _detectedResultData = new float[outputLength];

            // The input tensor wraps the molded image buffer, so the session reads whatever
            // preprocessing leaves there without a copy on each call.
            DenseTensor<float> modelInputTensor = new DenseTensor<float>(_moldedImage.DataBuffer, _inputVariableShape);
            DenseTensor<float> modelOutputTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape);

            _inputValue = FixedBufferOnnxValue.CreateFromTensor(modelInputTensor);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(modelOutputTensor);

            _inputValues = new FixedBufferOnnxValue[1] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[1] { _outputValue };

            // Copied so that later changes to the caller's array do not affect the stored model.
            _trainedModel = new byte[trainedNetwork.Length];
            Buffer.BlockCopy(trainedNetwork, 0, _trainedModel, 0, trainedNetwork.Length);

            // Set last, so NetworkLoaded and PreProcess report a loaded model only after every
            // buffer is bound.
            _modelLoaded = true;
        }

        public override void PreProcess(InferenceNetworkInputImage image)
        {
            // The guard tests _modelLoaded, not whether the session is null.
            if (!_modelLoaded)
            {
                throw new ArgumentNullException(nameof(_inferSession), "The model should be successfully loaded before use.");
            }

            // The metas are stored in an instance field that PostProcess reads later. PreProcess,
            // RunModel and PostProcess for one image therefore share state on this instance.
            _imageMetas = _moldedImage.Process(image);
        }

        public override void RunModel()
        {
            lock (_modelLocker)
            {
                // Run writes its result into the buffer behind _outputValues, which is
                // _detectedResultData.
                _inferSession.Run(_inputTensorNames, _inputValues, _outputTensorNames, _outputValues);
            }
        }

        protected override void DoDispose()
        {
            // Disposes the options, then the session under the lock, then the bound values and the
            // molded image. It finally marks the instance as not loaded.
            _sessionOption?.Dispose();

            lock (_modelLocker)
            {
                _inferSession?.Dispose();
                _inferSession = null;
            }
            _inputValue?.Dispose();
            _outputValue?.Dispose();
            _moldedImage?.Dispose();
            _modelLoaded = false;
        }

        /// <summary>
        /// Builds a clone's session and buffers from another instance's model bytes and options,
        /// with no device check and no CheckOnnxModel. Names, shapes and _moldedImage must already
        /// be set, for example by ConstructIntermediateVariables, because they are read here.
        /// </summary>
        protected virtual void ConstructClonedModelRelatedVariables(byte[] trainedModel, SessionOptions sessionOption)
        {
            _sessionOption = new SessionOptions();
            _sessionOption.InterOpNumThreads = sessionOption.InterOpNumThreads;
            _sessionOption.IntraOpNumThreads = sessionOption.IntraOpNumThreads;

            lock (_modelLocker)
            {
                _inferSession = new InferenceSession(trainedModel, sessionOption);
            }

            _inputTensorNames = new string[] { _inputVariableName };
            _outputTensorNames = new string[] { _outputVariableName };

            int outputLength = 1;
            foreach (var len in _outputVariableShape)
                outputLength *= len;

            _detectedResultData = new float[outputLength];

            DenseTensor<float> modelInputTensor = new DenseTensor<float>(_moldedImage.DataBuffer, _inputVariableShape);
            DenseTensor<float> modelOutputTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape);

            _inputValue = FixedBufferOnnxValue.CreateFromTensor(modelInputTensor);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(modelOutputTensor);

            _inputValues = new FixedBufferOnnxValue[1] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[1] { _outputValue };

            _trainedModel = new byte[trainedModel.Length];
            Buffer.BlockCopy(trainedModel, 0, _trainedModel, 0, trainedModel.Length);

            _modelLoaded = true;
        }
    }

    /// <summary>
    /// Records the geometry of one preprocessing pass: the model input size, the original image
    /// size, the ROI rectangle in the original image, and where the molded image sits inside the
    /// model input. Post-processing uses it to map results back.
    /// </summary>
    public class MoldedImageMetas
    {
        // Net infomation
        private int _netImgInputHeight;
        private int _netImgInputWidth;
        private int _netImgInputChannels;

        // Original image infomation
        private int _origImgHeight;
        private int _origImgWidth;

        // ROI rect lay in original image
        private int _roiRectTop;
        private int _roiRectLeft;
        private int _roiRectHeight;
        private int _roiRectWidth;

        // Molded image in model image infomation
        private int _moldTop;
        private int _moldLeft;
        private int _moldHeight;
        private int _moldWidth;

        public int NetImgInputHeight { get => _netImgInputHeight; set => _netImgInputHeight = value; }
        public int NetImgInputWidth { get => _netImgInputWidth; set => _netImgInputWidth = value; }
        public int NetImgInputChannels { get => _netImgInputChannels; set => _netImgInputChannels = value; }
        public int OrigImgHeight { get => _origImgHeight; set => _origImgHeight = value; }
        public int OrigImgWidth { get => _origImgWidth; set => _origImgWidth = value; }
        public int ROIRectTop { get => _roiRectTop; set => _roiRectTop = value; }
        public int ROIRectLeft { get => _roiRectLeft; set => _roiRectLeft = value; }
        public int ROIRectHeight { get => _roiRectHeight; set => _roiRectHeight = value; }
        public int ROIRectWidth { get => _roiRectWidth; set => _roiRectWidth = value; }
        public int MoldTop { get => _moldTop; set => _moldTop = value; }
        public int MoldLeft { get => _moldLeft; set => _moldLeft = value; }
        public int MoldHeight { get => _moldHeight; set => _moldHeight = value; }
        public int MoldWidth { get => _moldWidth; set => _moldWidth = value; }

        public MoldedImageMetas(int netImgInputH, int netImgInputW, int netImgInputC,
            int origImgH, int origImgW,
            int roiRectT, int roiRectL, int roiRectH, int roiRectW,
            int moldT, int moldL, int moldH, int moldW)
        {
            _netImgInputHeight = netImgInputH;
            _netImgInputWidth = netImgInputW;
            _netImgInputChannels = netImgInputC;

            _origImgHeight = origImgH;
            _origImgWidth = origImgW;

            _roiRectTop = roiRectT;
            _roiRectLeft = roiRectL;
            _roiRectHeight = roiRectH;
            _roiRectWidth = roiRectW;

            _moldTop = moldT;
            _moldLeft = moldL;
            _moldHeight = moldH;
            _moldWidth = moldW;
        }

        /// <summary>
        /// This overload leaves the mold position and size at zero.
        /// </summary>
        public MoldedImageMetas(int netImgInputH, int netImgInputW, int netImgInputC,
            int origImgH, int origImgW,
            int roiRectT, int roiRectL, int roiRectH, int roiRectW)
        {
            _netImgInputHeight = netImgInputH;
            _netImgInputWidth = netImgInputW;
            _netImgInputChannels = netImgInputC;

            _origImgHeight = origImgH;
            _origImgWidth = origImgW;

            _roiRectTop = roiRectT;
            _roiRectLeft = roiRectL;
            _roiRectHeight = roiRectH;
            _roiRectWidth = roiRectW;
        }

        /// <summary>
        /// Every field stays zero until it is set through the properties.
        /// </summary>
        public MoldedImageMetas() { }
    }
}
