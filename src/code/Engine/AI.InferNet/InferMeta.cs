/*
 * Holds fixed settings for inference post-processing: one detection settings bundle, one lesion
 * area range per entry, and a segmentation parameter set that gathers those ranges with a lesion
 * count cap. Each class copies its constructor arguments into readonly fields and exposes them
 * through getter-only properties, so the values cannot change after construction. Only the two
 * lesion-related classes check their arguments and throw ArgumentOutOfRangeException. A
 * LesionAreaSelectInfo that fails its checks is never created, so it cannot end up in a
 * segmentation parameter list.
 */
using System;
using System.Collections.Generic;


namespace AI.InferNet
{
    /// <summary>
    /// Copies all twenty-three constructor arguments as given, with no clamping or range checks, so
    /// any limits on thresholds, sizes or counts must be met by the caller.
    /// </summary>
    public class YoloMetas
    {
        private readonly int _allBoxesNums;
        private readonly int _classesNums;

        public int AllBoxesNums { get => _allBoxesNums; }
        public int ClassesNums { get => _classesNums; }

        public int BatchSize { get => _batchSize; }
        public int MaxDet { get => _maxDet; }
        public int ErrorMsgMaxLen { get => _errorMsgMaxLen; }
        public int ModelInputWidth { get => _modelInputWidth; }
        public int ModelInputHeight { get => _modelInputHeight; }
        public float BoxConfThres { get => _boxConfThres; }
        public float ClsConfThres { get => _clsConfThres; }
        public float MinBoxRatio { get => _minBoxRatio; }
        public int PostProcessTopk { get => _postProcessTopK; }
        public bool EnableIouFilt { get => _enableIouFilt; }
        public bool EnableIosFilt { get => _enableIosFilt; }
        public float IouFltth { get => _iouFltth; }
        public float IosFltth { get => _iosFltth; }
        public bool EnableUnion { get => _enableUnion; }
        public float UnionIouTh { get => _unionIouTh; }
        public float UnionIosTh { get => _unionIosTh; }
        public float UnionUoBth { get => _unionUoBTh; }
        public bool EnableIouFiltDiffCls { get => _enableIouFiltDiffCls; }
        public bool EnableIosFiltDiffCls { get => _enableIosFiltDiffCls; }
        public float IouFltthDiffCls { get => _iouFltthDiffCls; }
        public float IosFltthDiffCls { get => _iosFltthDiffCls; }


        /// <summary>
        /// These initial values never reach a constructed object, because the only constructor
        /// assigns every one of these fields. Changing a default here has no effect; the value
        /// passed by the caller decides.
        /// </summary>
        private readonly int _batchSize = 1;
        private readonly int _maxDet = 5;
        private readonly int _errorMsgMaxLen = 256;
        private readonly int _modelInputWidth;
        private readonly int _modelInputHeight;
        private readonly float _boxConfThres = 0.6f;
        private readonly float _clsConfThres = 0.3f;
        private readonly float _minBoxRatio = 0.001f;
        private readonly int _postProcessTopK = 5;
        private readonly bool _enableIouFilt = true;
        private readonly bool _enableIosFilt = false;
        private readonly float _iouFltth = 0.3f;
        private readonly float _iosFltth = 0.3f;
        private readonly float _unionIouTh = 1.0f;
        private readonly float _unionIosTh = 1.0f;
        private readonly float _unionUoBTh = 1.0f;
        private readonly bool _enableIouFiltDiffCls = true;
        private readonly bool _enableIosFiltDiffCls;
        private readonly float _iouFltthDiffCls = 0.3f;
        private readonly float _iosFltthDiffCls = 0.3f;
        private readonly bool _enableUnion = false;

        /// <summary>
        /// Many neighbouring parameters share a type, such as the runs of floats and bools.
        /// Swapping two at a call site still compiles and silently exchanges thresholds or
        /// switches, so callers must keep this exact positional order.
        /// </summary>
        public YoloMetas(int allBoxNum, int classNum,
            int batchSize, int maxDet, int errorMsgMaxLen,
            int modelInputWidth, int modelInputHeight,
            float boxConfThres, float clsConfThres, float minBoxRatio,
            int postProcessTopK,
            bool enableIouFilt, bool enableIosFilt, float iouFltth, float iosFltth,
            bool enableUnion, float unionIouTh, float unionIosTh, float unionUoBTh,
            bool enableIouFiltDiffCls, bool enableIosFiltDiffCls, float iouFltthDiffCls, float iosFltthDiffCls
            )
        {
            _allBoxesNums = allBoxNum;
            _classesNums = classNum;

            _batchSize = batchSize;
            _maxDet = maxDet;
            _errorMsgMaxLen = errorMsgMaxLen;
            _modelInputWidth = modelInputWidth;
            _modelInputHeight = modelInputHeight;
            _boxConfThres = boxConfThres;
            _clsConfThres = clsConfThres;
            _minBoxRatio = minBoxRatio;
            _postProcessTopK = postProcessTopK;
            _enableIouFilt = enableIouFilt;
            _enableIosFilt = enableIosFilt;
            _iouFltth = iouFltth;
            _iosFltth = iosFltth;
            _enableUnion = enableUnion;
            _unionIouTh = unionIouTh;
            _unionIosTh = unionIosTh;
            _unionUoBTh = unionUoBTh;
            _enableIouFiltDiffCls = enableIouFiltDiffCls;
            _enableIosFiltDiffCls = enableIosFiltDiffCls;
            _iouFltthDiffCls = iouFltthDiffCls;
            _iosFltthDiffCls = iosFltthDiffCls;
        }
    }

