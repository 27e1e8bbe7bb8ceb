// MaskProcessUtilsCvCore: the mask and contour routines of InferenceNetworkUtils, on OpenCV core and imgproc.
// Regions are polygons filled on a canvas of the size the caller passes; points outside it are clipped.
#include <algorithm>
#include <cmath>
#include <cstdint>
#include <limits>
#include <vector>

#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>

extern "C" {

struct StructMyPoint
{
    int X;
    int Y;
};

struct StructMoldedImageMetas
{
    int NetImgInputHeight;
    int NetImgInputWidth;
    int OrigImgHeight;
    int OrigImgWidth;
    int RoiRectTop;
    int RoiRectLeft;
    int RoiRectHeight;
    int RoiRectWidth;
    int MoldTop;
    int MoldLeft;
    int MoldHeight;
    int MoldWidth;
};

struct StructContourSelectParam
{
    int ContMinAreaInMask;
    int ContMaxAreaInMask;
    int ContMinAreaInOrigImg;
    int ContMaxAreaInOrigImg;
    int MaxNumContour;
};

struct StructImageInfo
{
    int Width;
    int Height;
    int Stride;
    int Channel;
};

struct StructContourStatus
{
    int Status;
    int CtrLen;
    StructMyPoint* CtrPts;
};

#pragma pack(push, 1)
struct StructCppContourIouIosDistanceInfo
{
    float iouRatio;
    float ios1Ratio;
    float ios2Ratio;
    float shortestDistance;
    int xDirectionDistance;
    int yDirectionDistance;
};
#pragma pack(pop)

}

namespace
{
using Contour = std::vector<cv::Point>;

enum { Keep = 0, Remove = 1, Modify = 2 };

Contour ToContour(const StructMyPoint* points, int len)
{
    Contour contour(len);
    for (int i = 0; i < len; ++i) contour[i] = cv::Point(points[i].X, points[i].Y);
    return contour;
}

// Splits a packed point array into contours by their lengths.
std::vector<Contour> ToContours(const StructMyPoint* points, const int* lens, int n)
{
    std::vector<Contour> contours;
    for (int i = 0, offset = 0; i < n; offset += lens[i], ++i) contours.push_back(ToContour(points + offset, lens[i]));
    return contours;
}

cv::Mat FillContours(const std::vector<Contour>& contours, cv::Size size)
{
    cv::Mat mask = cv::Mat::zeros(size, CV_8UC1);
    for (const Contour& c : contours)
    {
        if (c.empty()) continue;
        std::vector<Contour> one{c};
        cv::fillPoly(mask, one, cv::Scalar(255));
        cv::polylines(mask, one, true, cv::Scalar(255));
    }
    return mask;
}

// The outer outline of the largest region of a mask, simplified to at most room points; empty when none.
Contour LargestOutline(const cv::Mat& mask, int room)
{
    std::vector<Contour> contours;
    cv::findContours(mask.clone(), contours, cv::RETR_EXTERNAL, cv::CHAIN_APPROX_NONE);
    if (contours.empty() || room <= 0) return {};
    int best = -1, bestArea = -1;
    for (size_t i = 0; i < contours.size(); ++i)
    {
        int area = cv::countNonZero(FillContours({contours[i]}, mask.size()));
        if (area > bestArea) { bestArea = area; best = (int)i; }
    }
    Contour outline = contours[best];
    for (double eps = 0.5; (int)outline.size() > room && eps < 1e7; eps *= 2)
        cv::approxPolyDP(contours[best], outline, eps, true);
    if ((int)outline.size() > room) outline.resize(room);
    return outline;
}

int WritePoints(const Contour& contour, StructMyPoint* out)
{
    for (size_t i = 0; i < contour.size(); ++i) out[i] = {contour[i].x, contour[i].y};
    return (int)contour.size();
}

cv::Rect PointsBox(const std::vector<Contour>& contours)
{
    std::vector<cv::Point> all;
    for (const Contour& c : contours) all.insert(all.end(), c.begin(), c.end());
    return cv::boundingRect(all);
}

double PointSegmentDistance(cv::Point2d p, cv::Point2d a, cv::Point2d b)
{
    cv::Point2d ab = b - a;
    double len2 = ab.dot(ab);
    double t = len2 > 0 ? std::min(1.0, std::max(0.0, (p - a).dot(ab) / len2)) : 0.0;
    cv::Point2d d = p - (a + t * ab);
    return std::sqrt(d.dot(d));
}

// The least distance from the points of one set of outlines to the edges of another.
double PointsToOutlines(const std::vector<Contour>& from, const std::vector<Contour>& to)
{
    double best = std::numeric_limits<double>::max();
    for (const Contour& f : from)
        for (const cv::Point& p : f)
            for (const Contour& t : to)
                for (size_t i = 0; i < t.size(); ++i)
                    best = std::min(best, PointSegmentDistance(p, t[i], t[(i + 1) % t.size()]));
    return best;
}

void CompareRegions(const std::vector<Contour>& a, const std::vector<Contour>& b, cv::Size canvas,
                    StructCppContourIouIosDistanceInfo& info)
{
    cv::Mat maskA = FillContours(a, canvas), maskB = FillContours(b, canvas);
    int areaA = cv::countNonZero(maskA), areaB = cv::countNonZero(maskB);
    int inter = cv::countNonZero(maskA & maskB);
    int uni = areaA + areaB - inter;
    info.iouRatio = uni > 0 ? (float)inter / uni : 0.0f;
    info.ios1Ratio = areaA > 0 ? (float)inter / areaA : 0.0f;
    info.ios2Ratio = areaB > 0 ? (float)inter / areaB : 0.0f;
    info.shortestDistance = inter > 0 ? 0.0f : (float)std::min(PointsToOutlines(a, b), PointsToOutlines(b, a));
    cv::Rect boxA = PointsBox(a), boxB = PointsBox(b);
    info.xDirectionDistance = std::max(0, std::max(boxA.x, boxB.x) - std::min(boxA.x + boxA.width - 1, boxB.x + boxB.width - 1));
    info.yDirectionDistance = std::max(0, std::max(boxA.y, boxB.y) - std::min(boxA.y + boxA.height - 1, boxB.y + boxB.height - 1));
}
}

