/*
 * Wraps two sub-networks, held as _thyroidFocal and _thyroidDiffuse, behind a single
 * IInferenceNetwork. LoadNetwork reads one packed model file, requires exactly two model blobs of
 * different sizes, and gives the larger blob to the focal net. PreProcess, RunModel and
 * PostProcess each call the focal net first and then the diffuse net. PostProcess maps both nets'
 * labels into one exported label space (focal 1–6, diffuse 7) and remaps confidences. When a
 * diffuse result exists, it drops focal results labelled 3–6 that overlap the organ contour from
 * ROI 0 too much, using a native IoU/IoS routine. This object owns both sub-nets and disposes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AI.Common;
using AI.Common.Tools;

namespace AI.InferNet.Belvaza.Thyroid
{
    public class Lesions : AI.Common.IInferenceNetwork, IDisposable
    {
        #region VARIABLES

        /// <summary>
        /// Set only after both sub-nets have loaded, or by the cloning constructor.
        /// </summary>
        private volatile bool _modelLoaded;
        private readonly FocalLesionObd _thyroidFocal;
        private readonly DiffuseLesionClr _thyroidDiffuse;
        /// <summary>
        /// When true, the larger of the two blobs goes to the focal net. Loading throws if the
        /// sizes are equal, so the choice is never ambiguous.
        /// </summary>
        private readonly bool _focalModelBiggerThanDiffuseModel = true;//由于版本迭代模型顺序在LoadNetwork中发生了改变，为了区分，以及防止潜在的误用，所以这样命名

        ///---------------------------------------------
        /// <summary>
        /// key 为netLabel(网络原始输出结果)
        /// value 为userLabel (经过对应，转换以后的用户习惯的输出结果,对于几个结节类，用户习惯输出标签与网络输出一致)
        /// </summary>
        ///---------------------------------------------
        private readonly Dictionary<int, int> _thyroidFocalMappedDict=new Dictionary<int, int>()
        {
            {1, 1}, // mask,     "exportLabel": 1, "nnLabel": 1
            {2, 2}, // artifact, "exportLabel": 2, "nnLabel": 2
            {3, 3}, // nodule,   "exportLabel": 3, "nnLabel": 3
            {4, 4}, // nodc,     "exportLabel": 4, "nnLabel": 4
            {5, 5}, // capsulem, "exportLabel": 5, "nnLabel": 5
            {6, 6}  // capsuleo, "exportLabel": 6, "nnLabel": 6
        };

        /// <summary>
        /// The diffuse net's label 1 is exported as 7, after the focal labels, so results from the
        /// two nets never share a label.
        /// </summary>
        private readonly Dictionary<int, int> _thyroidDiffuseMappedDict=new Dictionary<int, int>()
        {
            {1, 7}, // diffuse,  "exportLabel": 7, "nnLabel": 1
        };

        /// <summary>
        /// Keyed by exported label, not network label. It covers all seven exported labels, so
        /// every result that survives mapping gets its confidence remapped.
        /// </summary>
        private readonly Dictionary<int, ConfidenceMapInfo> _confidenceMapInfo = new Dictionary<int, ConfidenceMapInfo>()
        {
            {1, new ConfidenceMapInfo(0.6F, 1F, 0.6F, 0.95F)}, //["defaultParams"]["mask"]
            {2, new ConfidenceMapInfo(0.6F, 1F, 0.6F, 0.95F)}, //["defaultParams"]["artifact"]
            {3, new ConfidenceMapInfo(0.6F, 1F, 0.6F, 0.95F)}, //["defaultParams"]["nodule"]
            {4, new ConfidenceMapInfo(0.6F, 1F, 0.6F, 0.95F)}, //["defaultParams"]["nodc"]
            {5, new ConfidenceMapInfo(0.6F, 1F, 0.6F, 0.95F)}, //["defaultParams"]["capsulem"]
            {6, new ConfidenceMapInfo(0.6F, 1F, 0.6F, 0.95F)}, //["defaultParams"]["capsuleo"]
            {7, new ConfidenceMapInfo(0F, 1F / (1F - 0), 0.5F, 0.95F)},     //["defaultParams"]["diffuse"]
        };

        #endregion VARIABLES

        public string NetworkHashCode
        {
            get { return "7316c7b4be74122f5cb341fabb14e952"; }
        }

        public string NetworkName
        {
            get { return "AI.InferNet.Belvaza.Thyroid.Lesions.emd"; }
        }

        public bool NetworkLoaded
        {
            get { return _modelLoaded; }
        }

        public void LoadNetwork(AI.Common.InferenceConfig config, AI.Common.EnumDeviceType device, string netsDir)
        {
            if (device != EnumDeviceType.CPU)
            {
                throw new ArgumentOutOfRangeException("device", "The expected type of device is:" + AI.Common.EnumDeviceType.CPU.ToString() + ",but got:" + device.ToString() + ".");
            }

            // The file is looked up by NetworkName and NetworkHashCode in netsDir.
            byte[] networkFile = InferenceNetworkUtils.ReadNetworkDataFromFile(netsDir, NetworkName, NetworkHashCode);
            List<byte[]> fileDataDecrypted = ModelFileHelper.DeserializeModelDatas(networkFile);
            if (fileDataDecrypted.Count != 2)
            {
                throw new ArgumentException("The expected fileDataDecrypted is a combination of 2 subNet, but got " + fileDataDecrypted.Count + ".", "fileDataDecrypted");
            }

            // Blob size is the only thing used to tell the two models apart, so equal sizes cannot
            // be assigned.
            if (fileDataDecrypted[0].Length == fileDataDecrypted[1].Length)
            {
                throw new ArgumentException("The subNet size should be diffrent from each other.", "modelSize");
            }
            byte[] focalModel = null, diffuseModel = null;
            // For example, blobs of 5000 and 3000 bytes with the flag true give index 0 to the
            // focal net; if the same blobs came in the order 3000, 5000, index 1 would go to the
            // focal net.
            if ((_focalModelBiggerThanDiffuseModel && fileDataDecrypted[0].Length > fileDataDecrypted[1].Length) ||
                (!_focalModelBiggerThanDiffuseModel && fileDataDecrypted[0].Length < fileDataDecrypted[1].Length))
            {
                focalModel = new byte[fileDataDecrypted[0].Length];
                Buffer.BlockCopy(fileDataDecrypted[0], 0, focalModel, 0, fileDataDecrypted[0].Length);

                diffuseModel = new byte[fileDataDecrypted[1].Length];
                Buffer.BlockCopy(fileDataDecrypted[1], 0, diffuseModel, 0, fileDataDecrypted[1].Length);

            }
            else
            {
                focalModel = new byte[fileDataDecrypted[1].Length];
                Buffer.BlockCopy(fileDataDecrypted[1], 0, focalModel, 0, fileDataDecrypted[1].Length);

                diffuseModel = new byte[fileDataDecrypted[0].Length];
                Buffer.BlockCopy(fileDataDecrypted[0], 0, diffuseModel, 0, fileDataDecrypted[0].Length);

            }

            // If either load throws, _modelLoaded keeps its previous value.
            _thyroidFocal.LoadNetwork(config, device, focalModel);
            _thyroidDiffuse.LoadNetwork(config, device, diffuseModel);
            _modelLoaded = true;
        }

        /// <summary>
        /// Each sub-net molds the same image into its own input buffer; RunModel must come after
        /// this.
        /// </summary>
        public void PreProcess(AI.Common.InferenceNetworkInputImage image)
        {
            if (!_modelLoaded)
            {
                throw new ArgumentNullException("_inferSession", "The model should be successfully loaded before use.");
            }

            _thyroidFocal.PreProcess(image);
            _thyroidDiffuse.PreProcess(image);
        }

        /// <summary>
        /// Runs both sub-nets in turn on the inputs prepared by the last PreProcess.
        /// </summary>
        public void RunModel()
        {
            _thyroidFocal.RunModel();
            _thyroidDiffuse.RunModel();
        }

        /// <summary>
        /// Requires that PreProcess and RunModel have run for this image. The organ contour is read
        /// from image.ROIs[0], so at least one ROI must be present.
        /// </summary>
        public IDetectedObject[] PostProcess(AI.Common.InferenceNetworkInputImage image)
        {
            IDetectedObject[] detectedFocalLesions = _thyroidFocal.PostProcess(image);
            IDetectedObject[] detectedDiffuseLesions = _thyroidDiffuse.PostProcess(image);

            List<IDetectedObject> postProcessedFocalLesions = new List<IDetectedObject>();
            // Results whose label is missing from the map are discarded here.
            foreach (IDetectedObject detectedLesion in detectedFocalLesions)
            {
                if (_thyroidFocalMappedDict.ContainsKey(detectedLesion.Label))
                {
                    int exportedLabel = _thyroidFocalMappedDict[detectedLesion.Label];
                    float confidence = detectedLesion.Confidence;
                    if (_confidenceMapInfo.ContainsKey(exportedLabel))
                    {
                        confidence = _confidenceMapInfo[exportedLabel].CalculateMappedConfidence(confidence);
                    }

                    // A new object is built so that label and confidence can change while the box
                    // and contour are carried over.
                    IDetectedObject tempObject = new DetectedObject(exportedLabel, confidence, detectedLesion.BoundingBox, detectedLesion.Contour);
                    postProcessedFocalLesions.Add(tempObject);
                }
            }

            List<IDetectedObject> postProcessedDiffuseLesions = new List<IDetectedObject>();
            foreach (IDetectedObject detectedLesion in detectedDiffuseLesions)
            {
                if (_thyroidDiffuseMappedDict.ContainsKey(detectedLesion.Label))
                {
                    int exportedLabel = _thyroidDiffuseMappedDict[detectedLesion.Label];
                    float confidence = detectedLesion.Confidence;
                    if (_confidenceMapInfo.ContainsKey(exportedLabel))
                    {
                        confidence = _confidenceMapInfo[exportedLabel].CalculateMappedConfidence(confidence);
                    }

                    IDetectedObject tempObject = new DetectedObject(exportedLabel, confidence, detectedLesion.BoundingBox, detectedLesion.Contour);
                    postProcessedDiffuseLesions.Add(tempObject);
                }
            }

            // Passed as the IoS-1 and IoU limits used in PostProcessRemoveBasedDiffuseAndFocal.
            const float _ios1Th = 0.6F;
            const float _iouTh = 0.5F;
            var result = PostProcessRemoveBasedDiffuseAndFocal(postProcessedFocalLesions, postProcessedDiffuseLesions, image.Image.Width,image.Image.Height, image.ROIs[0], _ios1Th, _iouTh);
            return result.ToArray();
        }

        /// <summary>
        /// Runs the three stages in the order they require.
        /// </summary>
        public IDetectedObject[] Process(AI.Common.InferenceNetworkInputImage image)
        {
            this.PreProcess(image);
            this.RunModel();
            return this.PostProcess(image);
        }

        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An unloaded instance clones to a fresh unloaded one. A loaded instance clones both
        /// sub-nets and wraps them through the constructor that marks the clone loaded.
        /// </summary>
        public AI.Common.IInferenceNetwork Clone()
        {
            if (!_modelLoaded)
            {
                return new Lesions();
            }
            else
            {
                IInferenceNetwork thyroidFocalTemp = _thyroidFocal.Clone();
                IInferenceNetwork thyroidDiffuseTemp = _thyroidDiffuse.Clone();
                return new Lesions((FocalLesionObd) thyroidFocalTemp, (DiffuseLesionClr) thyroidDiffuseTemp);
            }
        }

        public Lesions()
        {
            _thyroidFocal = new FocalLesionObd();
            _thyroidDiffuse = new DiffuseLesionClr();
        }

        /// <summary>
        /// Takes ownership of both sub-nets as given; it assumes they are already loaded.
        /// </summary>
        public Lesions(FocalLesionObd netFocal, DiffuseLesionClr netDiffuse)
        {
            _thyroidFocal = netFocal;
            _thyroidDiffuse = netDiffuse;
            _modelLoaded = true;
        }

        /// <summary>
        /// Returns the final list. If there is no diffuse result, all focal results pass through
        /// unchanged. Otherwise the first diffuse result comes first, followed by each focal result
        /// that either has a label outside 3–6 or overlaps the organ contour less than both
        /// thresholds.
        /// </summary>
        private static List<IDetectedObject> PostProcessRemoveBasedDiffuseAndFocal(List<IDetectedObject> detectedLesionsFocal, List<IDetectedObject> detectedLesionsDiffuse, int origWidth, int origHeight, AI.Common.IContour organContour, float ios1Threshold = 0.6f, float iouThreshold = 0.5f)
        {
            List<IDetectedObject> postProcessedResults = new List<IDetectedObject>();
            if (detectedLesionsDiffuse.Count != 0)
            {
                // Only the first diffuse result is kept; any others are dropped.
                var detectedLesionDiffuse = detectedLesionsDiffuse[0];
                postProcessedResults.Add(detectedLesionDiffuse);

                // A null contour, or null outer contours, counts as zero organ contours, which
                // gives empty point arrays.
                int organContoursCount = 0;
                if (!ReferenceEquals(organContour, null)&& !ReferenceEquals(organContour.OuterContours, null))
                {
                    organContoursCount = organContour.OuterContours.Length;
                }
                // Flattens the outer contours into per-contour counts plus one point array, as the
                // native call expects. For example, contours of 10 and 6 points give counts [10,
                // 6] and 16 points.
                int[] organContoursPointsCount = new int[organContoursCount];
                int organContourPointsTotalCount = 0;
                for (int i = 0; i < organContoursCount; i++)
                {
                    int organContourPointCount = organContour.OuterContours[i].Points.Length;
                    organContoursPointsCount[i] = organContourPointCount;
                    organContourPointsTotalCount += organContourPointCount;
                }
                InferenceNetworkUtils.StructMyPoint[] organContourPoints = new InferenceNetworkUtils.StructMyPoint[organContourPointsTotalCount];
                int count = 0;
                for (int i = 0; i < organContoursCount; i++)
                {
                    int organContourPointCount = organContour.OuterContours[i].Points.Length;
                    for (int j = 0; j < organContourPointCount; j++)
                    {
                        organContourPoints[count] = new InferenceNetworkUtils.StructMyPoint()
                        {
                            X = organContour.OuterContours[i].Points[j].X,
                            Y = organContour.OuterContours[i].Points[j].Y
                        };

                        count++;
                    }
                }

                foreach (var detectedObject in detectedLesionsFocal)
                {
                    // Only labels 3–6 are tested against the organ; labels 1 and 2 are always
                    // kept.
                    if (detectedObject.Label == 3 || detectedObject.Label == 4 || detectedObject.Label == 5 || detectedObject.Label == 6)
                    {
                        // Grouping is always on here, so all organ contours are measured as one
                        // shape and a single result slot is allocated.
                        bool contours1AsGroup = true;
                        InferenceNetworkUtils.StructCppContourIouIosDistanceInfo[] allStructCppContourIouIosDistanceInfo;
                        if (contours1AsGroup)
                        {
                            allStructCppContourIouIosDistanceInfo = new InferenceNetworkUtils.StructCppContourIouIosDistanceInfo[1];
                        }
                        else
                        {
                            allStructCppContourIouIosDistanceInfo = new InferenceNetworkUtils.StructCppContourIouIosDistanceInfo[organContoursCount];
                        }

                        // The slot is pre-filled only when at least one organ contour exists; with
                        // zero contours the loop body never runs.
                        for (int i = 0; i < Math.Min(organContoursCount, allStructCppContourIouIosDistanceInfo.Length); i++)
                        {
                            allStructCppContourIouIosDistanceInfo[i] = new InferenceNetworkUtils.StructCppContourIouIosDistanceInfo()
                            {
                                iouRatio = 0,
                                ios1Ratio = 0F,
                                ios2Ratio = 0F,
                                shortestDistance = float.MaxValue,
                                xDirectionDistance = Int32.MaxValue,
                                yDirectionDistance = Int32.MaxValue
                            };
                        }

                        InferenceNetworkUtils.StructMyPoint[] myPoints;
                        int myPointsLength;
                        // Without a contour, the bounding box corners stand in for the shape,
                        // taken clockwise from the top-left.
                        if (ReferenceEquals(detectedObject.Contour, null) || detectedObject.Contour.OuterContours.Length == 0)//检查矩形框四个点的信息
                        {
                            myPointsLength = 4;
                            myPoints = new InferenceNetworkUtils.StructMyPoint[myPointsLength];
                            myPoints[0] = new InferenceNetworkUtils.StructMyPoint() { X = detectedObject.BoundingBox.Left, Y = detectedObject.BoundingBox.Top };
                            myPoints[1] = new InferenceNetworkUtils.StructMyPoint() { X = detectedObject.BoundingBox.Right, Y = detectedObject.BoundingBox.Top };
                            myPoints[2] = new InferenceNetworkUtils.StructMyPoint() { X = detectedObject.BoundingBox.Right, Y = detectedObject.BoundingBox.Bottom };
                            myPoints[3] = new InferenceNetworkUtils.StructMyPoint() { X = detectedObject.BoundingBox.Left, Y = detectedObject.BoundingBox.Bottom };
                        }
                        else//检查检测出的超音框架的外轮廓的信息
                        {
                            // Only the first outer contour of the object is measured.
                            int detectedObjectOuterContourPointsLength = detectedObject.Contour.OuterContours[0].Points.Length;
                            myPointsLength = detectedObjectOuterContourPointsLength;
                            myPoints = new InferenceNetworkUtils.StructMyPoint[detectedObjectOuterContourPointsLength];
                            for (int i = 0; i < detectedObjectOuterContourPointsLength; i++)
                            {
                                myPoints[i] = new InferenceNetworkUtils.StructMyPoint() { X = detectedObject.Contour.OuterContours[0].Points[i].X, Y = detectedObject.Contour.OuterContours[0].Points[i].Y };
                            }
                        }

                        // Both point arrays are pinned so the native routine gets fixed addresses.
                        // The handles are freed before the success check, so a failed call does
                        // not leave them pinned.
                        GCHandle gcHOrganContourPoints = GCHandle.Alloc(organContourPoints, GCHandleType.Pinned);
                        IntPtr ptrOrganContourPoints = gcHOrganContourPoints.AddrOfPinnedObject();
                        GCHandle gcHObjectContourPoints = GCHandle.Alloc(myPoints, GCHandleType.Pinned);
                        IntPtr ptrObjectContourPoints = gcHObjectContourPoints.AddrOfPinnedObject();
                        bool isPostProcessingSucceed = InferenceNetworkUtils.PostProcessContourShortestDistanceAndIouIos(organContoursCount, ptrOrganContourPoints, organContoursPointsCount, ptrObjectContourPoints, myPointsLength, origWidth, origHeight, contours1AsGroup, allStructCppContourIouIosDistanceInfo);
                        if (gcHOrganContourPoints.IsAllocated)
                        {
                            gcHOrganContourPoints.Free();
                        }

                        if (gcHObjectContourPoints.IsAllocated)
                        {
                            gcHObjectContourPoints.Free();
                        }

                        if (!isPostProcessingSucceed)
                        {
                            throw new Exception("Failed at calling PostProcessContourShortestDistanceAndIouIos.");
                        }

                        // The object is dropped when IoU ≥ 0.5 or IoS-1 > 0.6. For example, IoU
                        // 0.3 with IoS-1 0.7 is dropped, IoU 0.3 with IoS-1 exactly 0.6 is kept,
                        // and IoU exactly 0.5 is dropped.
                        if (!(allStructCppContourIouIosDistanceInfo[0].iouRatio >= iouThreshold || allStructCppContourIouIosDistanceInfo[0].ios1Ratio > ios1Threshold))
                        {
                            postProcessedResults.Add(detectedObject);
                        }
                    }
                    else
                    {
                        postProcessedResults.Add(detectedObject);
                    }
                }
            }
            else
            {
                foreach (var detectedObject in detectedLesionsFocal)
                {
                    postProcessedResults.Add(detectedObject);
                }
            }

            return postProcessedResults;
        }

        /// <summary>
        /// Disposes both sub-nets and clears the loaded flag, so a disposed instance reports
        /// NetworkLoaded as false.
        /// </summary>
        private void DoDispose()
        {
            _thyroidFocal?.Dispose();
            _thyroidDiffuse?.Dispose();
            
            _modelLoaded = false;
        }
    }
}
