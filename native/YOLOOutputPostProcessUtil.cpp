// YOLOOutputPostProcessUtil: box selection for InferenceNetworkUtils.GenericYoloObjectDetectionPostProcess.
#include <algorithm>
#include <cstdint>
#include <cstring>
#include <vector>

extern "C" {

#pragma pack(push, 1)
// Matches InferenceNetworkUtils.YoloDetectInput (Pack = 1; the bools are 1 byte).
struct YoloDetectInput
{
    const float* AllDetectResult;
    float* OutputResult;
    char16_t* ErrorMsg;
    float BoxConfThres;
    float ClsConfThres;
    int BatchSize;
    int AllBoxesNums;
    int ClassesNums;
    int MaxDet;
    int ErrorMsgMaxLen;
    int ModelInputHeight;
    int ModelInputWidth;
    float MinBoxRatio;
    int PostProcessTopk;
    float IouFltth;
    float IosFltth;
    float UnionIouTh;
    float UnionIosTh;
    float UnionUoBth;
    float IouFltthDiffCls;
    float IosFltthDiffCls;
    bool EnableIouFilt;
    bool EnableIosFilt;
    bool EnableUnion;
    bool EnableIouFiltDiffCls;
    bool EnableIosFiltDiffCls;
};
#pragma pack(pop)

}

namespace
{
struct Box
{
    int cls;
    float conf;
    float left, top, right, bottom;
};

void WriteError(YoloDetectInput* input, const char* msg)
{
    if (input->ErrorMsg == nullptr || input->ErrorMsgMaxLen <= 0) return;
    int i = 0;
    for (; msg[i] != '\0' && i < input->ErrorMsgMaxLen - 1; ++i) input->ErrorMsg[i] = (char16_t)msg[i];
    input->ErrorMsg[i] = 0;
}

float Area(const Box& b)
{
    return std::max(0.0f, b.right - b.left) * std::max(0.0f, b.bottom - b.top);
}

// True when the candidate overlaps a kept box more than the thresholds allow.
bool Suppressed(const Box& cand, const Box& kept, const YoloDetectInput& in)
{
    float iw = std::min(cand.right, kept.right) - std::max(cand.left, kept.left);
    float ih = std::min(cand.bottom, kept.bottom) - std::max(cand.top, kept.top);
    float inter = (iw > 0 && ih > 0) ? iw * ih : 0.0f;
    float a = Area(cand), b = Area(kept);
    float uni = a + b - inter;
    float iou = uni > 0 ? inter / uni : 0.0f;
    float smaller = std::min(a, b);
    float ios = smaller > 0 ? inter / smaller : 0.0f;
    if (cand.cls == kept.cls)
        return (in.EnableIouFilt && iou > in.IouFltth) || (in.EnableIosFilt && ios > in.IosFltth);
    return (in.EnableIouFiltDiffCls && iou > in.IouFltthDiffCls) || (in.EnableIosFiltDiffCls && ios > in.IosFltthDiffCls);
}
}

extern "C" bool SelectNeededBoxes(YoloDetectInput* input)
{
    if (input == nullptr) return false;
    if (input->AllDetectResult == nullptr || input->OutputResult == nullptr)
    {
        WriteError(input, "Null input or output buffer.");
        return false;
    }
    if (input->BatchSize <= 0 || input->AllBoxesNums <= 0 || input->ClassesNums <= 0 || input->MaxDet <= 0 ||
        input->ModelInputWidth <= 0 || input->ModelInputHeight <= 0)
    {
        WriteError(input, "Sizes must be positive.");
        return false;
    }
    const int rowLen = 5 + input->ClassesNums;
    const float w = (float)input->ModelInputWidth, h = (float)input->ModelInputHeight;
    for (int batch = 0; batch < input->BatchSize; ++batch)
    {
        const float* rows = input->AllDetectResult + (size_t)batch * input->AllBoxesNums * rowLen;
        std::vector<Box> candidates;
        for (int i = 0; i < input->AllBoxesNums; ++i)
        {
            const float* row = rows + (size_t)i * rowLen;
            float objectness = row[4];
            if (objectness < input->BoxConfThres) continue;
            int best = (int)(std::max_element(row + 5, row + rowLen) - (row + 5));
            float conf = objectness * row[5 + best];
            if (conf < input->ClsConfThres) continue;
            if (row[2] < input->MinBoxRatio * w || row[3] < input->MinBoxRatio * h) continue;
            candidates.push_back({best + 1, conf, row[0] - row[2] / 2, row[1] - row[3] / 2, row[0] + row[2] / 2, row[1] + row[3] / 2});
        }
        std::stable_sort(candidates.begin(), candidates.end(), [](const Box& a, const Box& b) { return a.conf > b.conf; });
        if (input->PostProcessTopk >= 0 && (int)candidates.size() > input->PostProcessTopk)
            candidates.resize(input->PostProcessTopk);

        std::vector<Box> kept;
        for (const Box& cand : candidates)
        {
            if ((int)kept.size() >= input->MaxDet) break;
            bool drop = false;
            for (const Box& k : kept) drop = drop || Suppressed(cand, k, *input);
            if (!drop) kept.push_back(cand);
        }

        float* out = input->OutputResult + (size_t)batch * input->MaxDet * 6;
        std::memset(out, 0, sizeof(float) * input->MaxDet * 6);
        for (size_t i = 0; i < kept.size(); ++i)
        {
            const Box& b = kept[i];
            float* o = out + i * 6;
            o[0] = (float)b.cls;
            o[1] = b.conf;
            o[2] = b.left / w;
            o[3] = b.top / h;
            o[4] = b.right / w;
            o[5] = b.bottom / h;
        }
    }
    return true;
}