    /// <summary>
    /// Describes an allowed area range for one lesion, where -1 on either bound means that side has
    /// no limit.
    /// </summary>
    public class LesionAreaSelectInfo
    {
        private readonly EnumLesionAreaThresholdType _lesionAreaThresholdType;
        private readonly float _lesionMinArea;
        private readonly float _lesionMaxArea;
        public EnumLesionAreaThresholdType LesionAreaThresholdType { get => _lesionAreaThresholdType; }
        public float LesionMinArea { get => _lesionMinArea; }
        public float LesionMaxArea { get => _lesionMaxArea; }
        public LesionAreaSelectInfo(
           EnumLesionAreaThresholdType lesionAreaThresholdType,
           float lesionMinArea, float lesionMaxArea)
        {
            // Rejects every negative minimum except exactly -1. For example, -0.5 throws, while -1
            // and 0 pass. The test compares the float to -1 exactly, so a value such as -1.0001 is
            // rejected.
            if (lesionMinArea != -1 && lesionMinArea < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(lesionMinArea), "lesionMinArea should be no less " +
                    "than 0 other than -1( -1 means we do not limit the minimum area of " +
                    "one lesion ), but got: " + lesionMinArea.ToString() + ".");
            }
            if (lesionMaxArea != -1 && lesionMaxArea < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(lesionMaxArea), "lesionMaxArea should be no less " +
                    "than 0 other than -1( -1 means we do not limit the maximum area of " +
                    "one lesion ), but got: " + lesionMaxArea.ToString() + ".");
            }
            // Skipped when the maximum is -1, which leaves the upper side open. A minimum of -1
            // also lets any non-negative maximum pass: with min -1 and max 5, the test 5 < -1 is
            // false. With min 10 and max 5 it throws.
            if (lesionMaxArea != -1 && lesionMaxArea < lesionMinArea)
            {
                throw new ArgumentOutOfRangeException(nameof(lesionMaxArea), "lesionMaxArea should be no less " +
                    "than lesionMinArea, but got: lesionMinArea(" + lesionMinArea.ToString() +
                    "),lesionMaxArea(" + lesionMaxArea.ToString() + ").");
            }
            _lesionAreaThresholdType = lesionAreaThresholdType;
            _lesionMinArea = lesionMinArea;
            _lesionMaxArea = lesionMaxArea;
        }
    }

    public class SemanticSegmentationPostProcessParams
    {
        /// <summary>
        /// Starts as an empty list, so LesionAreaRequirements is never null even when the
        /// constructor gets null.
        /// </summary>
        private readonly List<LesionAreaSelectInfo> _lesionAreaRequirements = new List<LesionAreaSelectInfo>();
        private readonly int _maxLesionCount;
        public List<LesionAreaSelectInfo> LesionAreaRequirements { get => _lesionAreaRequirements; }
        public int MaxLesionCount { get => _maxLesionCount; }
        public SemanticSegmentationPostProcessParams(
            List<LesionAreaSelectInfo> lesionAreaRequirements,
            int maxLesionCount)
        {
            // Zero passes this check; only negative counts throw.
            if (maxLesionCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxLesionCount), "maxLesionCount " +
                    "should be no less than 0, but got:" + maxLesionCount.ToString() + ".");
            }
            _maxLesionCount = maxLesionCount;
            // A null argument keeps the empty list from the initializer. A non-null list is stored
            // by reference, not copied, so later changes the caller makes to it show through
            // LesionAreaRequirements. Code that reads the property can also add or remove entries,
            // even though the field itself is readonly.
            if (lesionAreaRequirements != null)
            {
                _lesionAreaRequirements = lesionAreaRequirements;
            }
        }
    }
}
