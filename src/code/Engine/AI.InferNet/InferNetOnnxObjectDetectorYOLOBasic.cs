/*
 * Hands YOLO-style output decoding to GenericYoloObjectDetectionPostProcess, passing the raw
 * output, the image metas, _yoloMetas and the column layout. Afterwards it optionally remaps each
 * detection's confidence by class. ConstructIntermediateVariables extends the base to pack the
 * threshold and filter fields into YoloMetas. Subclasses must set those fields before calling it,
 * because the values are copied into _yoloMetas at that moment and later field changes are not
 * seen.
 */
using AI.Common;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AI.InferNet
{
    public abstract class InferNetOnnxObjectDetectorYOLOBasic : InferNetOnnxBasic
    {
        // output_shape = (detected_borders_num(index=0), detected_cls_num(index=1), prop_num_of_each_border(index=2)).
        protected int _allBoxesNums = 0;
        protected int _classesNums = 0;

        // Result ordering in output detected result array.
        protected Dictionary<EnumObjectDetectionOutputDataType, int> _resultDataOrder = new Dictionary<EnumObjectDetectionOutputDataType, int>()
        {
            { EnumObjectDetectionOutputDataType.ClassId, 0 },
            { EnumObjectDetectionOutputDataType.Confidence, 1 },
            { EnumObjectDetectionOutputDataType.NormBoxLeft, 2 },
            { EnumObjectDetectionOutputDataType.NormBoxTop, 3 },
            { EnumObjectDetectionOutputDataType.NormBoxRight, 4 },
            { EnumObjectDetectionOutputDataType.NormBoxBottom, 5 },
        };

        /// <summary>
        /// The width of one detection row in _detectedResultData.
        /// </summary>
        protected int _resultDataLength = 6; // assume the detection result data includes 6 types of data
        protected int _batchSize = 1;
        protected int _maxDet = 5; // top-K, the max number of detections per image.
        protected int _errorMsgMaxLen = 256;
        protected float _boxConfThres = 0.6f; // box confidence threshold
        protected float _clsConfThres = 0.3f; // class confidence threshold
        protected float _minBoxRatio = 0.001f; // minimum box width and height ratio

        /// <summary>
        /// Settings for the IoU/IoS filters, for union within a class and for filters across
        /// classes. They take effect only through _yoloMetas.
        /// </summary>
        protected int _postProcessTopK = 5;
        protected bool _enableIouFilt = true;
        protected float _iouFltth = 0.3f;
        protected float _iosFltth = 0.3f;

        protected bool _enableUnion = false;
        protected float _unionIouTh = 1.0f; // a large value tends to keep boxes
        protected float _unionIosTh = 1.0f; // a large value tends to keep boxes
        protected float _unionUoBTh = 1.0f; // a large value tends to keep boxes

        protected bool _enableIouFiltDiffCls = true;
        protected float _iouFltthDiffCls = 0.3f;
        protected float _iosFltthDiffCls = 0.3f;
        protected bool _enableIosFilt;

        protected bool _enableIosFiltDiffCls;

        protected YoloMetas _yoloMetas = null;

        protected InferNetOnnxObjectDetectorYOLOBasic() { }

        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            List<IDetectedObject> detRes = InferenceNetworkUtils.GenericYoloObjectDetectionPostProcess(
                _detectedResultData, _imageMetas, _yoloMetas, _resultDataOrder, _resultDataLength);

            // Remapping runs only when a map exists. Detections whose label has an entry are
            // rebuilt with the mapped confidence, the others pass through unchanged, and the order
            // is preserved.
            if(_confidenceMapInfo != null)
            {
                List<IDetectedObject> mappedDetRes = new List<IDetectedObject>();
                foreach (var detObj in detRes)
                {
                    int maxCls = detObj.Label;
                    if (_confidenceMapInfo.ContainsKey(maxCls))
                    {
                        float outProbs = _confidenceMapInfo[maxCls].CalculateMappedConfidence(detObj.Confidence);

                        // A new object is built that copies every other field, and only the
                        // confidence is replaced.
                        DetectedObject mappedObj = new DetectedObject(detObj.Label,
                            outProbs, detObj.BoundingBox, detObj.Contour, detObj.Description, detObj.Measurements);
                        mappedDetRes.Add(mappedObj);
                    }
                    else
                    {
                        mappedDetRes.Add(detObj);
                    }
                }
                return mappedDetRes.ToArray();
            }

            return detRes.ToArray();
        }

        protected override void ConstructIntermediateVariables()
        {
            base.ConstructIntermediateVariables();

            // Note that the model input width is passed before the height here.
            _yoloMetas = new YoloMetas(_allBoxesNums, _classesNums,
                _batchSize, _maxDet, _errorMsgMaxLen,
                _modelInputW, _modelInputH, _boxConfThres, _clsConfThres, _minBoxRatio,
                _postProcessTopK,
                _enableIouFilt, _enableIosFilt, _iouFltth, _iosFltth,
                _enableUnion, _unionIouTh, _unionIosTh, _unionUoBTh,
                _enableIouFiltDiffCls, _enableIosFiltDiffCls, _iouFltthDiffCls, _iosFltthDiffCls);
        }
    }
}
