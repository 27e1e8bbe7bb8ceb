using AI.Common;
using System;
using System.Collections.Generic;

namespace AI.InferNet
{
    /// <summary>
    /// Base for inference networks. Subclasses set the input/output/normalisation fields, then call
    /// ConstructIntermediateVariables before LoadNetwork, which reads _moldedImage and the shape
    /// arrays it builds.
    /// </summary>
    public abstract class InferNetBasic: IInferenceNetwork
    {
        // NOTE: _modelLoaded is declared volatile so that the compiler and runtime prevent
        // instruction and memory caching on it.
        protected volatile bool _modelLoaded = false;

        /// <summary>
        /// Held around session creation, RunModel and session disposal. PreProcess and PostProcess
        /// do not take it.
        /// </summary>
        protected readonly object _modelLocker = new object();

        protected EnumAxisOrder _inputAxisOrder = EnumAxisOrder.CHW;
        protected string _inputVariableName = string.Empty;
        protected int _modelInputW = 0;
        protected int _modelInputH = 0;
        protected int _modelInputC = 0;

        protected EnumAxisOrder _outputAxisOrder = EnumAxisOrder.CHW;
        protected string _outputVariableName = string.Empty;
        protected int _modelOutputW = 0;
        protected int _modelOutputH = 0;
        protected int _modelOutputC = 0;

        protected EnumMeanValueType _meanValueType;
        protected float _meanR = 0.0f;
        protected float _meanG = 0.0f;
        protected float _meanB = 0.0f;

        protected EnumScaleValueType _scaleType;
        protected EnumNormalizationType _normType;
        protected EnumChannelOrder _channelOrder;

        protected float _scaleR = 1.0f;
        protected float _scaleG = 1.0f;
        protected float _scaleB = 1.0f;

        protected EnumResizeMode _resizeMode = EnumResizeMode.Warp;
        protected int _rectRoiIndex;
        protected int _rectExpandSize = 0;

        protected int _maskRoiIndex = -1;
        protected int _maskKernelSize = 0; // 0 means no mask

        protected MoldedImage _moldedImage = null;

        protected int[] _inputVariableShape = null;
        protected int[] _outputVariableShape = null;

        protected MoldedImageMetas _imageMetas = null;

        protected Dictionary<int, ConfidenceMapInfo> _confidenceMapInfo = null;

        protected InferNetBasic() { }

        /// <summary>
        /// The name of the this type of network, must be the same as the one used during the AIDevKit Releasing stage
        /// </summary>
        public abstract string NetworkName { get; }

        /// <summary>
        /// Whether the model had been successfully loaded
        /// </summary>
        public bool NetworkLoaded
        {
            get { return _modelLoaded; }
        }

        /// <summary>
        /// Create a instance of the same network
        /// </summary>
        /// <returns></returns>
        public abstract IInferenceNetwork Clone();

        /// <summary>
        /// Decrypt and load the model from a model stream
        /// </summary>
        /// <param name="config">The config of the inference session.<see cref="AI.Common.InferenceConfig"/></param>
        /// <param name="device">The device the model will be loaded to, it must be the same value as specified in the <see cref="AI.Common.InferenceConfig"/> </param>
        /// <param name="trainedNetwork">The encrypted model in byte[] format <see cref="AI.InferNet.InferenceNetworkUtils.DecryptData"/> </param>
        public abstract void LoadNetwork(InferenceConfig config, EnumDeviceType device, byte[] trainedNetwork);

        /// <summary>
        /// Load the trained network file from local files
        /// </summary>
        /// <param name="config">The config of the inference session.<see cref="AI.Common.InferenceConfig"/></param>
        /// <param name="device">The device the model will be loaded to, it must be the same value as specified in the <see cref="AI.Common.InferenceConfig"/> </param>
        /// <param name="netsDir">Folder where the network file locates, the network file must be created in release stage <see cref="AI.DevKit.TrainingKit.InferenceNetworkUtils"/> </param>
        public virtual void LoadNetwork(InferenceConfig config, EnumDeviceType device, string netsDir)
        {
            // The file is found by NetworkName, and its hash must equal NetworkHashCode before it
            // is decrypted. A missing file or a hash mismatch throws.
            byte[] trainedNetwork = InferenceNetworkUtils.ReadNetworkDataFromFile(netsDir, NetworkName, NetworkHashCode);
            LoadNetwork(config, device, trainedNetwork);
        }

        protected abstract string NetworkHashCode { get; }

        public abstract void PreProcess(InferenceNetworkInputImage image);

        public abstract void RunModel();

        /// <summary>
        /// Main API to send a inference engine to process input images
        /// </summary>
        /// <param name="image">The raw image data stored in byte[] format</param>
        /// <returns>The array stores the detected information.</returns>
        public virtual IDetectedObject[] Process(InferenceNetworkInputImage image)
        {
            // The order is fixed. PreProcess fills the input buffer and _imageMetas, RunModel
            // writes the output buffer, and PostProcess maps results back using _imageMetas.
            PreProcess(image);
            RunModel();

            return PostProcess(image);
        }

        /// <summary>
        /// Decode the result and convert the data format of detected results
        /// </summary>
        /// <param name="image">The original input image, some post-processing steps will use the infomation</param>
        /// <returns>The array stores the detected information.</returns>
        public abstract IDetectedObject[] PostProcess(InferenceNetworkInputImage image);

        protected abstract void DoDispose();

        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Must run before LoadNetwork, because the ONNX tensors are bound to
        /// _moldedImage.DataBuffer and to these shapes. Rebuilding it after load leaves the bound
        /// tensors pointing at the old buffer.
        /// </summary>
        protected virtual void ConstructIntermediateVariables()
        {
            _moldedImage = new MoldedImage(
                    _modelInputH, _modelInputW, _modelInputC, _resizeMode,
                    _meanValueType, _meanR, _meanG, _meanB,
                    _scaleType, _scaleR, _scaleG, _scaleB,
                    _normType, _channelOrder, _inputAxisOrder,
                    _rectRoiIndex, _rectExpandSize,
                    _maskRoiIndex, _maskKernelSize
                );

            // The batch axis is always 1. CHW gives an NCHW shape; any other order gives NHWC.
            if (_inputAxisOrder == EnumAxisOrder.CHW)
            {
                _inputVariableShape = new int[] { 1, _modelInputC, _modelInputH, _modelInputW };
            }
            else
            {
                _inputVariableShape = new int[] { 1, _modelInputH, _modelInputW, _modelInputC };
            }

            // Zero-sized output axes are left out. For example, CHW with C=3, H=0, W=0 gives {1,
            // 3}, while C=2, H=256, W=256 gives {1, 2, 256, 256}.
            List<int> shapeList = new List<int>();
            shapeList.Add(1);
            if (_outputAxisOrder == EnumAxisOrder.CHW)
            {
                if (_modelOutputC != 0) shapeList.Add(_modelOutputC);
                if (_modelOutputH != 0) shapeList.Add(_modelOutputH);
                if (_modelOutputW != 0) shapeList.Add(_modelOutputW);
            }
            else
            {
                if (_modelOutputH != 0) shapeList.Add(_modelOutputH);
                if (_modelOutputW != 0) shapeList.Add(_modelOutputW);
                if (_modelOutputC != 0) shapeList.Add(_modelOutputC);
            }
            _outputVariableShape = shapeList.ToArray();
        }
    }
}
