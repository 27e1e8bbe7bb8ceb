// ImageProcessUtilsLib: the image preparation that src/MoldedImage.cs calls.
// Images are packed rows of width * channel bytes; a 3-channel image holds B, G, R.
#include <algorithm>
#include <cmath>
#include <cstdint>
#include <cstring>

extern "C" {

struct StructImageInfo
{
    int width;
    int height;
    int channel;
    uint8_t* pData;
};

struct StructRect
{
    int left;
    int top;
    int width;
    int height;
};

// Matches MoldedImage.StructExtractInfo; a C# bool without MarshalAs is a 4-byte int.
struct StructExtractInfo
{
    int meanValueType;
    float meanR;
    float meanG;
    float meanB;
    int scaleValueType;
    float scaleR;
    float scaleG;
    float scaleB;
    int normalizationType;
    int reverseInputChannels;
    int axisOrder;
};

}

namespace
{
enum { MeanNone = 0, ConstantMean, CalcMeanImage, CalcMeanPerChannel };
enum { ScaleNone = 0, ConstantScale, CalcStdImage, CalcStdPerChannel };
enum { NormNone = 0, MinMaxScalingImage, MinMaxScalingPerChannel };
enum { AxisCHW = 0, AxisHWC = 1 };

enum ErrorCode { Ok = 0, NullPointer = 1, BadSize = 2, RectOutside = 3, ChannelMismatch = 4 };

int CheckImage(const StructImageInfo* img)
{
    if (img == nullptr || img->pData == nullptr) return NullPointer;
    if (img->width <= 0 || img->height <= 0 || img->channel <= 0) return BadSize;
    return Ok;
}

bool RectInside(const StructRect& rect, const StructImageInfo& img)
{
    return rect.width > 0 && rect.height > 0 && rect.left >= 0 && rect.top >= 0 &&
           rect.left + rect.width <= img.width && rect.top + rect.height <= img.height;
}

float PixelRGBToGray(float r, float g, float b)
{
    return 0.299f * r + 0.587f * g + 0.114f * b;
}

// The statistics of MoldedImage.CalcMean, CalcStd and CalcMinMax, in the same arithmetic.
struct Stats
{
    float meanR, meanG, meanB, meanImg;
    float stdR, stdG, stdB, stdImg;
    float minR, maxR, minG, maxG, minB, maxB, minImg, maxImg;
};

Stats CalcStats(const StructImageInfo& src, const StructExtractInfo& info)
{
    Stats s{};
    const int n = src.width * src.height;
    const uint8_t* d = src.pData;
    if (info.meanValueType == CalcMeanImage || info.meanValueType == CalcMeanPerChannel)
    {
        for (int c = 0; c < n; ++c)
        {
            s.meanB += d[3 * c];
            s.meanG += d[3 * c + 1];
            s.meanR += d[3 * c + 2];
        }
        s.meanR /= n;
        s.meanG /= n;
        s.meanB /= n;
    }
    else
    {
        s.meanR = info.meanR;
        s.meanG = info.meanG;
        s.meanB = info.meanB;
    }
    s.meanImg = PixelRGBToGray(s.meanR, s.meanG, s.meanB);

    if (info.scaleValueType == CalcStdImage || info.scaleValueType == CalcStdPerChannel)
    {
        double powR = 0.0, powG = 0.0, powB = 0.0, powImg = 0.0;
        for (int c = 0; c < n; ++c)
        {
            uint8_t b = d[3 * c], g = d[3 * c + 1], r = d[3 * c + 2];
            powB += std::pow((double)(b - s.meanB), 2);
            powG += std::pow((double)(g - s.meanG), 2);
            powR += std::pow((double)(r - s.meanR), 2);
            powImg += std::pow((double)(r - s.meanImg), 2) + std::pow((double)(g - s.meanImg), 2) +
                      std::pow((double)(b - s.meanImg), 2);
        }
        s.stdR = (float)std::sqrt(powR / n);
        s.stdG = (float)std::sqrt(powG / n);
        s.stdB = (float)std::sqrt(powB / n);
        s.stdImg = (float)std::sqrt(powImg / (n * 3));
    }
    else
    {
        s.stdR = info.scaleR;
        s.stdG = info.scaleG;
        s.stdB = info.scaleB;
        s.stdImg = PixelRGBToGray(s.stdR, s.stdG, s.stdB);
    }

    if (info.normalizationType != NormNone)
    {
        s.minR = s.minG = s.minB = 3.40282347e+38f;
        s.maxR = s.maxG = s.maxB = -3.40282347e+38f;
        for (int c = 0; c < n; ++c)
        {
            float b = d[3 * c], g = d[3 * c + 1], r = d[3 * c + 2];
            s.minR = std::min(s.minR, r); s.maxR = std::max(s.maxR, r);
            s.minG = std::min(s.minG, g); s.maxG = std::max(s.maxG, g);
            s.minB = std::min(s.minB, b); s.maxB = std::max(s.maxB, b);
        }
        const uint8_t* end = d + (size_t)n * src.channel;
        s.minImg = *std::min_element(d, end);
        s.maxImg = *std::max_element(d, end);
        if (info.meanValueType != MeanNone)
        {
            s.minR -= s.meanR; s.maxR -= s.meanR;
            s.minG -= s.meanG; s.maxG -= s.meanG;
            s.minB -= s.meanB; s.maxB -= s.meanB;
            s.minImg -= s.meanImg; s.maxImg -= s.meanImg;
        }
        if (info.scaleValueType != ScaleNone)
        {
            s.minR /= s.stdR; s.maxR /= s.stdR;
            s.minG /= s.stdG; s.maxG /= s.stdG;
            s.minB /= s.stdB; s.maxB /= s.stdB;
            s.minImg /= s.stdImg; s.maxImg /= s.stdImg;
        }
    }
    return s;
}

float Transform(float value, float mean, float scale, float minV, float maxV, const StructExtractInfo& info)
{
    if (info.meanValueType != MeanNone) value -= mean;
    if (info.scaleValueType != ScaleNone) value /= scale;
    if (info.normalizationType != NormNone) value = (value - minV) / (maxV - minV);
    return value;
}
}

