using AI.Common;
using AI.Common.Tools;
using System;
using System.Collections.Generic;
using System.IO;

namespace AI.InferNet.Belvaza.Liver
{
    /// <summary>
    /// Liver Lesions Detection.
    /// </summary>
    public class Lesions : IInferenceNetwork
    {
        /// <summary>
        /// A flag to mark whether the neural network is successfully loaded.
        /// </summary>
        private volatile bool _modelLoaded = false;
        /// <summary>
        /// A flag to mark whether the focal lesion detection model (whose model size is bigger) with better name specification occurs first in the combined fileData.
        /// </summary>
        private readonly bool _focalModelBiggerThanDiffuseModel = true;
        /// <summary>
        /// The mapping of determined identifier from focal lesion detection with the multi-class identifier for compatability purpose.
        /// </summary>
        private readonly Dictionary<int, int> _liverFocalMappedDict =
            new Dictionary<int, int>()
            {
                { 1,1 }, //lrlct
                { 2,2 }, //lrln
                { 3,3 }, //mass
                { 4,4 }, //lrlctb-h
            };
        /// <summary>
        /// The mapping of determined identifier from diffuse lesion classification with the multi-class identifier for compatability purpose.
        /// </summary>
        private readonly Dictionary<int, int> _liverDiffuseMappedDict =
            new Dictionary<int, int>()
            {
                { 1,5},
                { 2,6},
                { 3,7},
                { 4,8},
            };
        /// <summary>
        /// Confidence map file information of each label.
        /// </summary>
        private readonly Dictionary<int, ConfidenceMapInfo> _confidenceMapInfo =
            new Dictionary<int, ConfidenceMapInfo>()
            {
                { 1,new ConfidenceMapInfo(0.5f,1.0f,0.5f,0.9f) },
                { 2,new ConfidenceMapInfo(0.5f,1.0f,0.5f,0.9f) },
                { 3,new ConfidenceMapInfo(0.5f,1.0f,0.5f,0.9f) },
                { 4,new ConfidenceMapInfo(0.5f,1.0f,0.5f,0.9f) },
                { 5,new ConfidenceMapInfo(0.5f,1.0f,0.5f,0.9f) },
                { 6,new ConfidenceMapInfo(0.5f,1.0f,0.5f,0.9f) },
                { 7,new ConfidenceMapInfo(0.5f,1.0f,0.5f,0.9f) },
                { 8,new ConfidenceMapInfo(0.5f,1.0f,0.5f,0.9f) },
            };
        /// <summary>
        /// Onnx model for detecting focally distributed lesions.
        /// </summary>
        private readonly FocalLesionObd _liverFocal;
        /// <summary>
        /// Onnx model for classifying diffusely distributed lesions.
        /// </summary>
        private readonly DiffuseLesionClr _liverDiffuse;

        /// <summary>
        /// The exclusive hash code of the neural network model.
        /// </summary>
        public string NetworkHashCode { get { return "2acae806c51b0b4b63f471225ecdd24e"; } }
        /// <summary>
        /// The name of the neural network model.
        /// </summary>
        public string NetworkName { get { return "AI.InferNet.Belvaza.Liver.Lesions.emd"; } }
        /// <summary>
        /// Gets the flag that indicating whether model has been loaded;
        /// </summary>
        public bool NetworkLoaded { get { return _modelLoaded; } }

        /// <summary>
        /// Constructor of Lesions, only for internal use for cloning.
        /// </summary>
        /// <param name="netFocal">The onnx model for focal lesions.</param>
        /// <param name="netDiffuse">The onnx model for diffuse lesions.</param>
        public Lesions(FocalLesionObd netFocal, DiffuseLesionClr netDiffuse)
        {
            // The instance is marked loaded without checking the sub-networks, so callers must
            // pass networks that are already loaded, as Clone does.
            _liverFocal = netFocal;
            _liverDiffuse = netDiffuse;

            _modelLoaded = true;
        }

        /// <summary>
        /// Default constructor of Lesions.
        /// </summary>
        public Lesions()
        {
            // The instance stays unloaded until LoadNetwork succeeds.
            _liverFocal = new FocalLesionObd();
            _liverDiffuse = new DiffuseLesionClr();
        }