extern "C" {

bool PostProcessOneMaskForSemanticSeg(const float* origMaskData, StructMoldedImageMetas m, float threshold,
                                      StructContourSelectParam param, int* contourLen, StructMyPoint* contourPoints,
                                      float* confidence)
{
    if (origMaskData == nullptr || contourLen == nullptr || contourPoints == nullptr || confidence == nullptr) return false;
    if (m.NetImgInputWidth <= 0 || m.NetImgInputHeight <= 0 || m.MoldWidth <= 0 || m.MoldHeight <= 0 ||
        m.OrigImgWidth <= 0 || m.OrigImgHeight <= 0 || param.MaxNumContour < 0)
        return false;
    cv::Rect mold = cv::Rect(m.MoldLeft, m.MoldTop, m.MoldWidth, m.MoldHeight) &
                    cv::Rect(0, 0, m.NetImgInputWidth, m.NetImgInputHeight);
    cv::Mat mask(m.NetImgInputHeight, m.NetImgInputWidth, CV_32FC1, const_cast<float*>(origMaskData));
    cv::Mat binary = cv::Mat::zeros(mask.size(), CV_8UC1);
    cv::Mat(mask(mold) > threshold).copyTo(binary(mold));

    std::vector<Contour> contours;
    cv::findContours(binary, contours, cv::RETR_EXTERNAL, cv::CHAIN_APPROX_NONE);
    const double toOrig = (double)m.RoiRectWidth / m.MoldWidth * m.RoiRectHeight / m.MoldHeight;
    struct Candidate { int index; int area; float meanValue; };
    std::vector<Candidate> selected;
    for (size_t i = 0; i < contours.size(); ++i)
    {
        cv::Mat region = FillContours({contours[i]}, mask.size());
        int area = cv::countNonZero(region);
        double origArea = area * toOrig;
        if (area < param.ContMinAreaInMask || (param.ContMaxAreaInMask >= 0 && area > param.ContMaxAreaInMask)) continue;
        if (origArea < param.ContMinAreaInOrigImg || (param.ContMaxAreaInOrigImg >= 0 && origArea > param.ContMaxAreaInOrigImg)) continue;
        selected.push_back({(int)i, area, (float)cv::mean(mask, region)[0]});
    }
    std::stable_sort(selected.begin(), selected.end(), [](const Candidate& a, const Candidate& b) { return a.area > b.area; });

    const float scaleX = (float)m.RoiRectWidth / m.MoldWidth, scaleY = (float)m.RoiRectHeight / m.MoldHeight;
    const long long room = (long long)m.OrigImgWidth * m.OrigImgHeight;
    long long used = 0;
    for (int j = 0; j < param.MaxNumContour; ++j)
    {
        contourLen[j] = 0;
        confidence[j] = 0;
        if (j >= (int)selected.size()) continue;
        const Contour& c = contours[selected[j].index];
        if (used + (long long)c.size() > room) continue;
        for (const cv::Point& p : c)
        {
            // The mapping of InferenceNetworkUtils.DenormContour.
            float x = std::min(std::max((p.x - m.MoldLeft) * scaleX, 0.0f), (float)m.RoiRectWidth);
            float y = std::min(std::max((p.y - m.MoldTop) * scaleY, 0.0f), (float)m.RoiRectHeight);
            contourPoints[used++] = {(int)(x + m.RoiRectLeft), (int)(y + m.RoiRectTop)};
        }
        contourLen[j] = (int)c.size();
        confidence[j] = selected[j].meanValue;
    }
    return true;
}

void GenMaskOnImageAccordingToContours(uint8_t* origImageDataP, StructImageInfo imageInfo, int numContour,
                                       const int* contourLen, const StructMyPoint* contourPoints, int kernelSize)
{
    if (origImageDataP == nullptr || contourLen == nullptr || contourPoints == nullptr) return;
    if (imageInfo.Width <= 0 || imageInfo.Height <= 0 || imageInfo.Channel <= 0 || numContour < 0) return;
    cv::Mat mask = FillContours(ToContours(contourPoints, contourLen, numContour), cv::Size(imageInfo.Width, imageInfo.Height));
    if (kernelSize > 0) cv::dilate(mask, mask, cv::Mat::ones(kernelSize, kernelSize, CV_8UC1));
    for (int y = 0; y < imageInfo.Height; ++y)
    {
        uint8_t* row = origImageDataP + (size_t)y * imageInfo.Stride;
        const uint8_t* m = mask.ptr<uint8_t>(y);
        for (int x = 0; x < imageInfo.Width; ++x)
            if (m[x] == 0)
                for (int c = 0; c < imageInfo.Channel; ++c) row[x * imageInfo.Channel + c] = 0;
    }
}

bool PostProcessContourShortestDistanceAndIouIos(int numContourSrc1, const StructMyPoint* contourPointsSrc1,
                                                 const int* contourLen1, const StructMyPoint* contourPointsSrc2,
                                                 int oneContourLen2, int imgWidth, int imgHeight, int contours1AsGroup,
                                                 StructCppContourIouIosDistanceInfo* infos)
{
    if (infos == nullptr || contourPointsSrc2 == nullptr || numContourSrc1 < 0 || oneContourLen2 <= 0) return false;
    if (numContourSrc1 > 0 && (contourPointsSrc1 == nullptr || contourLen1 == nullptr)) return false;
    if (imgWidth <= 0 || imgHeight <= 0) return false;
    std::vector<Contour> set1 = ToContours(contourPointsSrc1, contourLen1, numContourSrc1);
    std::vector<Contour> set2{ToContour(contourPointsSrc2, oneContourLen2)};
    cv::Size canvas(imgWidth, imgHeight);
    if (contours1AsGroup)
    {
        if (!set1.empty()) CompareRegions(set1, set2, canvas, infos[0]);
    }
    else
    {
        for (size_t i = 0; i < set1.size(); ++i) CompareRegions({set1[i]}, set2, canvas, infos[i]);
    }
    return true;
}

bool PostProcessContourWrap(StructContourStatus* contourStatusArray, int numContour, int imgHeight, int imgWidth)
{
    if (numContour < 0 || (numContour > 0 && contourStatusArray == nullptr) || imgHeight <= 0 || imgWidth <= 0) return false;
    cv::Size canvas(imgWidth, imgHeight);
    std::vector<cv::Mat> masks;
    std::vector<int> areas;
    for (int i = 0; i < numContour; ++i)
    {
        const StructContourStatus& s = contourStatusArray[i];
        if (s.CtrLen > 0 && s.CtrPts == nullptr) return false;
        masks.push_back(FillContours({ToContour(s.CtrPts, s.CtrLen)}, canvas));
        areas.push_back(cv::countNonZero(masks.back()));
    }
    for (int i = 0; i < numContour; ++i)
    {
        StructContourStatus& s = contourStatusArray[i];
        bool inside = false;
        cv::Mat remaining = masks[i].clone();
        bool cut = false;
        for (int j = 0; j < numContour && !inside; ++j)
        {
            if (j == i) continue;
            int inter = cv::countNonZero(masks[i] & masks[j]);
            if (inter == areas[i])
                inside = !(inter == areas[j] && j > i);
            else if (inter > 0 && areas[j] > areas[i])
            {
                remaining &= ~masks[j];
                cut = true;
            }
        }
        if (inside)
        {
            s.Status = Remove;
        }
        else if (cut)
        {
            Contour outline = LargestOutline(remaining, 2 * s.CtrLen);
            s.Status = outline.empty() ? Remove : Modify;
            if (!outline.empty()) s.CtrLen = WritePoints(outline, s.CtrPts);
        }
        else
        {
            s.Status = Keep;
        }
    }
    return true;
}

bool PostProcessCompleteOrganOrPruneLesionContour(const StructMyPoint* contourPointsSrc1, int contourLen1,
                                                  const StructMyPoint* contourPointsSrc2, const int* contourLen2,
                                                  int contourSrc2Num, int imgWidth, int imgHeight, int completeOrPrune,
                                                  StructMyPoint* completeContour, int* completeContourLen,
                                                  StructMyPoint* pruneContour, int* pruneContourLen)
{
    if (contourPointsSrc1 == nullptr || contourLen1 <= 0 || contourSrc2Num < 0 || imgWidth <= 0 || imgHeight <= 0) return false;
    if (contourSrc2Num > 0 && (contourPointsSrc2 == nullptr || contourLen2 == nullptr)) return false;
    cv::Size canvas(imgWidth, imgHeight);
    std::vector<Contour> lesions = ToContours(contourPointsSrc2, contourLen2, contourSrc2Num);
    int room = contourLen1;
    for (int i = 0; i < contourSrc2Num; ++i) room += contourLen2[i];
    cv::Mat organ = FillContours({ToContour(contourPointsSrc1, contourLen1)}, canvas);
    if (completeOrPrune)
    {
        if (completeContour == nullptr || completeContourLen == nullptr) return false;
        Contour outline = LargestOutline(organ | FillContours(lesions, canvas), room);
        *completeContourLen = WritePoints(outline, completeContour);
        return true;
    }
    if (pruneContour == nullptr || pruneContourLen == nullptr) return false;
    int used = 0;
    for (int i = 0; i < contourSrc2Num; ++i)
    {
        Contour outline = LargestOutline(organ & FillContours({lesions[i]}, canvas), room - used);
        pruneContourLen[i] = WritePoints(outline, pruneContour + used);
        used += pruneContourLen[i];
    }
    return true;
}

}