extern "C" {

int ResizeBilinear(StructImageInfo origImg, StructImageInfo* dstImg)
{
    if (int e = CheckImage(&origImg)) return e;
    if (int e = CheckImage(dstImg)) return e;
    if (origImg.channel != dstImg->channel) return ChannelMismatch;
    const int sw = origImg.width, sh = origImg.height, dw = dstImg->width, dh = dstImg->height, ch = origImg.channel;
    const uint8_t* s = origImg.pData;
    for (int y = 0; y < dh; ++y)
    {
        float sy = std::min(std::max((y + 0.5f) * sh / dh - 0.5f, 0.0f), (float)(sh - 1));
        int y0 = (int)sy;
        int y1 = std::min(y0 + 1, sh - 1);
        float fy = sy - y0;
        for (int x = 0; x < dw; ++x)
        {
            float sx = std::min(std::max((x + 0.5f) * sw / dw - 0.5f, 0.0f), (float)(sw - 1));
            int x0 = (int)sx;
            int x1 = std::min(x0 + 1, sw - 1);
            float fx = sx - x0;
            for (int c = 0; c < ch; ++c)
            {
                float top = s[(y0 * sw + x0) * ch + c] * (1 - fx) + s[(y0 * sw + x1) * ch + c] * fx;
                float bottom = s[(y1 * sw + x0) * ch + c] * (1 - fx) + s[(y1 * sw + x1) * ch + c] * fx;
                dstImg->pData[(y * dw + x) * ch + c] = (uint8_t)(top * (1 - fy) + bottom * fy + 0.5f);
            }
        }
    }
    return Ok;
}

int FillWithPadValue(StructImageInfo* origImg, const uint8_t* padValue)
{
    if (int e = CheckImage(origImg)) return e;
    if (padValue == nullptr) return NullPointer;
    const size_t pixels = (size_t)origImg->width * origImg->height;
    for (size_t p = 0; p < pixels; ++p)
        std::memcpy(origImg->pData + p * origImg->channel, padValue, origImg->channel);
    return Ok;
}

int CropRect(StructImageInfo origImg, StructRect cropRect, StructImageInfo* dstImg)
{
    if (int e = CheckImage(&origImg)) return e;
    if (dstImg == nullptr || dstImg->pData == nullptr) return NullPointer;
    if (origImg.channel != dstImg->channel) return ChannelMismatch;
    if (!RectInside(cropRect, origImg)) return RectOutside;
    const int rowBytes = cropRect.width * origImg.channel;
    for (int r = 0; r < cropRect.height; ++r)
        std::memcpy(dstImg->pData + (size_t)r * rowBytes,
                    origImg.pData + ((size_t)(cropRect.top + r) * origImg.width + cropRect.left) * origImg.channel, rowBytes);
    return Ok;
}

int PasteRect(StructImageInfo srcImg, StructRect pasteRect, StructImageInfo* dstImg)
{
    if (int e = CheckImage(&srcImg)) return e;
    if (int e = CheckImage(dstImg)) return e;
    if (srcImg.channel != dstImg->channel) return ChannelMismatch;
    if (!RectInside(pasteRect, *dstImg)) return RectOutside;
    const int rowBytes = pasteRect.width * srcImg.channel;
    for (int r = 0; r < pasteRect.height; ++r)
        std::memcpy(dstImg->pData + ((size_t)(pasteRect.top + r) * dstImg->width + pasteRect.left) * dstImg->channel,
                    srcImg.pData + (size_t)r * rowBytes, rowBytes);
    return Ok;
}

int ExtractRGB24AsColor(StructImageInfo srcImg, float* dstDataPtr, StructExtractInfo extractInfo)
{
    if (int e = CheckImage(&srcImg)) return e;
    if (dstDataPtr == nullptr) return NullPointer;
    if (srcImg.channel != 3) return ChannelMismatch;
    const Stats s = CalcStats(srcImg, extractInfo);
    const float channelMean[3] = {s.meanB, s.meanG, s.meanR};
    const float channelStd[3] = {s.stdB, s.stdG, s.stdR};
    const float channelMin[3] = {s.minB, s.minG, s.minR};
    const float channelMax[3] = {s.maxB, s.maxG, s.maxR};
    const int rows = srcImg.height, cols = srcImg.width, layer = rows * cols;
    for (int i = 0; i < 3; ++i)
    {
        const float mean = extractInfo.meanValueType == CalcMeanImage ? s.meanImg : channelMean[i];
        const float scale = extractInfo.scaleValueType == CalcStdImage ? s.stdImg : channelStd[i];
        const bool imageMinMax = extractInfo.normalizationType == MinMaxScalingImage;
        const float minV = imageMinMax ? s.minImg : channelMin[i];
        const float maxV = imageMinMax ? s.maxImg : channelMax[i];
        const int outChannel = extractInfo.reverseInputChannels ? i : 2 - i;
        for (int r = 0; r < rows; ++r)
        {
            for (int c = 0; c < cols; ++c)
            {
                const int pixel = r * cols + c;
                float value = Transform(srcImg.pData[pixel * 3 + i], mean, scale, minV, maxV, extractInfo);
                if (extractInfo.axisOrder == AxisCHW)
                    dstDataPtr[layer * outChannel + pixel] = value;
                else if (extractInfo.axisOrder == AxisHWC)
                    dstDataPtr[pixel * 3 + outChannel] = value;
            }
        }
    }
    return Ok;
}

int ExtractRGB24AsGray(StructImageInfo srcImg, float* dstDataPtr, StructExtractInfo extractInfo)
{
    if (int e = CheckImage(&srcImg)) return e;
    if (dstDataPtr == nullptr) return NullPointer;
    if (srcImg.channel != 3) return ChannelMismatch;
    const Stats s = CalcStats(srcImg, extractInfo);
    const int pixels = srcImg.width * srcImg.height;
    for (int p = 0; p < pixels; ++p)
    {
        const uint8_t* px = srcImg.pData + p * 3;
        float gray = PixelRGBToGray(px[2], px[1], px[0]);
        dstDataPtr[p] = Transform(gray, s.meanImg, s.stdImg, s.minImg, s.maxImg, extractInfo);
    }
    return Ok;
}

}
