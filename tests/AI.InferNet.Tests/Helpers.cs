/*
 * Supports the network tests with image building, contour building, model loading and result
 * checks. A test makes a three-byte-per-pixel image with Image and Paint, builds ROIs with Polygon
 * or Box, and gets model bytes from Classifier, Yolo or StandInModel. It then loads the model with
 * Loaded, runs it with Run, and checks the output with AssertBox and Labels. Every load goes
 * through the one shared Config, and Image and Paint share the same row-major layout with no row
 * padding.
 */
using System;
using System.Linq;
using AI.Common;
using AI.InferNet.Examples;
using Onnx;
using Xunit;

namespace AI.InferNet.Tests
{
    /// <summary>
    /// Images, ROIs and stand-in models for the tests.
    /// </summary>
    internal static class Helpers
    {
        /// <summary>
        /// One instance is shared by every Loaded call, so a key set on it would reach every
        /// network loaded through Loaded afterwards.
        /// </summary>
        public static readonly InferenceConfig Config = new InferenceConfig();

        /// <summary>
        /// A 3-channel image (bytes B, G, R) of one colour.
        /// </summary>
        public static RawImage Image(int width, int height, byte b = 0, byte g = 0, byte r = 0)
        {
            // The buffer is exactly width × height × 3 bytes, e.g. 2 × 1 gives 6, which is the
            // layout Paint indexes into.
            RawImage image = new RawImage(new byte[width * height * 3], width, height, EnumColorType.COLOR_RGB);
            // Exclusive bounds of width and height cover every pixel.
            Paint(image, 0, 0, width, height, b, g, r);
            return image;
        }

        /// <summary>
        /// Paints the pixels left &lt;= x &lt; right, top &lt;= y &lt; bottom.
        /// </summary>
        public static RawImage Paint(RawImage image, int left, int top, int right, int bottom, byte b, byte g, byte r)
        {
            // Bounds must lie inside the image: a right past the edge writes into the next row,
            // and an empty range such as right <= left paints nothing.
            for (int y = top; y < bottom; y++)
            {
                for (int x = left; x < right; x++)
                {
                    // Row-major offset of the pixel's first byte: at width 256, x 10, y 2 gives (2
                    // × 256 + 10) × 3 = 1566, and the three bytes get b, g, r in that order.
                    int i = (y * image.Width + x) * 3;
                    image.DataBuffer[i] = b;
                    image.DataBuffer[i + 1] = g;
                    image.DataBuffer[i + 2] = r;
                }
            }
            // Returning the same image lets calls nest, as in Paint(Image(200, 200), ...).
            return image;
        }

        public static IContour Polygon(params int[] xy)
        {
            // Values are read as x, y pairs, and an odd trailing value is dropped by the integer
            // division; Polygon(0, 0, 255, 0, 0, 255) gives a three-point triangle.
            Point2D[] points = new Point2D[xy.Length / 2];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new Point2D(xy[2 * i], xy[2 * i + 1]);
            }
            return new SimpleContour(new ContourPoints(points));
        }

        public static IContour Box(int left, int top, int right, int bottom)
        {
            // Corners go top-left, top-right, bottom-right, bottom-left; right and bottom are
            // corner coordinates here, not exclusive bounds as in Paint.
            return Polygon(left, top, right, top, right, bottom, left, bottom);
        }

        public static IDetectedObject[] Run(IInferenceNetwork network, RawImage image, params IContour[] rois)
        {
            return network.Process(new InferenceNetworkInputImage(image, rois));
        }

        public static T Loaded<T>(T network, byte[] model) where T : InferNetBasic
        {
            // Uses the byte-array overload on CPU with the shared Config and returns the network,
            // so building and loading fit in one expression.
            network.LoadNetwork(Config, EnumDeviceType.CPU, model);
            return network;
        }

