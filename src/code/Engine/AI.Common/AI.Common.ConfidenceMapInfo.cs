/*
 * Linearly rescales a confidence inside a source interval onto a target interval and returns any
 * confidence outside the source interval unchanged. The constructor checks the bounds and their
 * order before storing them, so the mapping always divides by a positive width.
 */
using System;

namespace AI.Common
{
    /// <summary>
    /// Confidence mapping rule.
    /// </summary>
    public class ConfidenceMapInfo
    {
        /// <summary>
        /// Minimum confidence.
        /// </summary>
        private readonly float _minConfidence;
        /// <summary>
        /// Maximum confidence.
        /// </summary>
        private readonly float _maxConfidence;
        /// <summary>
        /// Minimum threshold value.
        /// </summary>
        private readonly float _minimumThreshold;
        /// <summary>
        /// Maximum threshold value.
        /// </summary>
        private readonly float _maximumThreshold;

        /// <summary>
        /// With the defaults, 0.75 maps to (0.95 - 0.5) * (0.75 - 0.5) / (1 - 0.5) + 0.5 = 0.725,
        /// and the interval ends map exactly to 0.5 and 0.95.
        /// </summary>
        public float CalculateMappedConfidence(float confidence)
        {
            // Values outside the source interval are passed through, not clamped: with (0.45, 1,
            // 0.5, 0.95), 0.44 stays 0.44 while 0.45 becomes 0.5.
            if (confidence < _minConfidence)
            {
                return confidence;
            }
            if (confidence > _maxConfidence)
            {
                return confidence;
            }
            return (_maximumThreshold - _minimumThreshold) * (confidence - _minConfidence) / (_maxConfidence - _minConfidence) + _minimumThreshold;
        }

        /// <summary>
        /// Constructor of confidence map. Mapping from interval [minConfidence,maxConfidence] to [minimumThreshold,maximumThreshold].
        /// </summary>
        /// <param name="minConfidence"></param>
        /// <param name="maxConfidence"></param>
        /// <param name="minimumThreshold"></param>
        /// <param name="maximumThreshold"></param>
        public ConfidenceMapInfo(float minConfidence = 0.5f, float maxConfidence = 1, float minimumThreshold = 0.5f, float maximumThreshold = 0.95f)
        {
            // minConfidence and minimumThreshold get no explicit upper bound; the strict ordering
            // checks below keep each under its maximum, which is at most 1.
            if (minConfidence < 0)
            {
                throw new ArgumentOutOfRangeException("minConfidence", "minConfidence should be no less than 0.");
            }
            if (maxConfidence < 0 || maxConfidence > 1)
            {
                throw new ArgumentOutOfRangeException("maxConfidence", "maxConfidence should be no less than 0 or no more than 1");
            }
            if (minimumThreshold < 0)
            {
                throw new ArgumentOutOfRangeException("minimumThreshold", "minimumThreshold should be no less than 0.");
            }
            if (maximumThreshold < 0 || maximumThreshold > 1)
            {
                throw new ArgumentOutOfRangeException("maximumThreshold", "maximumThreshold should be no less than 0 or no more than 1.");
            }
            // Strict ordering keeps the divisor in the mapping above zero and makes the mapping
            // increasing.
            if (minConfidence >= maxConfidence)
            {
                throw new ArgumentOutOfRangeException("minConfidence", "minConfidence should not >= maxConfidence");
            }
            if (minimumThreshold >= maximumThreshold)
            {
                throw new ArgumentOutOfRangeException("minimumThreshold", "minimumThreshold should not >= maximumThreshold");
            }

            // The fields are readonly, so one instance can be shared by several labels without any
            // of them changing it.
            _minConfidence = minConfidence;
            _maxConfidence = maxConfidence;
            _minimumThreshold = minimumThreshold;
            _maximumThreshold = maximumThreshold;
        }
    }
}