        /// <summary>
        /// Load neural network.
        /// </summary>
        /// <param name="config">Inference configuration.</param>
        /// <param name="device">Use CPU, GPU or others.</param>
        /// <param name="netsDir">Directory where hold the neural network.</param>
        public void LoadNetwork(InferenceConfig config, EnumDeviceType device, string netsDir)
        {
            // Only the CPU is accepted, whatever the config says.
            if (device != EnumDeviceType.CPU)
            {
                //The class is set to only run on cpu, so it can not run on other devices.
                throw new ArgumentOutOfRangeException("device", "The expected type of device is:"
                    + EnumDeviceType.CPU.ToString()
                    + ",but got:" + device.ToString()
                    + ".");
            }
            //Decrypt the network data combined in this Lesion class.
            List<byte[]> fileDataDecrypted = ModelFileHelper.DeserializeModelDatas(
                InferenceNetworkUtils.ReadNetworkDataFromFile(netsDir, NetworkName, NetworkHashCode)
                );
            //In this class, the combined network file should consists of 2 networks.
            if (fileDataDecrypted.Count != 2)
            {
                // The combined file must hold exactly two sub-networks. Any other count is
                // rejected before anything is loaded.
                throw new ArgumentException("The expected fileDataDecrypted is a combination of 2 subNet, but got "
                    + fileDataDecrypted.Count.ToString()
                    + ".", "fileDataDecrypted"
                    );
            }
            //Because the focal lesion detection and diffuse lesion classification are 2 individual networks, the network data size should be diffrent from each other.
            if (fileDataDecrypted[0].Length == fileDataDecrypted[1].Length)
            {
                // Which blob is which is decided only by size, so two equal sizes could not be
                // told apart.
                throw new ArgumentException("The subNet size should be diffrent from each other.", "modelSize");
            }

            byte[] fileFocal = null;
            byte[] fileDiffuse = null;
            // With _focalModelBiggerThanDiffuseModel true, the larger blob goes to the focal
            // network. For lengths 900 and 300, [0] is focal. For 300 and 900, [1] is focal.
            if ((_focalModelBiggerThanDiffuseModel && fileDataDecrypted[0].Length > fileDataDecrypted[1].Length) ||
                (!_focalModelBiggerThanDiffuseModel && fileDataDecrypted[0].Length < fileDataDecrypted[1].Length))
            {
                //First subnet is the focal lesion detection, elsewise the second subnet is focal lesion detection.
                fileFocal = new byte[fileDataDecrypted[0].Length];
                // BlockCopy gives each sub-network its own array, separate from the deserialized
                // list.
                System.Buffer.BlockCopy(fileDataDecrypted[0], 0, fileFocal, 0, fileDataDecrypted[0].Length);
                fileDiffuse = new byte[fileDataDecrypted[1].Length];
                System.Buffer.BlockCopy(fileDataDecrypted[1], 0, fileDiffuse, 0, fileDataDecrypted[1].Length);
            }
            else
            {
                //First subnet is the diffuse lesion classification, elsewise the second subnet is diffuse lesion classification.
                fileFocal = new byte[fileDataDecrypted[1].Length];
                System.Buffer.BlockCopy(fileDataDecrypted[1], 0, fileFocal, 0, fileDataDecrypted[1].Length);
                fileDiffuse = new byte[fileDataDecrypted[0].Length];
                System.Buffer.BlockCopy(fileDataDecrypted[0], 0, fileDiffuse, 0, fileDataDecrypted[0].Length);
            }

            //Load the model files into the onnx session objects.
            _liverFocal.LoadNetwork(config, device, fileFocal);
            // If the focal load throws, the diffuse network is never loaded and _modelLoaded stays
            // false.
            _liverDiffuse.LoadNetwork(config, device, fileDiffuse);

            // The flag is set last, so it becomes true only after both sub-networks have loaded.
            _modelLoaded = true;
        }

        /// <summary>
        /// Pre-process the input image.
        /// </summary>
        /// <param name="image"></param>
        public void PreProcess(InferenceNetworkInputImage image)
        {
            // Only PreProcess checks the loaded flag. RunModel and PostProcess rely on being
            // reached through Process after this check.
            if (!_modelLoaded)
            {
                //If the model is not loaded, this function can not be performed.
                throw new ArgumentNullException("_inferSession", "The model should be successfully loaded before use.");
            }
            //call the preprocess function for two onnx objects.
            _liverFocal.PreProcess(image);
            // Both sub-networks are prepared from the same image object.
            _liverDiffuse.PreProcess(image);
        }

        /// <summary>
        /// Run the model with preprocessed data.
        /// </summary>
        public void RunModel()
        {
            //call the run function for two onnx objects.
            _liverFocal.RunModel();
            _liverDiffuse.RunModel();
        }

