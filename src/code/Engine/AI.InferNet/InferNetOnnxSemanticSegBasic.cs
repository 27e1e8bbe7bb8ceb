/*
 * Hands segmentation decoding to GenericSemanticSegmentationPostProcess, passing the output axis
 * order and channel count needed to read the flat output, along with per-class parameters. Then,
 * as in the detector, it replaces each detection's confidence when its label has a map entry.
 */
using AI.Common;
using System.Collections.Generic;
using System.Linq;

namespace AI.InferNet
{
    public abstract class InferNetOnnxSemanticSegBasic : InferNetOnnxBasic
    {
        /// <summary>
        /// Per-class post-processing parameters keyed by class id. The dictionary starts empty and
        /// subclasses fill it.
        /// </summary>
        protected Dictionary<int, SemanticSegmentationPostProcessParams> _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>();

        protected InferNetOnnxSemanticSegBasic() : base() { }

        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            List<IDetectedObject> detRes = InferenceNetworkUtils.GenericSemanticSegmentationPostProcess(
                _detectedResultData, _outputAxisOrder, _imageMetas, _modelOutputC, _segPostProcessParam, false);

            if (_confidenceMapInfo != null)
            {
                List<IDetectedObject> mappedDetRes = new List<IDetectedObject>();
                foreach (var detObj in detRes)
                {
                    // A detection whose label has no map entry is kept unchanged.
                    int maxCls = detObj.Label;
                    if (_confidenceMapInfo.ContainsKey(maxCls))
                    {
                        float outProbs = _confidenceMapInfo[maxCls].CalculateMappedConfidence(detObj.Confidence);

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
    }
}
