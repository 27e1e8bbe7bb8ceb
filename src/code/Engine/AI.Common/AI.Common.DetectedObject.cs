/*
 * Defines the result of a network and an immutable implementation; each shorter constructor chains
 * into the full one, filling what it omits with defaults, so every instance goes through a single
 * assignment path.
 */
using System.Collections.Generic;

namespace AI.Common
{
    /// <summary>
    /// One result of a network.
    /// </summary>
    public interface IDetectedObject
    {
        int Label { get; }
        float Confidence { get; }
        Rect BoundingBox { get; }
        IContour Contour { get; }
        string Description { get; }
        Dictionary<string, float> Measurements { get; }
    }

    /// <summary>
    /// One result of a network: label, confidence and, for regions, bounding box and contour.
    /// </summary>
    public class DetectedObject : IDetectedObject
    {
        public int Label { get; }
        public float Confidence { get; }
        public Rect BoundingBox { get; }
        public IContour Contour { get; }
        public string Description { get; }
        public Dictionary<string, float> Measurements { get; }

        /// <summary>
        /// For label-only results: the box is the all-zero Rect, which IsEmpty reports as having no
        /// area, and the contour is null.
        /// </summary>
        public DetectedObject(int label, float confidence)
            : this(label, confidence, new Rect(), null)
        {
        }

        public DetectedObject(int label, float confidence, Rect boundingBox)
            : this(label, confidence, boundingBox, null)
        {
        }

        /// <summary>
        /// Supplies an empty description and null measurements, so readers of Measurements must
        /// allow for null.
        /// </summary>
        public DetectedObject(int label, float confidence, Rect boundingBox, IContour contour)
            : this(label, confidence, boundingBox, contour, string.Empty, null)
        {
        }

        /// <summary>
        /// Keeps the caller's dictionary itself, so later changes to it show through Measurements.
        /// </summary>
        public DetectedObject(int label, float confidence, Rect boundingBox, IContour contour,
            string description, Dictionary<string, float> measurements)
        {
            Label = label;
            Confidence = confidence;
            BoundingBox = boundingBox;
            Contour = contour;
            Description = description;
            Measurements = measurements;
        }
    }
}