        /// <summary>
        /// Global average pooling, a 1x1 convolution of weights [classes, channels] and bias, Softmax,
        /// Flatten: output [1, classes].
        /// </summary>
        public static byte[] Classifier(string input, int channels, int size, string output, float[,] weights, float[] bias)
        {
            // The first dimension of weights gives the class count; its second must match channels
            // for the convolution.
            int classes = weights.GetLength(0);
            GraphProto graph = StandInModel.NewGraph(input, new long[] { 1, channels, size, size }, output, new long[] { 1, classes });
            // Averaging each channel over the image gives [1, channels, 1, 1], so the 1x1
            // convolution acts as a linear layer over channel means.
            graph.Node.Add(StandInModel.Node("GlobalAveragePool", new[] { input }, "pool"));
            StandInModel.AddConv(graph, "pool", weights, bias, "logits");
            NodeProto softmax = StandInModel.Node("Softmax", new[] { "logits" }, "probs");
            // Axis 1 is the class axis; with all-zero weights and bias every class gets 1 /
            // classes.
            softmax.Attribute.Add(new AttributeProto { Name = "axis", Type = AttributeProto.Types.AttributeType.Int, I = 1 });
            graph.Node.Add(softmax);
            graph.Node.Add(StandInModel.Node("Flatten", new[] { "probs" }, output));
            return StandInModel.ToBytes(graph);
        }

        /// <summary>
        /// A YOLO output [1, boxes, 5 + classes] of fixed rows whose objectness is multiplied by the mean of
        /// the network input. Each candidate is (centre x, centre y, width, height, objectness, class, score).
        /// </summary>
        public static byte[] Yolo(int size, int boxes, int classes, params float[][] candidates)
        {
            int rowLength = 5 + classes;
            // The output is fixed + objectness × mean: fixedRows holds boxes and class scores,
            // objectness only column 4. Candidates must not outnumber boxes, and rows without a
            // candidate stay zero.
            float[] fixedRows = new float[boxes * rowLength];
            float[] objectness = new float[boxes * rowLength];
            for (int i = 0; i < candidates.Length; i++)
            {
                float[] c = candidates[i];
                Array.Copy(c, 0, fixedRows, i * rowLength, 4);
                objectness[i * rowLength + 4] = c[4];
                // The class index picks the score column: with 2 classes, class 1 writes column 6.
                fixedRows[i * rowLength + 5 + (int)c[5]] = c[6];
            }
            GraphProto graph = StandInModel.NewGraph("images", new long[] { 1, 3, size, size }, "output", new long[] { 1, boxes, rowLength });
            NodeProto mean = StandInModel.Node("ReduceMean", new[] { "images" }, "mean");
            // With no axes and keepdims 0 the mean runs over every input value and yields a
            // scalar.
            mean.Attribute.Add(new AttributeProto { Name = "keepdims", Type = AttributeProto.Types.AttributeType.Int, I = 0 });
            graph.Node.Add(mean);
            graph.Initializer.Add(StandInModel.Tensor("objectness", objectness, 1, boxes, rowLength));
            graph.Initializer.Add(StandInModel.Tensor("fixed", fixedRows, 1, boxes, rowLength));
            // The scalar broadcasts over [1, boxes, rowLength], so only column 4 depends on the
            // input: objectness 0.9 with input mean 0.5 gives 0.45.
            graph.Node.Add(StandInModel.Node("Mul", new[] { "objectness", "mean" }, "scaled"));
            graph.Node.Add(StandInModel.Node("Add", new[] { "scaled", "fixed" }, "output"));
            return StandInModel.ToBytes(graph);
        }

        /// <summary>
        /// One candidate row for <see cref="Yolo"/>, from its box corners.
        /// </summary>
        public static float[] Candidate(float left, float top, float right, float bottom, float objectness, int cls, float score)
        {
            // Left 10, right 30 gives centre 20, width 20; the class index travels as a float and
            // is cast back in Yolo.
            return new float[] { (left + right) / 2, (top + bottom) / 2, right - left, bottom - top, objectness, cls, score };
        }

        public static void AssertBox(Rect box, int left, int top, int right, int bottom, int tolerance = 2)
        {
            // InRange is inclusive, so tolerance 2 accepts left − 2 through left + 2, and 0
            // demands an exact match.
            Assert.InRange(box.Left, left - tolerance, left + tolerance);
            Assert.InRange(box.Top, top - tolerance, top + tolerance);
            Assert.InRange(box.Right, right - tolerance, right + tolerance);
            Assert.InRange(box.Bottom, bottom - tolerance, bottom + tolerance);
        }

        public static int[] Labels(IDetectedObject[] results)
        {
            // Labels keep result order, so comparing arrays checks order as well as values.
            return results.Select(r => r.Label).ToArray();
        }
    }
}
