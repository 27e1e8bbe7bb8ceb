/*
 * Takes the highest output score as the class, maps its confidence when a per-class map entry
 * exists, and returns exactly one detection.
 */
using AI.Common;
using System;
using System.Linq;

namespace AI.InferNet
{
    public abstract class InferNetOnnxClassifierBasic: InferNetOnnxBasic
    {
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            float maxProb = _detectedResultData.Max();
            // IndexOf returns the first match, so ties go to the lowest class: {0.2, 0.5, 0.5}
            // gives class 1.
            int maxCls = Array.IndexOf(_detectedResultData, maxProb);

            if (_confidenceMapInfo != null && _confidenceMapInfo.ContainsKey(maxCls))
            {
                maxProb = _confidenceMapInfo[maxCls].CalculateMappedConfidence(maxProb);
            }

            DetectedObject detObj = new DetectedObject(maxCls, maxProb);

            return (new IDetectedObject[1] { detObj });
        }
    }
}
