/*
 * Turns raw network output into lists of IDetectedObject, reads and hash-checks network files,
 * checks ONNX Runtime session metadata, and passes contour geometry to two native libraries
 * through P/Invoke. The detection paths read fixed-length float records and map normalized boxes
 * back to original-image pixels through DenormBox. The segmentation paths cut one mask plane per
 * label, let native code extract contours, then optionally wrap, merge, filter, complete or prune
 * them. The contour calls share one pattern: flatten managed contours into a packed StructMyPoint
 * array plus a parallel per-contour length array, pin with GCHandle, call, free the handles, then
 * throw if the call returned false. Native code writes into buffers allocated here, so their sizes
 * and packing order are part of the contract with the native side.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using UInt8 = System.Byte;
using UInt16 = System.UInt16;
using UInt32 = System.UInt32;
using Int32 = System.Int32;
using AI.Common;
using Microsoft.ML.OnnxRuntime;
using AI.Common.Log;
using AI.Common.Crypto;

namespace AI.InferNet
{

    /// <summary>
    /// Has internal shared algorithm routines inside.
    /// </summary>
    internal class InferenceNetworkUtils
    {
        #region Native c++ Functions
        #region YOLOOutputPostProcessUtil.dll
        /// <summary>
        /// Cdecl must match the native export. The struct goes by ref, so native code reads the
        /// thresholds and buffer pointers from the caller's instance. UnmanagedType.I1 reads the
        /// return value as a one-byte bool.
        /// </summary>
        [DllImport("YOLOOutputPostProcessUtil.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool SelectNeededBoxes(ref YoloDetectInput input);
        #endregion

        #region MaskProcessUtilsCvCore.dll
        /// <summary>
        /// The mask is passed as a raw pointer, so the caller must pin it. The Int32 and float
        /// arrays are blittable: the marshaller pins them for the call, so values native code
        /// writes into contourLen and confidence are visible in the managed arrays afterwards.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool PostProcessOneMaskForSemanticSeg(IntPtr origMaskData, StructMoldedImageMetas imageMetas, float threshold, StructContourSelectParam contourSelectParam, Int32[] contourLen, IntPtr contourPoints, float[] confidence);

        /// <summary>
        /// Extern overload called by the managed method of the same name. It writes the mask into
        /// the pixel buffer behind origImageDataP and returns nothing, so callers cannot detect a
        /// native failure.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void GenMaskOnImageAccordingToContours(IntPtr origImageDataP, StructImageInfo imageInfo,
            Int32 numContour, Int32[] contourLen, IntPtr contourPoints, Int32 kernelSize);
        
        /// <summary>
        /// Source contours arrive as one packed point buffer with parallel length, label,
        /// confidence and priority arrays. Native code reports the output count through
        /// numContourDst and fills the Dst buffers. contourPointsDstArrayMaxSize gives the capacity
        /// of contourPointsDst in points.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool PostProcessContourMerge(Int32 numContourSrc, IntPtr contourPointsSrc, Int32[] contourLenSrc,
                                                       Int32[] labelPerContourSrc, float[] confidencePerContourSrc, Int32[] priorityPerContourSrc, 
                                                       Int32 imgWidth, Int32 imgHeight, Int32 kernel, ref Int32 numContourDst, IntPtr contourPointsDst,
                                                       Int32[] contourLenDst, Int32[] labelPerContourDst, float[] confidencePerContourDst,
                                                       Int32 contourPointsDstArrayMaxSize);

        /// <summary>
        /// Compares the contours in set 1 (packed, with per-contour lengths) against a single
        /// contour in set 2. The info array is [In, Out] so its results are copied back. When
        /// contours1AsGroup is true it holds one entry for the whole group; otherwise one entry per
        /// set-1 contour.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool PostProcessContourShortestDistanceAndIouIos(int numContourSrc1, IntPtr contourPointsSrc1,
                                                                        Int32[] contourLen1, IntPtr contourPointsSrc2, int oneContourLen2, int imgWidth, int imgHeight,
                                                                        bool contours1AsGroup, [Out, In]StructCppContourIouIosDistanceInfo[] contourIouIosDistanceInfos);

        /// <summary>
        /// Receives a pointer to a pinned StructContourStatus array. Each element carries its own
        /// pointer to a pinned point buffer, and native code updates Status, CtrLen and the points
        /// in place. Height comes before width in this signature.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool PostProcessContourWrap(IntPtr contourStatusArray, int numContour, int imgHeight, int imgWidth);
        
        /// <summary>
        /// Set 1 is one organ contour and set 2 holds the packed lesion contours. completeOrPrune
        /// selects which outputs are filled: the single completeContour with its length by ref, or
        /// the packed pruneContour with per-contour lengths in pruneContourLen.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool PostProcessCompleteOrganOrPruneLesionContour(IntPtr contourPointsSrc1,
                                                                        Int32 contourLen1, IntPtr contourPointsSrc2, Int32[] contourLen2, int contourSrc2Num, int imgWidth, int imgHeight, bool completeOrPrune,
                                                                        [Out, In]StructMyPoint[] completeContour, ref Int32 completeContourLen, [Out, In]StructMyPoint[] pruneContour, [Out, In]Int32[] pruneContourLen);
        #endregion

        #endregion // Native c++ Functions

        /// <summary>
        /// Generic object detection post process
        /// </summary>
        /// <param name="detections">Detections of image</param>
        /// <param name="imageMetas">MoldedImageMetas</param>
        /// <param name="objectDetectionDataOrders">Data orders of different data type in one detection</param>
        /// <param name="objectDetectionDataLength">The data length of one detection</param>
        /// <returns>Dignosis results</returns>
        internal static List<IDetectedObject> GenericObjectDetectionPostProcess(
            IList<float> detections,
            MoldedImageMetas imageMetas, 
            Dictionary<EnumObjectDetectionOutputDataType, int> objectDetectionDataOrders,
            int objectDetectionDataLength)
        {
            // Each detection is objectDetectionDataLength consecutive floats, and the dictionary
            // gives each field's offset inside a record. For example, with length 6 and ClassId 0,
            // Confidence 1 and box fields 2 to 5, detection 2 starts at index 12 and its
            // confidence is at index 13.
            var diagResults = new List<IDetectedObject>();

            // Each lookup throws KeyNotFoundException if its data type is missing from
            // objectDetectionDataOrders, so all six types must be mapped before any record is
            // read.
            var clsIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.ClassId];
            var confidenceIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.Confidence];
            var boxLeftIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxLeft];
            var boxTopIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxTop];
            var boxRightIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxRight];
            var boxBottomIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxBottom];
            // Integer division drops a trailing partial record: 20 floats with length 6 give 3
            // detections, and the last 2 floats are ignored. A length of 0 throws
            // DivideByZeroException.
            int detDataNum = detections.Count / objectDetectionDataLength;
            for (int i = 0; i < detDataNum; i++)
            {
                // The class id is stored as a float and truncated toward zero by the cast, so 2.0
                // becomes 2 and 2.9 would also become 2.
                var detCls = (int)detections[i * objectDetectionDataLength + clsIdx];
                var detConfidence = detections[i * objectDetectionDataLength + confidenceIdx];
                var detNormBoxLeft = detections[i * objectDetectionDataLength + boxLeftIdx];
                var detNormBoxTop = detections[i * objectDetectionDataLength + boxTopIdx];
                var detNormBoxRight = detections[i * objectDetectionDataLength + boxRightIdx];
                var detNormBoxBottom = detections[i * objectDetectionDataLength + boxBottomIdx];
                // Maps the normalized corners through the molding and ROI offsets into
                // original-image pixels. Degenerate boxes come back as a default Rect.
                var denormBox = DenormBox(
                    detNormBoxLeft, detNormBoxTop, detNormBoxRight, detNormBoxBottom, imageMetas);
                // Boxes that IsEmpty reports as empty are dropped, so the result can hold fewer
                // entries than detDataNum. Input order is kept for the rest.
                if (!denormBox.IsEmpty())
                {
                    IDetectedObject diagResult = new DetectedObject(detCls, detConfidence, denormBox);
                    diagResults.Add(diagResult);
                }
            }
            return diagResults;
        }

        /// <summary>
        /// read network file data from file
        /// </summary>
        /// <param name="netsDir"></param>
        /// <param name="netFileName"></param>
        /// <param name="netHashCode"></param>
        /// <returns></returns>
        internal static byte[] ReadNetworkDataFromFile(string netsDir, string netFileName, string netHashCode)
        {
            string netFilePath;
            // If netsDir is not an existing directory, netFileName is used as given. It is then
            // resolved as an absolute path or relative to the working directory.
            if (Directory.Exists(netsDir))
            {
                netFilePath = Path.Combine(netsDir, netFileName);
            }
            else
            {
                netFilePath = netFileName;
            }
            
            // A missing file is logged with all three path pieces before FileNotFoundException is
            // thrown, so the log shows whether the directory branch was taken.
            if (!File.Exists(netFilePath))
            {
                LogHelper.ErrorLog(new string[]
                {
                        "InferenceNetworkUtils.Failed to load network:",
                        "DstDir:" + netsDir,
                        "NetFileName:"+netFileName,
                        "NetFilePath:"+netFilePath
                });
                throw new FileNotFoundException("Failed to load network:" + netFileName + " from:" + netFilePath + ".");
            }

            // Reads the whole file into memory. The hash below is computed over these bytes as
            // they sit on disk, before decryption.
            byte[] cpyData = File.ReadAllBytes(netFilePath);

            string actualHashVersion = HashCode.ComputeHashCode(cpyData);
            // Plain string inequality, so the comparison is ordinal and case-sensitive. On a
            // mismatch the data is never decrypted and ArgumentException names netFilePath.
            if (actualHashVersion != netHashCode)
            {
                throw new ArgumentException(
                    "Unexpected parameter data file(" + netFilePath + ") for the current version of AIDiagSystem",
                    nameof(netFilePath));
            }

            //decrypt data
            var decryptedData = AES.AESDecrypt(cpyData);
            // The caller receives the bytes returned by AES.AESDecrypt, not the file contents read
            // above.
            return decryptedData;
        }

        /// <summary>
        /// Semantic segmentation post process
        /// </summary>
        /// <param name="detectedResults">The lesion result, only ROI rect based image.</param>
        /// <param name="axisOrder">Axis order, NCHW or NHWC</param>
        /// <param name="imageMetas">ImageMetas</param>
        /// <param name="modelLabelCount">Model label count</param>
        /// <param name="postProcessParams">Postprocess param dictionary, key: label class, value: SemanticSegmentationPostProcessParams</param>
        /// <param name="doWrapContourProcess">Do wrap contours or not</param>
        /// <returns></returns>
        internal static List<IDetectedObject> GenericSemanticSegmentationPostProcess(
            float[] detectedResults, EnumAxisOrder axisOrder,  MoldedImageMetas imageMetas, int modelLabelCount, 
            Dictionary<int, SemanticSegmentationPostProcessParams> postProcessParams, bool doWrapContourProcess = false)
        {
            // For each label that has post-process params, one mask plane is copied out, native
            // code extracts contours within area limits, and each contour becomes a
            // DetectedObject. If doWrapContourProcess is set, all results then pass through
            // PostProcessContourWrap.
            List<IDetectedObject> diagResults = new List<IDetectedObject>();

            //Step 1, doLabelSeperation
            //First, we need to check the data length
            int netInputTSize = imageMetas.NetImgInputHeight * imageMetas.NetImgInputWidth;
            // At least H×W×labels floats are required, and extra trailing floats are tolerated.
            // For example, a 256×256 input with 3 labels needs 196608 floats.
            if (detectedResults.Length < netInputTSize * modelLabelCount)
            {
                throw new ArgumentException(
                    "Unexpected mask data length, the expected mask data length is no less than " + netInputTSize * modelLabelCount +
                    ", but got:" + detectedResults.Length, "detectedResults");
            }

            // The original image's pixel count serves as the default upper area limit in
            // original-image terms and as the capacity of the contour point buffer.
            int origTSize = imageMetas.OrigImgWidth * imageMetas.OrigImgHeight;
            //iterate over all labelclasses, do doLabelSeperation
            for (int i = 0; i < modelLabelCount; i++)
            {
                // Labels missing from postProcessParams are skipped entirely and produce no
                // results, even though their plane is part of the length check.
                if (postProcessParams.ContainsKey(i))
                {
                    // Copies the class-based metas into a blittable struct passed by value to
                    // native code. Note that ROIRect* maps to RoiRect*.
                    StructMoldedImageMetas netImageMetas = new StructMoldedImageMetas();
                    netImageMetas.NetImgInputHeight = imageMetas.NetImgInputHeight;
                    netImageMetas.NetImgInputWidth = imageMetas.NetImgInputWidth;
                    netImageMetas.OrigImgHeight = imageMetas.OrigImgHeight;
                    netImageMetas.OrigImgWidth = imageMetas.OrigImgWidth;
                    netImageMetas.MoldHeight = imageMetas.MoldHeight;
                    netImageMetas.MoldWidth = imageMetas.MoldWidth;
                    netImageMetas.MoldLeft = imageMetas.MoldLeft;
                    netImageMetas.MoldTop = imageMetas.MoldTop;
                    netImageMetas.RoiRectLeft = imageMetas.ROIRectLeft;
                    netImageMetas.RoiRectTop = imageMetas.ROIRectTop;
                    netImageMetas.RoiRectWidth = imageMetas.ROIRectWidth;
                    netImageMetas.RoiRectHeight = imageMetas.ROIRectHeight;

                    //Step 2,  according to post process parameters, select valid contours
                    Int32 contMinAreaInOrigImg = 0, contMaxAreaInOrigImg = origTSize, contMinAreaInMask = 0, contMaxAreaInMask = netInputTSize;
                    var segPostProcessParams = postProcessParams[i];
                    // Every requirement narrows the allowed range: minimums take the larger value
                    // and maximums the smaller. With no requirements the range stays at 0 to the
                    // full pixel count in both the mask and the original image.
                    foreach (var laSelectInfo in segPostProcessParams.LesionAreaRequirements)
                    {
                        switch (laSelectInfo.LesionAreaThresholdType)
                        {
                            // Absolute pixel counts are truncated to int, so 100.7 becomes 100.
                            case EnumLesionAreaThresholdType.PixelInMask:
                                contMinAreaInMask = Math.Max(contMinAreaInMask, (int)laSelectInfo.LesionMinArea);
                                contMaxAreaInMask = Math.Min(contMaxAreaInMask, (int)laSelectInfo.LesionMaxArea);
                                break;
                            // Ratios are scaled by the mask pixel count. For example, 0.01 on a
                            // 256×256 mask gives 655.36, truncated to 655.
                            case EnumLesionAreaThresholdType.RatioInMask:
                                contMinAreaInMask = Math.Max(contMinAreaInMask, (int)(laSelectInfo.LesionMinArea * netInputTSize));
                                contMaxAreaInMask = Math.Min(contMaxAreaInMask, (int)(laSelectInfo.LesionMaxArea * netInputTSize));
                                break;
                            case EnumLesionAreaThresholdType.PixelInOrigImg:
                                contMinAreaInOrigImg = Math.Max(contMinAreaInOrigImg, (int)laSelectInfo.LesionMinArea);
                                contMaxAreaInOrigImg = Math.Min(contMaxAreaInOrigImg, (int)laSelectInfo.LesionMaxArea);
                                break;
                            // The same scaling against the original image: a ratio of 0.5 on
                            // 1920×1080 (2073600 pixels) gives 1036800. Enum values not handled by
                            // any case leave the range unchanged.
                            case EnumLesionAreaThresholdType.RatioInOrigImg:
                                contMinAreaInOrigImg = Math.Max(contMinAreaInOrigImg, (int)(laSelectInfo.LesionMinArea * origTSize));
                                contMaxAreaInOrigImg = Math.Min(contMaxAreaInOrigImg, (int)(laSelectInfo.LesionMaxArea * origTSize));
                                break;
                        }
                    }
                    // MaxNumContour tells native code how many contour slots contourLen and
                    // contourConfidence provide.
                    StructContourSelectParam contourSelectParam = new StructContourSelectParam()
                    {
                        ContMinAreaInMask = contMinAreaInMask,
                        ContMaxAreaInMask = contMaxAreaInMask,
                        ContMinAreaInOrigImg = contMinAreaInOrigImg,
                        ContMaxAreaInOrigImg = contMaxAreaInOrigImg,
                        MaxNumContour = segPostProcessParams.MaxLesionCount,
                    };

                    //Step 3, do post transform to extracted non-zero point, and do contour refine
                    Int32[] contourLen = new Int32[segPostProcessParams.MaxLesionCount];
                    //Allocate maximum contour points array length
                    StructMyPoint[] contourPoints = new StructMyPoint[origTSize];
                    // contourLen and contourConfidence are parallel arrays with one slot per
                    // possible contour. Native code packs all contour points back to back into
                    // contourPoints, which has room for one point per original-image pixel.
                    float[] contourConfidence = new float[segPostProcessParams.MaxLesionCount];

                    //determine data adress
                    float[] origMaskData = new float[netInputTSize];
                    // Buffer.BlockCopy counts bytes, not elements, so float offsets and lengths
                    // are multiplied by 4.
                    Int32 floatLength = 4; //float length
                    // In CHW layout each label's plane is contiguous. With 256×256 input, label 2
                    // starts at float 131072, which is byte offset 524288. Any other axisOrder is
                    // treated as interleaved.
                    if (axisOrder == EnumAxisOrder.CHW)
                    {
                        Buffer.BlockCopy(
                            detectedResults,
                            i * netInputTSize * floatLength,
                            origMaskData,
                            0,
                            netInputTSize * floatLength);
                    }
                    else
                    {
                        // In interleaved layout the label values of each pixel sit together. With
                        // 3 labels, pixel 10 of label 1 is at index 10×3+1 = 31.
                        for (int ii = 0; ii < netInputTSize; ii++)
                        {
                            origMaskData[ii] = detectedResults[ii * modelLabelCount + i];
                        }
                    }

                    //pin managed pointers
                    var handleOrigMaskData = GCHandle.Alloc(origMaskData, GCHandleType.Pinned);
                    // The mask and point buffer travel as IntPtr, not as marshalled arrays, so
                    // they must stay pinned to keep the GC from moving them while native code uses
                    // the addresses.
                    var ptrOrigMaskData = handleOrigMaskData.AddrOfPinnedObject();

                    var handleContourPoints = GCHandle.Alloc(contourPoints, GCHandleType.Pinned);
                    var ptrContourPoints = handleContourPoints.AddrOfPinnedObject();

                    // The mask threshold is fixed at 0.5 here. Outputs land in contourLen,
                    // contourConfidence and the pinned contourPoints.
                    bool succeeded = InferenceNetworkUtils.PostProcessOneMaskForSemanticSeg(
                        ptrOrigMaskData,
                        netImageMetas,
                        0.5f,
                        contourSelectParam,
                        contourLen,
                        ptrContourPoints,
                        contourConfidence);
                    
                    //release pinned memory
                    if (handleOrigMaskData.IsAllocated)
                    {
                        // Both pins are released before the success check, so the throw below
                        // happens after the handles are freed.
                        handleOrigMaskData.Free();
                    }

                    if (handleContourPoints.IsAllocated)
                    {
                        handleContourPoints.Free();
                    }

                    // A failure on any label throws and discards every result collected so far,
                    // including those of earlier labels.
                    if (!succeeded)
                    {
                        throw new Exception("Failed at calling PostProcessOneMaskForSemanticSeg.");
                    }
                    else
                    {
                        //Step 4, convert to IDiagResult type
                        int startIdx = 0;
                        // startIdx is the running offset into the packed points. With contourLen
                        // {5, 0, 3}, contour 0 uses points 0 to 4, slot 1 is skipped, and contour
                        // 2 uses points 5 to 7.
                        for (int j = 0; j < segPostProcessParams.MaxLesionCount; j++)
                        {
                            var contourNum = contourLen[j];
                            // A slot of length 0 is an unused slot and yields no result.
                            if (contourNum > 0)
                            {
                                Point2D[] cont = new Point2D[contourNum];
                                for (int k = 0; k < contourNum; k++)
                                {
                                    cont[k].X = contourPoints[startIdx + k].X;
                                    cont[k].Y = contourPoints[startIdx + k].Y;
                                }

                                startIdx += contourNum;
                                // The bounding box comes from the contour itself, not from the
                                // mask, so box and contour always agree for these results.
                                SimpleContour simpleContour = new SimpleContour(
                                    new ContourPoints(cont));
                                //retrieve bounding box
                                var boundingBox = simpleContour.BoundingBox;

                                // The label is the loop index i, so label ids equal the plane
                                // order in the network output.
                                var confidence = contourConfidence[j];
                                IDetectedObject diagResult =
                                    new DetectedObject(i, confidence, boundingBox, simpleContour);

                                diagResults.Add(diagResult);
                            }
                        }
                    }
                }
            }

            //wrap all results
            if (doWrapContourProcess)
            {
                // contourStatusArray is parallel to diagResults by index, which lets each status
                // be mapped back to diagResults[i] after the native call.
                StructContourStatus[] contourStatusArray = new StructContourStatus[diagResults.Count];
                // The handles stay alive across the native call so the point buffers remain
                // pinned, and their Target is used later to read modified points back.
                GCHandle[] contourHandleArray = new GCHandle[diagResults.Count];
                for (int i = 0; i < diagResults.Count; i++)
                {
                    StructContourStatus oneContourStatus = new StructContourStatus();
                    oneContourStatus.Status = InferenceNetworkUtils.EnumContourStatus.Keep;
                    // Only the first outer contour of each result is sent. Each result must have a
                    // Contour with at least one outer contour, which holds for results built in
                    // the loop above.
                    Int32 contourLen = diagResults[i].Contour.OuterContours[0].Points.Length;
                    oneContourStatus.CtrLen = contourLen;

                    // The buffer is allocated at twice the point count, so native code has
                    // 2×CtrLen slots. A 100-point contour gets 200 slots, of which only the first
                    // 100 are filled here.
                    StructMyPoint[] contourPoints = new StructMyPoint[contourLen * 2];
                    for (int j = 0; j < contourLen; j++)
                    {
                        contourPoints[j].X = diagResults[i].Contour.OuterContours[0].Points[j].X;
                        contourPoints[j].Y = diagResults[i].Contour.OuterContours[0].Points[j].Y;
                    }

                    var handleContourPoints = GCHandle.Alloc(contourPoints, GCHandleType.Pinned);
                    var ptrContourPoints = handleContourPoints.AddrOfPinnedObject();
                    contourHandleArray[i] = handleContourPoints;

                    // The struct carries the pinned address, not the array, so native code reads
                    // and writes the points through CtrPts.
                    oneContourStatus.CtrPts = ptrContourPoints;
                    contourStatusArray[i] = oneContourStatus;
                }
                
                // The status array is pinned as a block because native code updates Status and
                // CtrLen in each element in place.
                var handleStatusArray = GCHandle.Alloc(contourStatusArray, GCHandleType.Pinned);
                var ptrStatusArray = handleStatusArray.AddrOfPinnedObject();
                bool status = InferenceNetworkUtils.PostProcessContourWrap(ptrStatusArray, diagResults.Count, imageMetas.OrigImgHeight, imageMetas.OrigImgWidth);
                if (handleStatusArray.IsAllocated)
                {
                    handleStatusArray.Free();
                }
                // On failure the point handles are released before throwing. The status array
                // handle has already been freed above.
                if (!status)
                {
                    foreach (var handle in contourHandleArray)
                    {
                        handle.Free();
                    }
                    throw new Exception("Failed at calling PostProcessContourWrap!");
                }

                // Indices are collected first and removed later, so removal cannot shift positions
                // while statuses are still matched to diagResults by index.
                var removeResultList = new List<int>();
                for (int i = 0; i < contourStatusArray.Length; i++)
                {
                    var oneStatus = contourStatusArray[i];
                    if (oneStatus.Status == InferenceNetworkUtils.EnumContourStatus.Remove)
                    {
                        removeResultList.Add(i);
                    }
                    else if (oneStatus.Status == InferenceNetworkUtils.EnumContourStatus.Modify)
                    {
                        // Modify means native code rewrote the points and set a new CtrLen. They
                        // are read back from the still-pinned array through Target, which returns
                        // the same array object.
                        Point2D[] cPointArray = new Point2D[oneStatus.CtrLen];
                        var modifiedPoints = (StructMyPoint[])contourHandleArray[i].Target;
                        for (int j = 0; j < oneStatus.CtrLen; j++)
                        {
                            cPointArray[j].X = modifiedPoints[j].X;
                            cPointArray[j].Y = modifiedPoints[j].Y;
                        }
                        SimpleContour modifiedContour = new SimpleContour(new ContourPoints(cPointArray));
                        var boundingBox = modifiedContour.BoundingBox;

                        float oldConfidence = diagResults[i].Confidence;
                        // Label and confidence carry over, while the contour and bounding box come
                        // from the modified points. Keep entries are left untouched.
                        IDetectedObject diagResult =
                            new DetectedObject(diagResults[i].Label, oldConfidence, boundingBox, modifiedContour);
                        diagResults[i] = diagResult;
                    }
                }

                // All point buffers are unpinned only after every Modify entry has been read back.
                foreach (var handle in contourHandleArray)
                {
                    handle.Free();
                }

                if (removeResultList.Count > 0)
                {
                    // Indices are removed from highest to lowest so earlier indices stay valid.
                    // With {1, 3}, removing 3 then 1 removes the right items, whereas removing 1
                    // first would move the old item 3 to index 2.
                    removeResultList.Sort((x, y) => -x.CompareTo(y));
                    foreach (var index in removeResultList)
                    {
                        diagResults.RemoveAt(index);
                    }
                }
            }

            return diagResults;
        }

        /// <summary>
        /// Postprocess on post process list to post process based on detect contours and rect ROI
        /// </summary>
        /// <param name="image">image</param>
        /// <param name="detectedResults">The detect results</param>
        /// <param name="imageMetas">ImageMetas</param>
        /// <param name="ios2Threshold">The IOS threshold. default is 0.6</param>
        /// <returns></returns>
        internal static List<IDetectedObject> PostProcessRemoveOutOfRangeContours(
            InferenceNetworkInputImage image,
            List<IDetectedObject> detectedResults,
            MoldedImageMetas imageMetas, float ios2Threshold = 0.6f)
        {
            // With no ROI, the same list instance is returned unchanged rather than copied.
            if (image.ROIs == null || image.ROIs.Length == 0)
            {
                return detectedResults;
            }

            List<IDetectedObject> postProcessedResults = new List<IDetectedObject>();
            //Step 1,First, prepare ROI contour images.
            ContourPoints[] roiContourPointArray = image.ROIs[0].OuterContours;
            // Only the outer contours of ROIs[0] are compared against results. Any further ROIs
            // are not used here.
            int roiContourArrayLen = roiContourPointArray.Length;
            int[] roiContourLenArray = new int[roiContourArrayLen];
            //first count total roi contour point number
            int totalPointNumROI = 0;
            // Records each ROI contour's length and the total. Contours of 40 and 12 points give
            // lengths {40, 12} and a packed size of 52.
            for (int i = 0; i < roiContourArrayLen; i++)
            {
                var oneContourPointLen = roiContourPointArray[i].Points.Length;
                roiContourLenArray[i] = oneContourPointLen;
                totalPointNumROI += oneContourPointLen;
            }

            //Secondly, fill in roi contour points
            StructMyPoint[] roiContourPoints = new StructMyPoint[totalPointNumROI];
            // assignIdx runs across all contours, so points of contour k follow directly after
            // those of contour k-1, matching the lengths in roiContourLenArray.
            var assignIdx = 0;
            for (int i = 0; i < roiContourArrayLen; i++)
            {
                var oneContourPointLen = roiContourPointArray[i].Points.Length;
                for (int j = 0; j < oneContourPointLen; j++)
                {
                    roiContourPoints[assignIdx] = new StructMyPoint()
                    {
                        X = roiContourPointArray[i].Points[j].X,
                        Y = roiContourPointArray[i].Points[j].Y
                    };
                    assignIdx++;
                }
            }

            //Step 2, for all detected results, calculate the intersection of their contours
            for (int i = 0; i < detectedResults.Count; i++)
            {
                // The ROI contours are compared as one group, so the info array has a single entry
                // and only distanceInfos[0] is read below.
                var contours1AsGroup = true;
                //calculate the shortest contour from detect results to ROIs, and remove the roi contours those has long shortest distance with
                //all results
                StructCppContourIouIosDistanceInfo[] distanceInfos;
                if (contours1AsGroup)
                {
                    distanceInfos = new StructCppContourIouIosDistanceInfo[1];
                }
                else
                {
                    distanceInfos = new StructCppContourIouIosDistanceInfo[roiContourArrayLen];
                }
                // Each entry is preset to zero ratios and maximum distances before native code
                // fills it.
                for (int j = 0; j < distanceInfos.Length; j++)
                {
                    distanceInfos[j] = new StructCppContourIouIosDistanceInfo()
                    {
                        iouRatio = 0,
                        ios1Ratio = 0,
                        ios2Ratio = 0,
                        shortestDistance = float.MaxValue,
                        xDirectionDistance = int.MaxValue,
                        yDirectionDistance = int.MaxValue,
                    };
                }

                //generate one result
                int oneSrcResultRoiContourLen;
                StructMyPoint[] oneSrcResultRoiContourPoints;

                // A result without a contour is turned into its box's four corners, ordered
                // left-top, right-top, right-bottom, left-bottom.
                IDetectedObject oneResult = detectedResults[i];
                //Attention, plz perform detect result roi contour -> display image ROI rect, display image ROI Rect --> network input image ROI rect
                //procedure.
                if (oneResult.Contour == null ||
                    oneResult.Contour.OuterContours.Length == 0)
                {
                    //convert bounding  box to contour
                    oneSrcResultRoiContourLen = 4;
                    oneSrcResultRoiContourPoints = new StructMyPoint[]
                    {
                        new StructMyPoint()
                        {
                            X = oneResult.BoundingBox.Left,
                            Y = oneResult.BoundingBox.Top
                        },
                        new StructMyPoint()
                        {
                            X = oneResult.BoundingBox.Right,
                            Y = oneResult.BoundingBox.Top
                        },
                        new StructMyPoint()
                        {
                            X = oneResult.BoundingBox.Right,
                            Y = oneResult.BoundingBox.Bottom
                        },
                        new StructMyPoint()
                        {
                            X = oneResult.BoundingBox.Left,
                            Y = oneResult.BoundingBox.Bottom
                        }
                    };
                }
                else
                {
                    //use first or biggest contour
                    var oneContourPointLen = oneResult.Contour.OuterContours[0].Points.Length;
                    // For contoured results only the first outer contour is compared. Other outer
                    // contours do not affect the decision.
                    oneSrcResultRoiContourLen = oneContourPointLen;
                    oneSrcResultRoiContourPoints = new StructMyPoint[oneContourPointLen];
                    for (int j = 0; j < oneContourPointLen; j++)
                    {
                        oneSrcResultRoiContourPoints[j] = new StructMyPoint()
                        {
                            X = oneResult.Contour.OuterContours[0].Points[j].X,
                            Y = oneResult.Contour.OuterContours[0].Points[j].Y
                        };
                    }
                }

                //call native methods
                var contourHandle1 = GCHandle.Alloc(roiContourPoints, GCHandleType.Pinned);
                // Both packed point buffers are pinned for the duration of the call.
                // roiContourLenArray and distanceInfos are marshalled as arrays.
                var contourPointsAddr1 = contourHandle1.AddrOfPinnedObject();
                var contourHandle2 = GCHandle.Alloc(oneSrcResultRoiContourPoints, GCHandleType.Pinned);
                var contourPointsAddr2 = contourHandle2.AddrOfPinnedObject();
                // Set 1 is the ROI group and set 2 is this result's contour, measured within the
                // original image size.
                bool status = InferenceNetworkUtils.PostProcessContourShortestDistanceAndIouIos(
                    roiContourArrayLen,
                    contourPointsAddr1,
                    roiContourLenArray,
                    contourPointsAddr2,
                    oneSrcResultRoiContourLen,
                    imageMetas.OrigImgWidth,
                    imageMetas.OrigImgHeight,
                    contours1AsGroup,
                    distanceInfos);

                // Handles are released before the status check, so a failed call throws only after
                // both are freed.
                if (contourHandle1.IsAllocated)
                {
                    contourHandle1.Free();
                }
                if (contourHandle2.IsAllocated)
                {
                    contourHandle2.Free();
                }

                if (!status)
                {
                    throw new Exception("Failed at calling PostProcessRemoveOutOfRangeContours.");
                }

                //Step 3, filter by IOS2
                if (!(distanceInfos[0].ios2Ratio < ios2Threshold))
                {
                    //remain this result
                    var confidence = detectedResults[i].Confidence;
                    // Reached when ios2Ratio is not below ios2Threshold. Because the test is
                    // written as a negated less-than, a NaN ratio also keeps the result. With the
                    // default 0.6, a ratio of 0.75 is kept and 0.4 is dropped.
                    var cls = detectedResults[i].Label;
                    var boundingBox = detectedResults[i].BoundingBox;
                    var contour = detectedResults[i].Contour;

                    IDetectedObject diagResult =
                        new DetectedObject(cls, confidence, boundingBox, contour);
                    // Kept results are new DetectedObject instances that share the original
                    // Contour object. Input order is preserved.
                    postProcessedResults.Add(diagResult);                    
                }
            }

            return postProcessedResults;
        }
        
        /// <summary>
        /// SemanticSegmentation post process for focalcontour merge
        /// </summary>
        /// <param name="postProcessResult">post process resul assume wrapped contour</param>
        /// <param name="imageMetas">imageMetas</param>
        /// <param name="labelPriorityLevel">label priority level</param>
        /// <returns></returns>
        internal static List<IDetectedObject> SemanticSegmentationPostProcessForFocalContourMerge(
            List<IDetectedObject> postProcessResult,
            MoldedImageMetas imageMetas, Dictionary<int, int> labelPriorityLevel)
        {
            // Flattens every outer contour of every result into packed native buffers, tagging
            // each contour with its result's label, confidence and priority. Native code merges
            // them, and the returned contours become fresh DetectedObjects.
            List<IDetectedObject> diagResults = new List<IDetectedObject>();
            // Passed as the kernel argument of PostProcessContourMerge.
            int dilatedKernelSize = 3;

            //Step 1, prepare input parameters
            int numContourSrc = postProcessResult.Count;
            // contoursPerResult stores how many outer contours each result contributed, so later
            // loops can walk the flattened arrays in the same order.
            int[] contoursPerResult = new int[numContourSrc];
            int[] contourLenSrc = new int[0];
            int totalPointNum = 0;
            for (int i = 0; i < numContourSrc; i++)
            {
                int totalThisResultContourLen = postProcessResult[i].Contour.OuterContours.Length;
                contoursPerResult[i] = totalThisResultContourLen;
                var curArrayLen = contourLenSrc.Length;
                // contourLenSrc grows by one block per result. If result A has contours of 10 and
                // 6 points and result B one of 8, it ends as {10, 6, 8} with totalPointNum 24.
                Array.Resize(ref contourLenSrc, curArrayLen + totalThisResultContourLen);
                for (int j = 0; j < totalThisResultContourLen; j++)
                {
                    var oneContourLen = postProcessResult[i].Contour.OuterContours[j].Points.Length;
                    contourLenSrc[curArrayLen + j] = oneContourLen;
                    totalPointNum += oneContourLen;
                }
            }
            // Points are packed in exactly the order of contourLenSrc, so native code can split
            // them by those lengths.
            StructMyPoint[] contourPointsSrc = new StructMyPoint[totalPointNum];
            int pointAssginIdx = 0; //used as contourPointsSrc idx counter
            for (int i = 0; i < numContourSrc; i++)
            {
                int totalThisResultContourLen = contoursPerResult[i];
                //fill in points
                for (int k = 0; k < totalThisResultContourLen; k++)
                {
                    var oneContourLen = postProcessResult[i].Contour.OuterContours[k].Points.Length;
                    for (int j = 0; j < oneContourLen; j++)
                    {
                        contourPointsSrc[pointAssginIdx] = new StructMyPoint()
                        {
                            X = postProcessResult[i].Contour.OuterContours[k].Points[j].X,
                            Y = postProcessResult[i].Contour.OuterContours[k].Points[j].Y
                        };
                        pointAssginIdx++;
                    }
                }
            }

            //compute number of all contours
            var numContourSrcExpanded  = contourLenSrc.Length;
            int[] labelPerContourSrc = new int[numContourSrcExpanded];
            float[] confidencePerContourSrc = new float[numContourSrcExpanded];
            int[] priorityPerContourSrc = new int[numContourSrcExpanded];
            // pointAssginIdx is reused here as a contour index, not a point index. In the example
            // above, labels become {A, A, B}.
            pointAssginIdx = 0;
            for (int i = 0; i < numContourSrc; i++)
            {
                for (int j = 0; j < contoursPerResult[i]; j++)
                {
                    int label = postProcessResult[i].Label;
                    labelPerContourSrc[pointAssginIdx] = label;
                    confidencePerContourSrc[pointAssginIdx] = postProcessResult[i].Confidence;
                    // Label 0 gets priority 0 without a lookup. Every other label must be present
                    // in labelPriorityLevel, or KeyNotFoundException is thrown.
                    if (label == 0)
                    {
                        priorityPerContourSrc[pointAssginIdx] = 0;
                    }
                    else
                    {
                        priorityPerContourSrc[pointAssginIdx] = labelPriorityLevel[label];
                    }
                    pointAssginIdx++;
                }
            }

            //Step 2, call CvCore function to post process focal contour merge
            int width = imageMetas.OrigImgWidth;
            int height = imageMetas.OrigImgHeight;
            //Allocate output memory
            //we cannot be sure how many contours will be output, most possible thing is width*height is the max pixel number
            int outputContourNum = 0;
            // The output point capacity is one point per original-image pixel, so 512×512 gives
            // 262144 slots. The same number is passed to native code as the limit.
            int maxNumContourDstPointBuffer = (width * height);
            StructMyPoint[] contourPointsDst =
                new StructMyPoint[maxNumContourDstPointBuffer];
            // The per-contour output arrays have room for as many output contours as there were
            // input contours.
            int[] contourLenDst = new int[numContourSrcExpanded];
            int[] labelPerContourDst = new int[numContourSrcExpanded];
            float[] confidencePerContourDst = new float[numContourSrcExpanded];

            //pin pointers
            var contourSrcHandle = GCHandle.Alloc(contourPointsSrc, GCHandleType.Pinned);
            var contourPointsSrcPtr = contourSrcHandle.AddrOfPinnedObject();

            // Only the two point buffers travel as IntPtr and need explicit pins. The Int32 and
            // float arrays are pinned by the marshaller during the call.
            var contourDstHandle = GCHandle.Alloc(contourPointsDst, GCHandleType.Pinned);
            var contourPointsDstPtr = contourDstHandle.AddrOfPinnedObject();

            //real call 
            bool succeddedPostProcessContourMerge = PostProcessContourMerge(
                numContourSrcExpanded,
                contourPointsSrcPtr,
                contourLenSrc,
                labelPerContourSrc,
                confidencePerContourSrc,
                priorityPerContourSrc,
                imageMetas.OrigImgWidth,
                imageMetas.OrigImgHeight,
                dilatedKernelSize,
                ref outputContourNum,
                contourPointsDstPtr,
                contourLenDst,
                labelPerContourDst,
                confidencePerContourDst,
                maxNumContourDstPointBuffer);

            //release handle
            if (contourSrcHandle.IsAllocated)
            {
                // Both handles are freed before the result is checked, and the throw below carries
                // no native detail.
                contourSrcHandle.Free();
            }

            if (contourDstHandle.IsAllocated)
            {
                contourDstHandle.Free();
            }

            if (!succeddedPostProcessContourMerge)
            {
                throw new Exception("Failed at calling SemanticSegmentationPostProcessForFocalContourMerge.");
            }
            //Step 3, convert to detect object
            int startIdx = 0;
            // outputContourNum was set by native code through ref. Output points are packed, and
            // startIdx walks them using contourLenDst.
            for (int j = 0; j < outputContourNum; j++)
            {
                var contourNum = contourLenDst[j];
                // Zero-length output slots are skipped without a result.
                if (contourNum > 0)
                {
                    Point2D[] cont = new Point2D[contourNum];
                    for (int k = 0; k < contourNum; k++)
                    {
                        cont[k].X = contourPointsDst[startIdx + k].X;
                        cont[k].Y = contourPointsDst[startIdx + k].Y;
                    }

                    startIdx += contourNum;
                    SimpleContour simpleContour = new SimpleContour(
                        new ContourPoints(cont));
                    //retrieve bounding box
                    var boundingBox = simpleContour.BoundingBox;

                    // Label and confidence come from the native per-contour outputs, not from the
                    // input results.
                    var confidence = confidencePerContourDst[j];
                    IDetectedObject diagResult =
                        new DetectedObject(labelPerContourDst[j], confidence, boundingBox, simpleContour);

                    diagResults.Add(diagResult);
                }
            }

            return diagResults;
        }

        /// <summary>
        /// Remove the lesion in organ overlapped with organ
        /// </summary>
        /// <param name="detectedResults"></param>
        /// <param name="extraContours"></param>
        /// <param name="imageMetas"></param>
        /// <param name="contours1AsGroup">If make extra contours as group</param>
        /// <param name="iouThreshold"></param>
        /// <returns></returns>
        internal static List<IDetectedObject> PostProcessRemoveObjectsOverlappedWithExtraContour(
            List<IDetectedObject> detectedResults,
            IContour[] extraContours,
            MoldedImageMetas imageMetas, bool contours1AsGroup = false, float iouThreshold = 0.5f)
        {
            // Null or empty extra contours return the same list instance unchanged.
            if (extraContours == null 
                || extraContours.Length==0)
            {
                return detectedResults;
            }
            List<IDetectedObject> retainedResults = new List<IDetectedObject>();

            //Step 1, Prepare extra contours
            //First, we need to allocate required memory for all contours.
            //Get total point length
            int contourArrayLen = extraContours.Length;
            // Only OuterContours[0] of each extra contour is used, and each IContour must have at
            // least one outer contour.
            int[] contourLenArray = new int[contourArrayLen];
            int totalPointNum = 0;
            for (int i = 0; i < contourArrayLen; i++)
            {
                var oneContourPointLen = extraContours[i].OuterContours[0].Points.Length;
                contourLenArray[i] = oneContourPointLen;
                totalPointNum += oneContourPointLen;
            }

            //transform list of array into native array
            StructMyPoint[] extraContourPoints = new StructMyPoint[totalPointNum];
            // Packs the extra contours back to back in the same order as contourLenArray.
            var assignIdx = 0;
            for (int i = 0; i < contourArrayLen; i++)
            {
                var oneContourPointLen = extraContours[i].OuterContours[0].Points.Length;
                for (int j = 0; j < oneContourPointLen; j++)
                {
                    extraContourPoints[assignIdx] = new StructMyPoint()
                    {
                        X = extraContours[i].OuterContours[0].Points[j].X,
                        Y = extraContours[i].OuterContours[0].Points[j].Y
                    };
                    assignIdx++;
                }
            }
            //Step 2, for all detected results, calculate the intersection of their contours
            for (int i = 0; i < detectedResults.Count; i++)
            {
                //pin-down detect result contour
                //for each extraContour, we need to compute the metric once, so we should allocate memory of basedContour * extraContour
                StructCppContourIouIosDistanceInfo[] distanceInfos;
                // Grouped mode yields one combined measurement; otherwise there is one entry per
                // extra contour, and any of them can cause the result to be dropped.
                if (contours1AsGroup)
                {
                    distanceInfos = new StructCppContourIouIosDistanceInfo[1];
                }
                else
                {
                    distanceInfos = new StructCppContourIouIosDistanceInfo[contourArrayLen];
                }
                // Every entry starts at zero ratios and maximum distances before native code fills
                // it.
                for (int j = 0; j < distanceInfos.Length; j++)
                {
                    distanceInfos[j] = new StructCppContourIouIosDistanceInfo()
                    {
                        iouRatio = 0,
                        ios1Ratio = 0,
                        ios2Ratio = 0,
                        shortestDistance = float.MaxValue,
                        xDirectionDistance = int.MaxValue,
                        yDirectionDistance = int.MaxValue,
                    };
                }
                

                //generate one result
                int oneContourLen;
                StructMyPoint[] oneContourPoints;

                // A result without a contour is compared as its bounding box's four corners, going
                // left-top, right-top, right-bottom, left-bottom.
                var oneResult = detectedResults[i];
                if (oneResult.Contour == null ||
                    oneResult.Contour.OuterContours.Length == 0)
                {
                    //convert bounding  box to contour
                    oneContourLen = 4;
                    oneContourPoints = new StructMyPoint[]
                    {
                        new StructMyPoint()
                        {
                            X = oneResult.BoundingBox.Left,
                            Y = oneResult.BoundingBox.Top
                        },
                        new StructMyPoint()
                        {
                            X = oneResult.BoundingBox.Right,
                            Y = oneResult.BoundingBox.Top
                        },
                        new StructMyPoint()
                        {
                            X = oneResult.BoundingBox.Right,
                            Y = oneResult.BoundingBox.Bottom
                        },
                        new StructMyPoint()
                        {
                            X = oneResult.BoundingBox.Left,
                            Y = oneResult.BoundingBox.Bottom
                        }
                    };
                }
                else
                {
                    //use first or biggest contour
                    var oneContourPointLen = oneResult.Contour.OuterContours[0].Points.Length;
                    // Results with contours use only the first outer contour.
                    oneContourLen = oneContourPointLen;
                    oneContourPoints = new StructMyPoint[oneContourPointLen];
                    for (int j = 0; j < oneContourPointLen; j++)
                    {
                        oneContourPoints[j] = new StructMyPoint()
                        {
                            X = oneResult.Contour.OuterContours[0].Points[j].X,
                            Y = oneResult.Contour.OuterContours[0].Points[j].Y
                        };
                    }
                }

                //call native methods
                var extraContourHandle = GCHandle.Alloc(extraContourPoints, GCHandleType.Pinned);
                var extraContourPointsAddr = extraContourHandle.AddrOfPinnedObject();
                var oneSrcResultContourHandle = GCHandle.Alloc(oneContourPoints, GCHandleType.Pinned);
                var oneSrcResultContourPointsAddr = oneSrcResultContourHandle.AddrOfPinnedObject();
                // The extra contours are set 1 and the result is set 2. contours1AsGroup decides
                // how many info entries native code fills.
                bool status = InferenceNetworkUtils.PostProcessContourShortestDistanceAndIouIos(
                    contourArrayLen,
                    extraContourPointsAddr,
                    contourLenArray,
                    oneSrcResultContourPointsAddr,
                    oneContourLen,
                    imageMetas.OrigImgWidth,
                    imageMetas.OrigImgHeight,
                    contours1AsGroup,
                    distanceInfos);

                // Both pins are released before the status check.
                if (oneSrcResultContourHandle.IsAllocated)
                {
                    oneSrcResultContourHandle.Free();
                }
                if (extraContourHandle.IsAllocated)
                {
                    extraContourHandle.Free();
                }

                if (!status)
                {
                    throw new Exception("Failed at calling PostProcessContourShortestDistanceAndIouIos.");
                }

                //Step 3, filter by IOU
                bool retain = true;
                // A single entry at or above the threshold drops the result. With 0.5, IoUs of
                // {0.2, 0.55} drop it, while {0.2, 0.49} keep it.
                for (int j = 0; j < distanceInfos.Length; j++)
                {
                    if (distanceInfos[j].iouRatio >= iouThreshold)
                    {
                        retain = false;
                        break;
                    }
                }

                if (retain)
                {
                    //remain this result
                    var confidence = detectedResults[i].Confidence;
                    var cls = detectedResults[i].Label;
                    var boundingBox = detectedResults[i].BoundingBox;
                    var contour = detectedResults[i].Contour;

                    // Kept results are new DetectedObject instances that share the original
                    // Contour. Order is preserved.
                    IDetectedObject diagResult =
                        new DetectedObject(cls, confidence, boundingBox, contour);
                    retainedResults.Add(diagResult);
                }
            }

            return retainedResults;
        }

        /// <summary>
        /// Check if current inference model met prerequisite
        /// </summary>
        /// <param name="inferSession"></param>
        /// <param name="inputTensorNames"></param>
        /// <param name="outputTensorNames"></param>
        /// <param name="inputTensorDimensions">
        /// Input tensor dimensions, if the axis size is undetermined, use -1 to match 
        /// arbitrary input dimensions</param>
        /// <param name="outputTensorDimensions">Output tensor dimensions</param>
        internal static void CheckOnnxModel(InferenceSession inferSession, string[] inputTensorNames,
            string[] outputTensorNames,
            List<int[]> inputTensorDimensions, List<int[]> outputTensorDimensions)
        {
            // The model must declare exactly as many inputs as the names given, neither more nor
            // fewer.
            if (inferSession.InputMetadata.Count != inputTensorNames.Length)
            {
                throw new ArgumentOutOfRangeException("input",
                    ("The expected model input number is " + inputTensorNames.Length + ", but got " +
                     inferSession.InputMetadata.Count + "."));
            }

            // Each expected input name must exist and use float elements. Names are looked up in
            // InputMetadata directly.
            foreach (var inputTensorName in inputTensorNames)
            {
                if (!inferSession.InputMetadata.ContainsKey(inputTensorName))
                {
                    throw new ArgumentOutOfRangeException("inputTensorName",
                        "Find no input tensor with expected name of " + inputTensorName + ".");
                }

                if (inferSession.InputMetadata[inputTensorName].ElementType !=
                    typeof(float))
                {
                    throw new ArgumentException(
                        ("The expected input tensor type is float, but got " +
                         inferSession.InputMetadata[inputTensorName].ElementType + "."), "inputTensorType");
                }
            }

            // Outputs are checked with less-than, so a model may expose more outputs than
            // requested, but not fewer.
            if (inferSession.OutputMetadata.Count < outputTensorNames.Length)
            {
                throw new ArgumentOutOfRangeException("output",
                    ("The expected model output number is " + outputTensorNames.Length + ", but got " +
                     inferSession.OutputMetadata.Count + "."));
            }

            foreach (var outputTensorName in outputTensorNames)
            {
                if (!inferSession.OutputMetadata.ContainsKey(outputTensorName))
                {
                    throw new ArgumentOutOfRangeException("outputTensorName",
                        "Find no output tensor with expected name of " + outputTensorName + ".");
                }

                if (inferSession.OutputMetadata[outputTensorName].ElementType != typeof(float))
                {
                    throw new ArgumentException(
                        ("The expected output tensor type if float, but got " +
                         inferSession.OutputMetadata[outputTensorName].ElementType + "."), "outputTensorType");
                }
            }

            // One expected dimension array is needed per input name, in the same order as
            // inputTensorNames.
            if (inputTensorDimensions.Count != inputTensorNames.Length)
            {
                throw new ArgumentException(
                    "The inputTensorDimensions and inputTensorNames should have the same length.", "inputTensorDimensions");
            }

            for (int i = 0; i < inputTensorNames.Length; i++)
            {
                var dimensions = inferSession.InputMetadata[inputTensorNames[i]].Dimensions;
                var expectedDimensions = inputTensorDimensions[i];
                // The rank must match exactly before any axis is compared.
                if (dimensions.Length != expectedDimensions.Length)
                {
                    throw new ArgumentException(
                        ("The expected input tensor dimension length is " + expectedDimensions.Length +
                         ", but got " + dimensions.Length + "."), "inputTensorDimensionLength");
                }

                // The loop starts at axis 1, so axis 0 is never compared. A model axis reported as
                // -1 matches any value. A model with {1, 3, -1, -1} passes against {1, 3, 512,
                // 512}, while {1, 1, 512, 512} fails at axis 1.
                for (int j = 1; j < dimensions.Length; j++)
                {
                    if (dimensions[j] != expectedDimensions[j] && dimensions[j] != -1)
                    {
                        throw new ArgumentException(
                            "The expected input tensor dimension is " +
                                                    expectedDimensions[j]
                                                    + ", but got " + dimensions[j] +
                                                    " for the " + j + "th axis.", "inputTensorDimension");
                    }
                }
            }

            // The same pairing rule applies to outputs: one dimension array per output name.
            if (outputTensorDimensions.Count != outputTensorNames.Length)
            {
                throw new ArgumentException(
                    "The outputTensorDimensions and outputTensorNames should have the same length.", "outputTensorDimensions");
            }

            for (int i = 0; i < outputTensorNames.Length; i++)
            {
                var dimensions = inferSession.OutputMetadata[outputTensorNames[i]].Dimensions;
                var expectedDimensions = outputTensorDimensions[i];
                // The output rank must match exactly.
                if (dimensions.Length != expectedDimensions.Length)
                {
                    throw new ArgumentException(
                        ("The expected output tensor dimension length is " + expectedDimensions.Length +
                         ", but got " + dimensions.Length + "."), "outputTensorDimensionLength");
                }

                // As with inputs, axis 0 is skipped, and -1 in the model's own dimensions accepts
                // any value.
                for (int j = 1; j < dimensions.Length; j++)
                {
                    if (dimensions[j] != expectedDimensions[j] && dimensions[j] != -1)
                    {
                        throw new ArgumentException(
                            "The expected output tensor dimension is" +
                                                     expectedDimensions[j]
                                                     + ", but got " + dimensions[j] +
                                                     " for the " + j + "th axis.", "outputTensorDimension");
                    }
                }
            }
        }

        /// <summary>
        /// Generate mask to any mask image according to contour only at first 2 dimensions(width, height),
        /// the other dimensions values will all filled with 255.
        /// </summary>
        /// <param name="image">The image requiring generate mask</param>
        /// <param name="contour">Target contour</param>
        /// <param name="contourMaskKernelSize">Used for dilation post process of generated contour mask</param>
        internal static void GenMaskOnImageAccordingToContours(RawImage image, IContour contour,
            int contourMaskKernelSize)
        {
            // A null contour leaves the image unchanged.
            if (contour == null)
            {
                return;
            }

            // The stride is width times bytes per pixel, so rows are taken as tightly packed. A
            // 640-wide image at 3 bytes per pixel gives a stride of 1920, and Channel is the byte
            // count per pixel.
            StructImageInfo imageInfo = new StructImageInfo()
            {
                Width = image.Width,
                Height = image.Height,
                Stride = image.Width * image.BytesPerPixel,
                Channel = image.BytesPerPixel
            };
            //first, count how many points the contour has
            var numContour = contour.OuterContours.Length;
            // Every outer contour is drawn, not just the first. Their lengths go in
            // contourLenArray in order.
            int[] contourLenArray = new int[numContour];
            int totalContourPointLen = 0;
            for (int i = 0; i < numContour; i++)
            {
                var thisPointLen = contour.OuterContours[i].Points.Length;
                totalContourPointLen += thisPointLen;
                contourLenArray[i] = thisPointLen;
            }

            //second, transform contour 
            StructMyPoint[] nativeContourPoints = new StructMyPoint[totalContourPointLen];
            // Points are packed back to back in the same order as contourLenArray.
            int assignIdx = 0;
            for (int i = 0; i < numContour; i++)
            {
                var thisPointLen = contour.OuterContours[i].Points.Length;
                for (int j = 0; j < thisPointLen; j++)
                {
                    nativeContourPoints[assignIdx] = new StructMyPoint()
                    {
                        X = contour.OuterContours[i].Points[j].X,
                        Y = contour.OuterContours[i].Points[j].Y
                    };
                    assignIdx++;
                }
            }

            //third, call native method to generate mask in image
            //pin down managed memory
            var contourHandle = GCHandle.Alloc(nativeContourPoints, GCHandleType.Pinned);
            var nativeContourPointsAddr = contourHandle.AddrOfPinnedObject();
            // The image buffer is pinned and passed by address, so the native call modifies
            // image.DataBuffer in place.
            var origImageHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
            var origImageDataAddr = origImageHandle.AddrOfPinnedObject();
            //call 
            InferenceNetworkUtils.GenMaskOnImageAccordingToContours(origImageDataAddr, imageInfo, numContour,
                contourLenArray, nativeContourPointsAddr, contourMaskKernelSize);
            //release pinned memory
            if (origImageHandle.IsAllocated)
            {
                // Both handles are released after the call. No status is returned to check.
                origImageHandle.Free();
            }

            if (contourHandle.IsAllocated)
            {
                contourHandle.Free();
            }
        }

        /// <summary>
        /// 
        /// YOLO v5/v7  Object detection post process
        /// </summary>
        /// <param name="detectedResults">Detect results of image, the output data type  is expected to be float[]</param>
        /// <param name="imageMetas">The image metas for the original images</param>         
        /// <param name="yoloMetas">Candidate boxes information for the input images</param>   
        /// <param name="objectDetectionDataOrders">Output data orders of one candidate box, for example, 3 stands for 
        ///     the fourth column(index begins from 0)</param>
        /// <param name="objectDetectionDataLength">Output data length of one candidate box, the output  has 85 columns.</param>         
        internal static List<IDetectedObject> GenericYoloObjectDetectionPostProcess(
            float[] detectedResults,
            MoldedImageMetas imageMetas,
            YoloMetas yoloMetas,
            Dictionary<EnumObjectDetectionOutputDataType, int> objectDetectionDataOrders,
            int objectDetectionDataLength)
        {
            // Native code filters and selects boxes into a zeroed output buffer. The first MaxDet
            // records of that buffer are then decoded like GenericObjectDetectionPostProcess does.
            List<IDetectedObject> diagResults = new List<IDetectedObject>();

            // Sized for BatchSize×MaxDet records. Batch 1, MaxDet 100 and record length 6 give 600
            // floats.
            var allDetectedResults = new float[yoloMetas.BatchSize * yoloMetas.MaxDet * objectDetectionDataLength]; //使用全零初始化new开辟的空间，获取该空间的指针
            // Error text buffer of ErrorMsgMaxLen chars, pinned below and passed by address in
            // ErrorMsg.
            var errorMsgChar = new char[yoloMetas.ErrorMsgMaxLen];

            YoloDetectInput input;
            input = new YoloDetectInput();
            // The arrays are referenced from IntPtr fields inside a struct, so the marshaller does
            // not pin them and they must be pinned here until the call returns.
            GCHandle handleDetectResult = GCHandle.Alloc(detectedResults, GCHandleType.Pinned);
            IntPtr ptrDetectResult = handleDetectResult.AddrOfPinnedObject();

            input.AllDetectResult = ptrDetectResult;
            //将该指针固定
            GCHandle handleOutResult = GCHandle.Alloc(allDetectedResults, GCHandleType.Pinned);
            IntPtr ptrOutResult = handleOutResult.AddrOfPinnedObject();
            input.OutputResult = ptrOutResult;
            GCHandle handleError = GCHandle.Alloc(errorMsgChar, GCHandleType.Pinned);
            IntPtr ptrError = handleError.AddrOfPinnedObject();
            input.ErrorMsg = ptrError;
            // Thresholds, sizes and filter switches are copied field by field from yoloMetas into
            // the packed native struct.
            input.BoxConfThres = yoloMetas.BoxConfThres;
            input.ClsConfThres = yoloMetas.ClsConfThres;
            input.BatchSize = yoloMetas.BatchSize;
            input.AllBoxesNums = yoloMetas.AllBoxesNums;
            input.ClassesNums = yoloMetas.ClassesNums;
            input.MaxDet = yoloMetas.MaxDet;
            input.ErrorMsgMaxLen = yoloMetas.ErrorMsgMaxLen;
            input.ModelInputHeight = yoloMetas.ModelInputHeight;
            input.ModelInputWidth = yoloMetas.ModelInputWidth;
            input.MinBoxRatio = yoloMetas.MinBoxRatio;
            input.PostProcessTopk = yoloMetas.PostProcessTopk;
            input.EnableIouFilt = yoloMetas.EnableIouFilt;
            input.EnableIosFilt = yoloMetas.EnableIosFilt;
            input.IouFltth = yoloMetas.IouFltth;
            input.IosFltth = yoloMetas.IosFltth;
            input.EnableUnion = yoloMetas.EnableUnion;
            input.UnionIouTh = yoloMetas.UnionIouTh;
            input.UnionIosTh = yoloMetas.UnionIosTh;
            input.UnionUoBth = yoloMetas.UnionUoBth;
            input.EnableIouFiltDiffCls = yoloMetas.EnableIouFiltDiffCls;
            input.EnableIosFiltDiffCls = yoloMetas.EnableIosFiltDiffCls;
            input.IouFltthDiffCls = yoloMetas.IouFltthDiffCls;
            input.IosFltthDiffCls = yoloMetas.IosFltthDiffCls;
            // Native code reads the inputs through the pointers and writes selected boxes into
            // allDetectedResults.
            bool status = InferenceNetworkUtils.SelectNeededBoxes(ref input);
            //release pinned memory
            handleDetectResult.Free();
            handleOutResult.Free();
            handleError.Free();
            // All three handles are freed before this check, so a failure throws after they are
            // released.
            if (!status)
            {
                throw new Exception("Failed at calling GenericYoloObjectDetectionPostProcess.");
            }
            else
            {
                //生成的结果为：[batch,maxdet*output_dim]；output_dim = l+r+wh+obj+cls [x1,y1,x2,y2,conf,class]

                var clsIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.ClassId];
                var confidenceIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.Confidence];
                var boxLeftIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxLeft];
                var boxTopIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxTop];
                var boxRightIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxRight];
                var boxBottomIdx = objectDetectionDataOrders[EnumObjectDetectionOutputDataType.NormBoxBottom];
                // Only the first MaxDet records are decoded, which are the records of the first
                // batch entry. With batch 2 and MaxDet 100, the second image's records start at
                // record 100 and are not read here.
                int detDataNum = yoloMetas.MaxDet;
                for (int i = 0; i < detDataNum; i++)
                {
                    // Slots native code left unwritten stay zero, so left equals right. DenormBox
                    // then returns a default Rect and the record is skipped.
                    var detCls = (int)allDetectedResults[i * objectDetectionDataLength + clsIdx];
                    var detConfidence = allDetectedResults[i * objectDetectionDataLength + confidenceIdx];
                    var detNormBoxLeft = allDetectedResults[i * objectDetectionDataLength + boxLeftIdx];
                    var detNormBoxTop = allDetectedResults[i * objectDetectionDataLength + boxTopIdx];
                    var detNormBoxRight = allDetectedResults[i * objectDetectionDataLength + boxRightIdx];
                    var detNormBoxBottom = allDetectedResults[i * objectDetectionDataLength + boxBottomIdx];
                    var denormBox = DenormBox(
                        detNormBoxLeft, detNormBoxTop, detNormBoxRight, detNormBoxBottom, imageMetas);
                    if (!denormBox.IsEmpty())
                    {
                        IDetectedObject diagResult = new DetectedObject(detCls, detConfidence, denormBox);
                        diagResults.Add(diagResult);
                    }
                }
            }

            return diagResults;
        }

        /// <summary>
        /// CompleteOrgan Or PruneLesion Contour with native acceleration
        /// </summary>
        /// <param name="image"></param>
        /// <param name="detectedResults"></param>
        /// <param name="completeOrPrune"></param>
        /// <returns></returns>
        internal static List<IDetectedObject> CompleteOrganOrPruneLesionContour(InferenceNetworkInputImage image, List<IDetectedObject> detectedResults, bool completeOrPrune)
        {
            // With no ROI, the input list is returned unchanged.
            if (image.ROIs == null || image.ROIs.Length == 0)
            {
                return detectedResults;
            }

            // Set 1 is the first external contour of ROIs[0].
            ContourPoints[] roiContourPointArray = image.ROIs[0].ExternalContours;
            int roiContourLen1 = roiContourPointArray[0].Points.Length;
            StructMyPoint[] roiContourPoints = new StructMyPoint[roiContourLen1];
            int offsetidx = 0;
            for (int i = 0; i < roiContourLen1; i++)
            {
                roiContourPoints[offsetidx] = new StructMyPoint()
                {
                    X = roiContourPointArray[0].Points[i].X,
                    Y = roiContourPointArray[0].Points[i].Y
                };
                offsetidx++;
            }

            // Set 2 is the first outer contour of each detected result, so every result must have
            // a contour with at least one outer contour.
            int contourSrc2num = detectedResults.Count;
            int[] roiContourLen2 = new int[contourSrc2num];
            int totalPointNumROI2 = 0;
            for (int i = 0; i < contourSrc2num; i++)
            {
                roiContourLen2[i] = detectedResults[i].Contour.OuterContours[0].Points.Length;
                totalPointNumROI2 += roiContourLen2[i];
            }
            StructMyPoint[] roiContourPoints2 = new StructMyPoint[totalPointNumROI2];
            offsetidx = 0;
            for (int i = 0; i < contourSrc2num; i++)
            {
                int oneContourPointLen = detectedResults[i].Contour.OuterContours[0].Points.Length;
                for (int j = 0; j < oneContourPointLen; j++)
                {
                    roiContourPoints2[offsetidx] = new StructMyPoint()
                    {
                        X = detectedResults[i].Contour.OuterContours[0].Points[j].X,
                        Y = detectedResults[i].Contour.OuterContours[0].Points[j].Y
                    };
                    offsetidx++;
                }
            }

            //输出用buffer应当预留足够大，比如原始轮廓的点数加引入的轮廓点数
            //当prune成立是，输出的MyPoint数量应该不大于contour1的点数
            //当complete = true时，输出MyPoint数量不大于两者相加（要不然又有接着complete）
            StructMyPoint[] contourDstOut = new StructMyPoint[roiContourLen1 + totalPointNumROI2];
            // Native code writes the number of valid points in contourDstOut here, and this count
            // is used in complete mode.
            int contourDstLength = 0;
            // In prune mode the pruned contours are packed here, with their per-result point
            // counts in contourDstPerCtrNum.
            StructMyPoint[] pointPerContourOut = new StructMyPoint[roiContourLen1 + totalPointNumROI2];
            int[] contourDstPerCtrNum = new int[contourSrc2num];

            // Only the two input point buffers are pinned by hand. The output arrays are [Out, In]
            // parameters copied back by the marshaller.
            var roiContourHandle = GCHandle.Alloc(roiContourPoints, GCHandleType.Pinned);
            var roiContourPointsAddr = roiContourHandle.AddrOfPinnedObject();

            var contourHandle = GCHandle.Alloc(roiContourPoints2, GCHandleType.Pinned);
            var nativeContourPointsAddr = contourHandle.AddrOfPinnedObject();
            // The width and height passed are the size of ROIs[1].BoundingBox, so this path reads
            // a second ROI entry.
            bool status = InferenceNetworkUtils.PostProcessCompleteOrganOrPruneLesionContour(roiContourPointsAddr, roiContourLen1, nativeContourPointsAddr,
                roiContourLen2, contourSrc2num, image.ROIs[1].BoundingBox.Width, image.ROIs[1].BoundingBox.Height, completeOrPrune,
                contourDstOut, ref contourDstLength, pointPerContourOut, contourDstPerCtrNum);
            if (roiContourHandle.IsAllocated)
            {
                roiContourHandle.Free();
            }

            if (contourHandle.IsAllocated)
            {
                contourHandle.Free();
            }

            if (status)
            {
                // Complete mode replaces the points of ROIs[0].ExternalContours[0] with the first
                // contourDstLength output points, changing the caller's image object.
                if (completeOrPrune)   //输出到ROIs[0]上
                {
                    Point2D[] pointsPerContourDst = new Point2D[contourDstLength];
                    for (int i = 0; i < contourDstLength; i++)
                    {
                        pointsPerContourDst[i].X = contourDstOut[i].X;
                        pointsPerContourDst[i].Y = contourDstOut[i].Y;
                    }

                    image.ROIs[0].ExternalContours[0].Points = pointsPerContourDst;
                }
                else   //输出到每一个目标轮廓上
                {
                    // Prune mode unpacks contours with a running offset. Counts {4, 0, 6} give
                    // result 0 points 0 to 3, leave result 1 unchanged, and give result 2 points 4
                    // to 9.
                    int startIdx = 0;
                    for (int i = 0; i < contourDstPerCtrNum.Length; i++)
                    {
                        Point2D[] pointsPerContourDst = new Point2D[contourDstPerCtrNum[i]];
                        for (int j = 0; j < contourDstPerCtrNum[i]; j++)
                        {
                            pointsPerContourDst[j].X = pointPerContourOut[j + startIdx].X;
                            pointsPerContourDst[j].Y = pointPerContourOut[j + startIdx].Y;
                        }

                        startIdx = startIdx + contourDstPerCtrNum[i];

                        if (contourDstPerCtrNum[i] > 0)
                        {
                            // OuterContours[0] and Contours[0] are given the same array instance,
                            // so later changes through one are seen through the other.
                            detectedResults[i].Contour.OuterContours[0].Points = pointsPerContourDst;
                            detectedResults[i].Contour.Contours[0].Points = pointsPerContourDst;
                        }
                    }
                }

            }
            else
            {
                // The handles were freed before this point. A failed call throws without changing
                // any contour.
                throw new Exception("Failed at calling PostProcessCompleteOrganbyLesionContours.");
            }

            // Returns the same list instance, whose contours may have been changed in place.
            return detectedResults;
        }

        /// <summary>
        /// Denormalize and re-calculate normalized box to origin box
        /// </summary>
        /// <param name="normleft">normalized left</param>
        /// <param name="normtop">normalized top</param>
        /// <param name="normright">normalized right</param>
        /// <param name="normbottom">normalized bottom</param>
        /// <param name="imageMetas">The image metas</param>
        /// <returns></returns>
        public static Rect DenormBox(float normleft, float normtop, float normright, float normbottom,
            MoldedImageMetas imageMetas)
        {
            // The ROI size is cast to float so the scale is not truncated: 1024/512 gives 2.0 and
            // 1000/512 about 1.95. Example: net input 512×512, mold offset (0, 64) and size
            // 512×384, ROI at (100, 50) with size 1024×768, so both scales are 2.
            float unmoldedWidth = (float)imageMetas.ROIRectWidth / imageMetas.MoldWidth;
            float unmoldedHeight = (float)imageMetas.ROIRectHeight / imageMetas.MoldHeight;
            // Normalized coordinates are multiplied by the network input size. In the example,
            // normleft 0.25 gives 128 and normright 0.5 gives 256.
            float left = normleft * imageMetas.NetImgInputWidth;
            float right = normright * imageMetas.NetImgInputWidth;
            float top = normtop * imageMetas.NetImgInputHeight;
            float bottom = normbottom * imageMetas.NetImgInputHeight;
            // The mold offset is subtracted before scaling. In the example, left (128−0)×2 = 256
            // and top (128−64)×2 = 128.
            float unmoldedLeft = (left - imageMetas.MoldLeft) * unmoldedWidth;
            float unmoldedRight = (right - imageMetas.MoldLeft) * unmoldedWidth;
            float unmoldedTop = (top - imageMetas.MoldTop) * unmoldedHeight;
            float unmoldedBottom = (bottom - imageMetas.MoldTop) * unmoldedHeight;
            // Each edge is clamped to the ROI, so parts lying in the mold padding collapse onto
            // the ROI border.
            unmoldedLeft = Math.Min(Math.Max(unmoldedLeft, 0), imageMetas.ROIRectWidth);
            unmoldedRight = Math.Min(Math.Max(unmoldedRight, 0), imageMetas.ROIRectWidth);
            unmoldedTop = Math.Min(Math.Max(unmoldedTop, 0), imageMetas.ROIRectHeight);
            unmoldedBottom = Math.Min(Math.Max(unmoldedBottom, 0), imageMetas.ROIRectHeight);
            // The ROI offset is added back, and the int cast truncates. In the example, left
            // 256+100 = 356, top 128+50 = 178, right 612 and bottom 434, giving Rect(356, 178,
            // 256, 256).
            var retLeft = (int)(unmoldedLeft + imageMetas.ROIRectLeft);
            var retRight = (int)(unmoldedRight + imageMetas.ROIRectLeft);
            var retTop = (int)(unmoldedTop + imageMetas.ROIRectTop);
            var retBottom = (int)(unmoldedBottom + imageMetas.ROIRectTop);
            // Zero or negative width or height, as when a box lies entirely in padding, yields a
            // default Rect instead of an inverted one.
            if (retRight > retLeft && retBottom > retTop)
            {
                return new Rect(retLeft, retTop, retRight - retLeft, retBottom - retTop);
            }
            else
            {
                return new Rect();
            }
        }

        /// <summary>
        /// Denormalize and re-calculate normalized contour to origin contour
        /// </summary>
        /// <param name="contour"></param>
        /// <param name="imageMetas"></param>
        /// <returns></returns>
        public static Point2D[] DenormContour(Point2D[] contour, MoldedImageMetas imageMetas)
        {
            var w = imageMetas.ROIRectWidth;
            var h = imageMetas.ROIRectHeight;
            var moldW = imageMetas.MoldWidth;
            var moldH = imageMetas.MoldHeight;
            var moldLeft = imageMetas.MoldLeft;
            var moldTop = imageMetas.MoldTop;
            var marginLeft = imageMetas.ROIRectLeft;
            var marginTop = imageMetas.ROIRectTop;
            // The same mapping as DenormBox, except points are already in network-input pixels and
            // are not multiplied by the input size.
            var unmoldedWidth = (float)w / moldW;
            var unmoldedHeight = (float)h / moldH;
            var contourLen = contour.Length;
            var retContour = new Point2D[contourLen];
            for (int i = 0; i < contourLen; i++)
            {
                float normX = contour[i].X;
                float normY = contour[i].Y;
                // With the DenormBox example metas, the point (128, 128) becomes (256, 128) after
                // removing the mold offset and scaling by 2.
                var unmoldedX = (normX - moldLeft) * unmoldedWidth;
                var unmoldedY = (normY - moldTop) * unmoldedHeight;
                // Points are clamped to the ROI extent, just as box edges are.
                unmoldedX = Math.Min(Math.Max(unmoldedX, 0), w);
                unmoldedY = Math.Min(Math.Max(unmoldedY, 0), h);
                float cx = unmoldedX + marginLeft;
                float cy = unmoldedY + marginTop;
                // The ROI offset is added and the value truncated by the int cast, so (256, 128)
                // becomes (356, 178).
                retContour[i].X = (int)cx;
                retContour[i].Y = (int)cy;
            }

            return retContour;
        }

        #region Native Structs, Enums

        /// <summary>
        /// Native contour status used for display diagnosis pipeline
        /// </summary>
        internal enum EnumContourStatus : Int32
        {
            /// <summary>
            /// Explicit Int32 values because native code reads and writes Status as a 32-bit
            /// integer code inside StructContourStatus.
            /// </summary>
            Keep = 0,
            Remove = 1,
            Modify = 2
        }

        /// <summary>
        /// Used for semantic segmentation post process, when selecting contours to generate 
        /// DetectedObject. 
        /// </summary>
        internal struct StructContourSelectParam
        {
            /// <summary>
            /// Network input layer mask area threshold
            /// </summary>
            public Int32 ContMinAreaInMask;

            //Network input layer mask max area threshold
            public Int32 ContMaxAreaInMask;

            //Original image min area threshold
            public Int32 ContMinAreaInOrigImg;

            //Original image max area threshold
            public Int32 ContMaxAreaInOrigImg;

            //Maximum count of detected contour result array
            public Int32 MaxNumContour;
        }

        /// <summary>
        /// Contour status for display diagnosis post process pipeline
        /// </summary>
        internal struct StructContourStatus
        {
            /// <summary>
            /// Status and CtrLen are both in/out. CtrLen is the original point count on input and
            /// the new count for Modify, and it must stay within the 2×length buffer CtrPts points
            /// to.
            /// </summary>
            public EnumContourStatus Status;
            public Int32 CtrLen;

            /// <summary>
            /// point to points array
            /// </summary>
            public IntPtr CtrPts;
        }

        /// <summary>
        /// Distance related structure used to pass values to native for fast
        /// computation, this struct will be returned from native code
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct StructCppContourIouIosDistanceInfo
        {
            /// <summary>
            /// Sequential, Pack=1 layout of six 4-byte fields, 24 bytes in all, which must match
            /// the native struct. Callers preset the ratios to 0 and the distances to their maximum
            /// values.
            /// </summary>
            public float iouRatio;
            public float ios1Ratio;
            public float ios2Ratio;
            public float shortestDistance;
            public int xDirectionDistance;
            public int yDirectionDistance;
        }

        /// <summary>
        /// ImageInfo structure pass to native
        /// </summary>
        internal struct StructImageInfo
        {
            /// <summary>
            /// Without a StructLayout attribute a C# struct is still laid out sequentially, so this
            /// field order is the order native code reads.
            /// </summary>
            public int Width;

            public int Height;

            /// <summary>
            /// Row length in bytes, computed by the caller as Width×Channel.
            /// </summary>
            public int Stride;

            /// <summary>
            /// Bytes per pixel, taken from RawImage.BytesPerPixel rather than a logical channel
            /// count.
            /// </summary>
            public int Channel;
        }

        /// <summary>
        /// MoldedImageMetas structure pass to native
        /// </summary>
        internal struct StructMoldedImageMetas
        {
            /// <summary>
            /// The network input image height
            /// </summary>
            public int NetImgInputHeight;

            /// <summary>
            /// The network input image width
            /// </summary>
            public int NetImgInputWidth;

            /// <summary>
            /// The original image height
            /// </summary>
            public int OrigImgHeight;

            /// <summary>
            /// The original image width
            /// </summary>
            public int OrigImgWidth;

            #region "Molding"

            /// <summary>
            /// Gets the top coordinate of the ROI.
            /// </summary>
            public int RoiRectTop;

            /// <summary>
            /// Gets the left coordinate of the ROI.
            /// </summary>
            public int RoiRectLeft;

            /// <summary>
            /// Gets the height of the ROI.
            /// </summary>
            public int RoiRectHeight;

            /// <summary>
            /// Gets the width of the ROI.
            /// </summary>
            public int RoiRectWidth;

            /// <summary>
            /// Gets the y-coordinate (from top) of the entire molded
            /// image where the cropped image was placed.
            /// </summary>
            public int MoldTop;

            /// <summary>
            /// Gets the x-coordinate (from left) of the entire molded
            /// image where the cropped image was placed.
            /// </summary>
            public int MoldLeft;

            /// <summary>
            /// Height of Molded image 
            /// </summary>
            public int MoldHeight;

            /// <summary>
            /// Width of Molded image 
            /// </summary>
            public int MoldWidth;

            #endregion

        }

        /// <summary>
        /// Point structure pass to native
        /// </summary>
        internal struct StructMyPoint
        {
            /// <summary>
            /// x coordinate
            /// </summary>
            public int X;

            /// <summary>
            /// y coordinate
            /// </summary>
            public int Y;
        }

        /// <summary>
        /// Structure passed to YOLO output post process routine in native code
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct YoloDetectInput
        {
            /// <summary>
            /// All detect results, input variable
            /// </summary>
            public IntPtr AllDetectResult;

            /// <summary>
            /// Output results, output variable
            /// </summary>
            public IntPtr OutputResult;

            /// <summary>
            /// Error message output
            /// </summary>
            public IntPtr ErrorMsg;

            /// <summary>
            /// Box confidence threshold
            /// </summary>
            public float BoxConfThres;

            /// <summary>
            /// Class confidence threshold 
            /// </summary>
            public float ClsConfThres;

            /// <summary>
            /// Batch size 
            /// </summary>
            public int BatchSize;

            /// <summary>
            /// Total box numbers
            /// </summary>
            public int AllBoxesNums;

            /// <summary>
            /// Class numbers
            /// </summary>
            public int ClassesNums;

            /// <summary>
            /// Max detection
            /// </summary>
            public int MaxDet;

            /// <summary>
            /// Error message max length
            /// </summary>
            public int ErrorMsgMaxLen;

            /// <summary>
            /// Model input height
            /// </summary>
            public int ModelInputHeight;

            /// <summary>
            /// Model input width
            /// </summary>
            public int ModelInputWidth;

            /// <summary>
            /// Minimum box ratio
            /// </summary>
            public float MinBoxRatio;

            /// <summary>
            /// output topk boxes
            /// </summary>
            public int PostProcessTopk;

            /// <summary>
            /// IOU threshold
            /// </summary>
            public float IouFltth;

            /// <summary>
            /// IOS threshold
            /// </summary>
            public float IosFltth;

            /// <summary>
            /// Union IOU threshold
            /// </summary>
            public float UnionIouTh;

            /// <summary>
            /// Union IOS threshold
            /// </summary>
            public float UnionIosTh;

            /// <summary>
            /// Union UOB threshold
            /// </summary>
            public float UnionUoBth;

            /// <summary>
            /// IOU threshold between different classes
            /// </summary>
            public float IouFltthDiffCls;

            /// <summary>
            /// IOS threshold between different classes
            /// </summary>
            public float IosFltthDiffCls;

            /// <summary>
            /// Enable IOU filter
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableIouFilt;

            /// <summary>
            /// Enable IOS filter
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableIosFilt;

            /// <summary>
            /// Enable union filter
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableUnion;

            /// <summary>
            /// Enable IOU filter between mutil classes
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableIouFiltDiffCls;

            /// <summary>
            /// Enable IOS filter between mutil classes
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableIosFiltDiffCls;
        }
        #endregion
    }
}
