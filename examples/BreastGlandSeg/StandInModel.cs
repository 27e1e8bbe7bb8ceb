using Google.Protobuf;
using Onnx;

namespace AI.InferNet.Examples
{
    /// <summary>
    /// Builds small stand-in ONNX models (the trained models are the maker's and can't be had here) with the
    /// input and output names and shapes that a network class checks when it loads. The tests use it too.
    /// </summary>
    public static class StandInModel
    {
        /// <summary>
        /// A 1x1 convolution: output channel o = sum over c of weights[o, c] * input[c] + bias[o], per pixel;
        /// in HWC order when hwcOutput.
        /// </summary>
        public static byte[] Segmentation(string input, int channels, int height, int width, string output,
            float[,] weights, float[] bias, bool hwcOutput = false)
        {
            int outChannels = weights.GetLength(0);
            GraphProto graph = NewGraph(input, new long[] { 1, channels, height, width }, output,
                hwcOutput ? new long[] { 1, height, width, outChannels } : new long[] { 1, outChannels, height, width });
            AddConv(graph, input, weights, bias, hwcOutput ? "conv" : output);
            if (hwcOutput)
            {
                NodeProto transpose = Node("Transpose", new[] { "conv" }, output);
                transpose.Attribute.Add(new AttributeProto { Name = "perm", Type = AttributeProto.Types.AttributeType.Ints, Ints = { 0, 2, 3, 1 } });
                graph.Node.Add(transpose);
            }
            return ToBytes(graph);
        }

        /// <summary>
        /// A graph with one float input and one float output of the given shapes.
        /// </summary>
        public static GraphProto NewGraph(string input, long[] inputShape, string output, long[] outputShape)
        {
            GraphProto graph = new GraphProto { Name = "stand-in" };
            graph.Input.Add(ValueInfo(input, inputShape));
            graph.Output.Add(ValueInfo(output, outputShape));
            return graph;
        }

        /// <summary>
        /// Adds a 1x1 convolution of weights [out, in] and bias [out].
        /// </summary>
        public static void AddConv(GraphProto graph, string input, float[,] weights, float[] bias, string output)
        {
            int outChannels = weights.GetLength(0), inChannels = weights.GetLength(1);
            float[] flat = new float[outChannels * inChannels];
            System.Buffer.BlockCopy(weights, 0, flat, 0, flat.Length * sizeof(float));
            graph.Initializer.Add(Tensor(output + "_W", flat, outChannels, inChannels, 1, 1));
            graph.Initializer.Add(Tensor(output + "_B", bias, outChannels));
            graph.Node.Add(Node("Conv", new[] { input, output + "_W", output + "_B" }, output));
        }

        public static TensorProto Tensor(string name, float[] data, params long[] dims)
        {
            TensorProto tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float };
            tensor.Dims.AddRange(dims);
            tensor.FloatData.AddRange(data);
            return tensor;
        }

        public static NodeProto Node(string opType, string[] inputs, string output)
        {
            NodeProto node = new NodeProto { OpType = opType, Name = output };
            node.Input.AddRange(inputs);
            node.Output.Add(output);
            return node;
        }

        public static byte[] ToBytes(GraphProto graph)
        {
            ModelProto model = new ModelProto { IrVersion = 8, Graph = graph };
            model.OpsetImport.Add(new OperatorSetIdProto { Version = 13 });
            return model.ToByteArray();
        }

        private static ValueInfoProto ValueInfo(string name, long[] shape)
        {
            TensorShapeProto tensorShape = new TensorShapeProto();
            foreach (long dim in shape)
            {
                tensorShape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = dim });
            }
            return new ValueInfoProto
            {
                Name = name,
                Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = tensorShape } }
            };
        }
    }
}
