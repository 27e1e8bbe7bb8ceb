/*
 * Classifies an image into one of five classes with an ONNX model run on the CPU. The constructor
 * fixes the model's tensor names and shapes, builds two molded-image preprocessors (three-channel
 * and one-channel) and allocates the input buffer. LoadNetwork then creates the session and wraps
 * the input and output buffers as fixed ONNX values. PreProcess fills the four-channel input
 * buffer from both molded images, scaled to 0..1, and PostProcess reads the five scores held in
 * the output buffer and returns one result. Clone builds a separate instance with its own session
 * and buffers from a copy of the model bytes.
 */
using AI.Common;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AI.InferNet.Belvaza.Liver
{
    /// <summary>
    /// DiffuseLesionClr
    /// </summary>
    public class DiffuseLesionClr : InferNetOnnxClassifierBasic
    {

        /// <summary>
        /// The three-channel and one-channel preprocessors whose outputs are stacked into the four
        /// input channels; both are built in ConstructIntermediateVariables.
        /// </summary>
        private MoldedImage _moldedImageRGB;
        private MoldedImage _moldedImageGray;
        /// <summary>
        /// 输入数据缓存
        /// </summary>
        protected float[] _inputDataBuffer;
        /// <summary>
        /// Settings handed to the two MoldedImage constructors: both use ROI index 1 for the
        /// rectangle with expand size 0, and they differ in mask ROI index (-1 for RGB, 0 for
        /// gray).
        /// </summary>
        private int _rectRoiIndexRGB;
        private int _rectExpandSizeRGB;
        private int _maskRoiIndexRGB;
        private int _maskKernelSizeRGB;
        private int _rectRoiIndexGray;
        private int _rectExpandSizeGray;
        private int _maskRoiIndexGray;
        private int _maskKernelSizeGray;

        /// <inheritdoc/>
        protected override string NetworkHashCode
        {
            get { return "737ec50f62dad40a691a08c2912bb57d"; }
        }

        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName
        {
            get { return "AI.InferNet.Belvaza.Liver.DiffuseLesionClr.emd"; }
        }


        /// <summary>
        ///加载预加载模型到内存
        /// </summary>
        /// <param name="config"> 模型配置</param>
        /// <param name="device">执行设备</param>
        /// <param name="trainedNetwork">预加载权重</param>
        public override void LoadNetwork(InferenceConfig config, EnumDeviceType device, byte[] trainedNetwork)
        {
            //可能会抛出异常
            if (device != EnumDeviceType.CPU)
            {
                // Only CPU is accepted, and any other device fails before any session state is
                // touched.
                throw new ArgumentOutOfRangeException("device", "The expected type of device is:" + EnumDeviceType.CPU.ToString() + ",but got:" + device.ToString() + ".");
            }

            //配置网络参数
            int cpuCores = Convert.ToInt32(config.GetConfig(EnumInferenceConfigKey.CPU_THREADS_NUM, device));
            // The same thread count from the config sets both inter-op and intra-op threads; the
            // previous options are disposed so a reload does not leave them behind.
            _sessionOption?.Dispose();
            _sessionOption = new SessionOptions() { InterOpNumThreads = cpuCores, IntraOpNumThreads = cpuCores };

            //绑定网络
            lock (_modelLocker)
            {
                //防止重复加载模型的情况
                if (_modelLoaded)
                {
                    // On a reload the old session and fixed values are released before they are
                    // replaced, inside the lock so this swap cannot interleave with other code
                    // taking the same locker.
                    _inferSession.Dispose();
                    _inputValue?.Dispose();
                    _outputValue?.Dispose();
                }

                _inferSession = new InferenceSession(trainedNetwork, _sessionOption);
                List<int[]> inputsValueShapes = new List<int[]>() { _inputVariableShape };
                List<int[]> outputsValueShapes = new List<int[]>() { _outputVariableShape };
                _inputTensorNames = new string[] { _inputVariableName };
                _outputTensorNames = new string[] { _outputVariableName };
                // Checks the new session against the expected names and shapes, here input {1, 4,
                // 224, 224} and output {1, 5}.
                InferenceNetworkUtils.CheckOnnxModel(_inferSession, _inputTensorNames, _outputTensorNames, inputsValueShapes, outputsValueShapes);
            }


            // The output length is the product of the shape: 1 × 5 = 5 floats.
            int detectdResultDataLen = 1;
            foreach (int value in _outputVariableShape)
            {
                detectdResultDataLen *= value;
            }
            _detectedResultData = new float[detectdResultDataLen];



            DenseTensor<float> inputTensor = new DenseTensor<float>(_inputDataBuffer, _inputVariableShape);
            DenseTensor<float> outputTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape);

            // The fixed values wrap _inputDataBuffer and _detectedResultData themselves, so
            // PreProcess must write into, and PostProcess read from, these same arrays;
            // reallocating either after loading would detach it from the session's values.
            _inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);
            _inputValues = new FixedBufferOnnxValue[] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[] { _outputValue };

            // A private copy of the model bytes is kept so Clone can build an independent session
            // even if the caller later changes its array.
            _trainedModel = new byte[trainedNetwork.Length];
            Buffer.BlockCopy(trainedNetwork, 0, _trainedModel, 0, trainedNetwork.Length);
            _modelLoaded = true;
        }

        /// <inheritdoc/>
        public override void PreProcess(InferenceNetworkInputImage image)
        {
            if (!_modelLoaded)
            {
                // Preprocessing before a successful load is refused.
                throw new ArgumentNullException("_inferSession", "The model should be successfully loaded before use.");
            }

            // Both preprocessors read the same input image, and both must run before the copy
            // below, which reads their buffers.
            _moldedImageRGB.Process(image);
            _moldedImageGray.Process(image);

            // Pixels per channel: 224 × 224 = 50176.
            int dimDot = _modelInputH * _modelInputW;

            if (_inputAxisOrder == EnumAxisOrder.HWC)
            {
                // HWC layout interleaves four values a pixel: the three RGB values, then the gray
                // one. With the CHW order set in ModelParamsAssign, this branch is not taken.
                for (int i = 0; i < dimDot; i++)
                {
                    _inputDataBuffer[i * 4] = _moldedImageRGB.DataBuffer[i * 3] / 255.0f;
                    _inputDataBuffer[i * 4 + 1] = _moldedImageRGB.DataBuffer[i * 3 + 1] / 255.0f;
                    _inputDataBuffer[i * 4 + 2] = _moldedImageRGB.DataBuffer[i * 3 + 2] / 255.0f;
                    _inputDataBuffer[i * 4 + 3] = _moldedImageGray.DataBuffer[i] / 255.0f;
                }
            }
            else
            {
                int sizeFloatInByte = 4;
                // CHW layout is planar, so the RGB planes go first and the gray plane right after
                // them; BlockCopy counts bytes, so offsets and lengths assume four bytes for each
                // DataBuffer element.
                Buffer.BlockCopy(_moldedImageRGB.DataBuffer, 0, _inputDataBuffer, 0, _moldedImageRGB.DataBuffer.Length * sizeFloatInByte);
                Buffer.BlockCopy(_moldedImageGray.DataBuffer, 0, _inputDataBuffer, _moldedImageRGB.DataBuffer.Length * sizeFloatInByte, _moldedImageGray.DataBuffer.Length * sizeFloatInByte);

                // Scaling runs after both copies, over the whole buffer of 4 × 50176 values.
                for (int i = 0; i < _inputDataBuffer.Length; i++)
                {
                    _inputDataBuffer[i] = _inputDataBuffer[i] / 255.0f;
                }
            }
        }

        /// <inheritdoc/>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // On equal scores Array.IndexOf returns the first index.
            float _maxConfidence = _detectedResultData.Max();
            int _maxIndex = Array.IndexOf(_detectedResultData, _maxConfidence);

            // A winning class other than 0 scoring below 0.5 is replaced by class 0 with class 0's
            // own score. Example: scores {0.2, 0.3, 0.1, 0.25, 0.15} give a max of 0.3 at index 1,
            // below 0.5, so the result is label 0 with confidence 0.2; a max of 0.6 at index 2 is
            // kept.
            float threshold = 0.5f;
            if (_maxConfidence < threshold && _maxIndex != 0)
            {
                _maxIndex = 0;
                _maxConfidence = _detectedResultData[_maxIndex];
            }

            DetectedObject objectInfo = new DetectedObject(_maxIndex, _maxConfidence);
            return new IDetectedObject[] { objectInfo };
        }
        /// <summary>
        /// Clone 函数
        /// </summary>
        /// <returns></returns>
        public override IInferenceNetwork Clone()
        {
            // An unloaded instance clones to a fresh unloaded one; a loaded one passes its model
            // copy and options so the clone gets its own session and buffers instead of sharing
            // this instance's.
            if (!_modelLoaded)
            {
                return new DiffuseLesionClr();
            }
            else
            {
                return new DiffuseLesionClr(_trainedModel, _sessionOption);
            }
        }

        /// <summary>
        /// DiffuseLesionClr
        /// </summary>
        public DiffuseLesionClr() : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// DiffuseLesionClr
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        public DiffuseLesionClr(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            //设置基本参数
            ModelParamsAssign();

            //构建int 参数
            ConstructIntermediateVariables();

            //设置主程序相关参数
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        /// <summary>
        /// Fixed model settings: a four-channel 224 × 224 planar input and a five-value output,
        /// resize mode Warp, no mean, scale or normalization, BGR channel order. This must run
        /// before ConstructIntermediateVariables, which sizes everything from these fields.
        /// </summary>
        private void ModelParamsAssign()
        {
            //input
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.CHW;
            _modelInputH = 224;
            _modelInputW = 224;
            _modelInputC = 4;

            //output
            _outputVariableName = "564";
            _outputAxisOrder = EnumAxisOrder.CHW;
            _modelOutputC = 5;
            // Zero height and width leave those dimensions out of the output shape, giving {1, 5}.
            _modelOutputH = 0;
            _modelOutputW = 0;

            _resizeMode = EnumResizeMode.Warp;
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.None;

            //手动改动，不要放到CS_Network_gen.py生成
            _normType = EnumNormalizationType.None;
            _channelOrder = EnumChannelOrder.BGR;

            //改动过的参数
            _rectRoiIndexRGB = 1;
            _rectExpandSizeRGB = 0;
            _maskRoiIndexRGB = -1;
            _maskKernelSizeRGB = 0;
            _rectRoiIndexGray = 1;
            _rectExpandSizeGray = 0;
            _maskRoiIndexGray = 0;
            _maskKernelSizeGray = 0;

        }
        /// <summary>
        /// 辅助构建参数
        /// </summary>
        protected override void ConstructIntermediateVariables()
        {
            // The two preprocessors share size, resize, mean, scale and channel-order settings,
            // and differ in channel count and their ROI and mask settings.
            _moldedImageRGB = new MoldedImage(_modelInputH, _modelInputW, 3, _resizeMode, _meanValueType, _meanR, _meanG, _meanB, _scaleType, _scaleR, _scaleG, _scaleB, _normType, _channelOrder, _inputAxisOrder, _rectRoiIndexRGB, _rectExpandSizeRGB, _maskRoiIndexRGB, _maskKernelSizeRGB);
            _moldedImageGray = new MoldedImage(_modelInputH, _modelInputW, 1, _resizeMode, _meanValueType, _meanR, _meanG, _meanB, _scaleType, _scaleR, _scaleG, _scaleB, _normType, _channelOrder, _inputAxisOrder, _rectRoiIndexGray, _rectExpandSizeGray, _maskRoiIndexGray, _maskKernelSizeGray);


            // 224 × 224 × 4 = 200704 floats, allocated once per instance and later wrapped by the
            // fixed input value.
            _inputDataBuffer = new float[_modelInputH * _modelInputW * _modelInputC];
            if (_inputAxisOrder == EnumAxisOrder.CHW)
            {
                _inputVariableShape = new int[] { 1, _modelInputC, _modelInputH, _modelInputW };
            }
            else
            {
                _inputVariableShape = new int[] { 1, _modelInputH, _modelInputW, _modelInputC };
            }


            List<int> outputShape = new List<int>
            {
                1
            };

            // Dimensions set to zero are skipped; the rest are added in the order the output axis
            // setting gives.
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
        /// 辅助构建参数
        /// </summary>
        protected override void ConstructClonedModelRelatedVariables(byte[] trainedModel, SessionOptions sessionOption)
        {
            //配置网络参数，sessionOption先手动复制
            _sessionOption = new SessionOptions
            {
                InterOpNumThreads = sessionOption.InterOpNumThreads,
                IntraOpNumThreads = sessionOption.IntraOpNumThreads
            };

            //绑定网络
            lock (_modelLocker)
            {
                _inferSession = new InferenceSession(trainedModel, sessionOption);
            }
            _inputTensorNames = new string[] { _inputVariableName };
            _outputTensorNames = new string[] { _outputVariableName };

            // Mirrors the buffer and fixed-value setup of LoadNetwork; no CheckOnnxModel call is
            // made on this path.
            int detectdResultDataLen = 1;
            foreach (int value in _outputVariableShape)
            {
                detectdResultDataLen *= value;
            }
            _detectedResultData = new float[detectdResultDataLen];

            DenseTensor<float> inputTensor = new DenseTensor<float>(_inputDataBuffer, _inputVariableShape);
            DenseTensor<float> outputTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape);

            _inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);
            _inputValues = new FixedBufferOnnxValue[] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[] { _outputValue };

            // The clone keeps its own copy of the model so that it can be cloned in turn.
            _trainedModel = new byte[trainedModel.Length];
            Buffer.BlockCopy(trainedModel, 0, _trainedModel, 0, trainedModel.Length);
            _modelLoaded = true;
        }
    }
}