        /// <summary>
        /// Post-process the output after the model run finish.
        /// </summary>
        /// <param name="image"></param>
        public IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // Focal results are gathered before diffuse results, and that order is kept in the
            // returned array.
            IDetectedObject[] detectedObjectFocallyDistributedLesions =
                _liverFocal.PostProcess(image);
            IDetectedObject[] detectedObjectDiffuselyDistributedLesions =
                _liverDiffuse.PostProcess(image);

            List<IDetectedObject> filteredDetectedObjectFocal = new List<IDetectedObject>();
            foreach (IDetectedObject detectedObject in detectedObjectFocallyDistributedLesions)
            {
                // Focal labels outside 1 to 4 are dropped.
                if (_liverFocalMappedDict.ContainsKey(detectedObject.Label))
                {
                    int label = _liverFocalMappedDict[detectedObject.Label];
                    float confidence = detectedObject.Confidence;
                    // Every mapped label from 1 to 8 has an entry, each mapping [0.5, 1] to [0.5,
                    // 0.9]. For example, 0.8 becomes 0.4 * 0.3 / 0.5 + 0.5 = 0.74.
                    if (_confidenceMapInfo.ContainsKey(label))
                    {
                        confidence = _confidenceMapInfo[label].CalculateMappedConfidence(confidence);
                    }

                    // A new object is built with the mapped label and confidence. The bounding box
                    // and contour are passed through.
                    IDetectedObject filteredObject =
                        new DetectedObject(label, confidence, detectedObject.BoundingBox, detectedObject.Contour);
                    filteredDetectedObjectFocal.Add(filteredObject);
                }
            }

            List<IDetectedObject> filteredDetectedObjectDiffuse = new List<IDetectedObject>();
            foreach (IDetectedObject detectedObject in detectedObjectDiffuselyDistributedLesions)
            {
                if (_liverDiffuseMappedDict.ContainsKey(detectedObject.Label))
                {
                    // Diffuse labels 1 to 4 become 5 to 8, so they cannot clash with focal labels
                    // 1 to 4. Other labels are dropped.
                    int label = _liverDiffuseMappedDict[detectedObject.Label];
                    float confidence = detectedObject.Confidence;
                    if (_confidenceMapInfo.ContainsKey(label))
                    {
                        confidence = _confidenceMapInfo[label].CalculateMappedConfidence(confidence);
                    }

                    IDetectedObject filteredObject =
                        new DetectedObject(label, confidence, detectedObject.BoundingBox, detectedObject.Contour);
                    filteredDetectedObjectDiffuse.Add(filteredObject);
                }
            }

            List<IDetectedObject> detectedLesions = new List<IDetectedObject>();
            foreach (IDetectedObject detectedObject in filteredDetectedObjectFocal)
            {
                detectedLesions.Add(detectedObject);
            }
            // All focal results are kept, but only the first diffuse result is added and the rest
            // are discarded.
            if (filteredDetectedObjectDiffuse.Count != 0)
            {
                detectedLesions.Add(filteredDetectedObjectDiffuse[0]);
            }

            return detectedLesions.ToArray();
        }

        /// <summary>
        /// Complete function, includes the whole 3 phase: PreProcess, RunModel and PostProcess.
        /// </summary>
        /// <param name="image">The input image.</param>
        /// <returns>The result of the neural network.</returns>
        public IDetectedObject[] Process(InferenceNetworkInputImage image)
        {
            // PreProcess runs first because it is the only step that checks the model is loaded.
            PreProcess(image);
            RunModel();
            return PostProcess(image);
        }

        /// <summary>
        /// Release unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.DoDispose();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Release unmanaged resources internally.
        /// </summary>
        private void DoDispose()
        {
            // The null-conditional calls cover null sub-networks passed to the cloning
            // constructor. The flag is cleared so PreProcess rejects later use.
            _liverDiffuse?.Dispose();
            _liverFocal?.Dispose();
            _modelLoaded = false;
        }

        /// <summary>
        /// Clone a copy of current object.
        /// </summary>
        /// <returns></returns>
        public IInferenceNetwork Clone()
        {
            // An unloaded instance yields a fresh unloaded copy. A loaded one clones each
            // sub-network. The casts throw InvalidCastException if either Clone returns a
            // different type.
            if (!_modelLoaded)
            {
                return new Lesions();
            }
            else
            {
                IInferenceNetwork onnxFocal = _liverFocal.Clone();
                IInferenceNetwork onnxDiffuse = _liverDiffuse.Clone();
                return new Lesions((FocalLesionObd)onnxFocal, (DiffuseLesionClr)onnxDiffuse);
            }
        }
    }

}
