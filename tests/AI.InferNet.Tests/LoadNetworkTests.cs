/*
 * Checks what LoadNetwork does with absent, mismatched or unsuitable model files, with repeated
 * loads, and how CPU thread counts are kept per config. Each test gets its own empty temporary
 * folder, because xUnit builds a new instance per test and disposes it afterwards. Model files
 * therefore exist only when a test writes them, either there or in the working directory.
 */
using System;
using System.IO;
using System.Reflection;
using AI.Common;
using AI.InferNet.Examples;
using Microsoft.ML.OnnxRuntime;
using Onnx;
using Xunit;

namespace AI.InferNet.Tests
{
    public class LoadNetworkTests : IDisposable
    {
        /// <summary>
        /// A fresh, uniquely named folder, empty so no model is found in it unless a test writes
        /// one.
        /// </summary>
        private readonly string _netsDir = Directory.CreateTempSubdirectory("infernet").FullName;

        public void Dispose()
        {
            // Recursive, so files the tests wrote are removed with the folder.
            Directory.Delete(_netsDir, true);
        }

        [Fact]
        public void MissingModelFileLogsErrorAndThrows()
        {
            // Console.Error is redirected to capture the log and put back in finally, so a failed
            // assertion cannot leave later output going into this StringWriter.
            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                Assert.Throws<FileNotFoundException>(() =>
                    new Belvaza.Organ.BreastGlandSeg().LoadNetwork(new InferenceConfig(), EnumDeviceType.CPU, _netsDir));
            }
            finally
            {
                Console.SetError(stderr);
            }
            // The log is read after stderr is restored and must hold both the error prefix and the
            // model file name looked for.
            Assert.Contains("[ERROR] InferenceNetworkUtils.Failed to load network:", log.ToString());
            Assert.Contains("AI.InferNet.Belvaza.Organ.BreastGlandSeg.emd", log.ToString());
        }

        [Fact]
        public void ModelFileWithAnotherHashIsRefused()
        {
            IInferenceNetwork[] networks = { new Belvaza.Organ.BreastGlandSeg(), new Belvaza.Thyroid.Lesions(), new Belvaza.Liver.Lesions() };
            foreach (IInferenceNetwork network in networks)
            {
                // Naming the file after NetworkName makes the lookup succeed, so the three bytes
                // fail the content check instead of raising FileNotFoundException.
                File.WriteAllBytes(Path.Combine(_netsDir, network.NetworkName), new byte[] { 1, 2, 3 });
                ArgumentException error = Assert.Throws<ArgumentException>(() => network.LoadNetwork(new InferenceConfig(), EnumDeviceType.CPU, _netsDir));
                Assert.StartsWith("Unexpected parameter data file(", error.Message);
                Assert.Equal("netFilePath", error.ParamName);
                // A refused file must leave the network unloaded.
                Assert.False(network.NetworkLoaded);
            }
        }

        [Fact]
        public void WithoutFolderTheNameIsTakenAsPath()
        {
            var network = new Belvaza.Organ.CarotidArterySeg();
            string path = Path.Combine(Directory.GetCurrentDirectory(), network.NetworkName);
            // The file sits in the working directory while the given folder does not exist; an
            // ArgumentException rather than FileNotFoundException shows the load fell back to this
            // file.
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            try
            {
                Assert.Throws<ArgumentException>(() => network.LoadNetwork(new InferenceConfig(), EnumDeviceType.CPU, Path.Combine(_netsDir, "none")));
            }
            finally
            {
                // Deleted in finally because the working directory outlives this test.
                File.Delete(path);
            }
        }

        [Fact]
        public void ModelWithNonFloatInputIsRefused()
        {
            GraphProto graph = StandInModel.NewGraph("input.1", new long[] { 1, 3, 256, 256 }, "740", new long[] { 1, 3, 256, 256 });
            // Only the input type is changed; the Cast to float keeps the graph itself valid.
            graph.Input[0].Type.TensorType.ElemType = (int)TensorProto.Types.DataType.Int64;
            NodeProto cast = StandInModel.Node("Cast", new[] { "input.1" }, "740");
            cast.Attribute.Add(new AttributeProto { Name = "to", Type = AttributeProto.Types.AttributeType.Int, I = (int)TensorProto.Types.DataType.Float });
            graph.Node.Add(cast);

            ArgumentException error = Assert.Throws<ArgumentException>(() =>
                Helpers.Loaded(new Belvaza.Organ.BreastGlandSeg(), StandInModel.ToBytes(graph)));
            // The type is reported by its .NET name, System.Int64.
            Assert.StartsWith("The expected input tensor type is float, but got System.Int64.", error.Message);
            Assert.Equal("inputTensorType", error.ParamName);
        }

        [Fact]
        public void LoadingAgainReleasesThePreviousSessionOptions()
        {
            // Reads the private _sessionOption field by reflection, so renaming that field breaks
            // this test.
            FieldInfo sessionOption = typeof(InferNetOnnxBasic).GetField("_sessionOption", BindingFlags.NonPublic | BindingFlags.Instance);
            // Each model matches its network's input name, channel count, size and output name.
            var networks = new (InferNetOnnxBasic, byte[])[]
            {
                (new Belvaza.Organ.BreastGlandSeg(), StandInModel.Segmentation("input.1", 3, 256, 256, "740", new float[2, 3], new float[2])),
                (new Belvaza.Thyroid.CalcificationSeg(), StandInModel.Segmentation("input.1", 4, 320, 320, "644", new float[2, 4], new float[2])),
                (new Belvaza.Liver.DiffuseLesionClr(), Helpers.Classifier("input.1", 4, 224, "564", new float[5, 4], new float[5])),
            };
            foreach (var (network, model) in networks)
            {
                SessionOptions first = (SessionOptions)sessionOption.GetValue(Helpers.Loaded(network, model));
                Helpers.Loaded(network, model);
                // The second load must close the first load's options and leave the new ones open.
                Assert.True(first.IsClosed);
                Assert.False(((SessionOptions)sessionOption.GetValue(network)).IsClosed);
            }
        }

        [Fact]
        public void ThreadCountIsKeptPerConfigAndBelowOneIsRefused()
        {
            // Two configs show a value set on one does not appear on the other.
            InferenceConfig two = new InferenceConfig(), three = new InferenceConfig();
            two.SetConfig(EnumInferenceConfigKey.CPU_THREADS_NUM, "2", EnumDeviceType.CPU);
            three.SetConfig(EnumInferenceConfigKey.CPU_THREADS_NUM, "3", EnumDeviceType.CPU);
            Assert.Equal("2", two.GetConfig(EnumInferenceConfigKey.CPU_THREADS_NUM, EnumDeviceType.CPU));
            Assert.Equal("3", three.GetConfig(EnumInferenceConfigKey.CPU_THREADS_NUM, EnumDeviceType.CPU));

            // Zero is the refused value checked here.
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                new InferenceConfig().SetConfig(EnumInferenceConfigKey.CPU_THREADS_NUM, "0", EnumDeviceType.CPU));
        }
    }
}
