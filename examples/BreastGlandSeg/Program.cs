using System;
using AI.Common;
using AI.InferNet.Belvaza.Organ;

namespace AI.InferNet.Examples
{
    /// <summary>
    /// The caller's part for one segmentation network: load Organ.BreastGlandSeg from model bytes, hand it an
    /// image and its ROIs, and read the detected regions. The model is a stand-in that marks red pixels as gland.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Stand-in for the trained model: class 1 (gland) = the red channel (BGR input, scaled to 0..1).
            byte[] model = StandInModel.Segmentation("input.1", 3, 256, 256, "740",
                new float[,] { { 0, 0, 0 }, { 0, 0, 1 } }, new float[] { 0, 0 });

            // A 320 x 240 dark image (bytes B, G, R) with a red region of 120 x 80 pixels at (100, 60).
            int width = 320, height = 240;
            byte[] pixels = new byte[width * height * 3];
            for (int y = 60; y < 140; y++)
            {
                for (int x = 100; x < 220; x++)
                {
                    pixels[(y * width + x) * 3 + 2] = 220;
                }
            }

            using (BreastGlandSeg network = new BreastGlandSeg())
            {
                network.LoadNetwork(new InferenceConfig(), EnumDeviceType.CPU, model);
                var input = new InferenceNetworkInputImage(new RawImage(pixels, width, height, EnumColorType.COLOR_RGB), new IContour[0]);
                foreach (IDetectedObject result in network.Process(input))
                {
                    Rect box = result.BoundingBox;
                    Console.WriteLine("label " + result.Label + ", confidence " + result.Confidence.ToString("0.000")
                        + ", box (" + box.Left + ", " + box.Top + ", " + box.Width + " x " + box.Height + ")"
                        + ", contour points " + result.Contour.OuterContours[0].Points.Length);
                }
            }
        }
    }
}
