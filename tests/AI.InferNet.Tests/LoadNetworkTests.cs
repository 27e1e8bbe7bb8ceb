using System;
using System.IO;
using AI.Common;
using Xunit;

namespace AI.InferNet.Tests
{
    public class LoadNetworkTests : IDisposable
    {
        private readonly string _netsDir = Directory.CreateTempSubdirectory("infernet").FullName;

        public void Dispose()
        {
            Directory.Delete(_netsDir, true);
        }

        [Fact]
        public void MissingModelFileLogsErrorAndThrows()
        {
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
            Assert.Contains("[ERROR] InferenceNetworkUtils.Failed to load network:", log.ToString());
            Assert.Contains("AI.InferNet.Belvaza.Organ.BreastGlandSeg.emd", log.ToString());
        }

        [Fact]
        public void ModelFileWithAnotherHashIsRefused()
        {
            IInferenceNetwork[] networks = { new Belvaza.Organ.BreastGlandSeg(), new Belvaza.Thyroid.Lesions(), new Belvaza.Liver.Lesions() };
            foreach (IInferenceNetwork network in networks)
            {
                File.WriteAllBytes(Path.Combine(_netsDir, network.NetworkName), new byte[] { 1, 2, 3 });
                Assert.Throws<ArgumentException>(() => network.LoadNetwork(new InferenceConfig(), EnumDeviceType.CPU, _netsDir));
                Assert.False(network.NetworkLoaded);
            }
        }

        [Fact]
        public void WithoutFolderTheNameIsTakenAsPath()
        {
            var network = new Belvaza.Organ.CarotidArterySeg();
            string path = Path.Combine(Directory.GetCurrentDirectory(), network.NetworkName);
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            try
            {
                Assert.Throws<ArgumentException>(() => network.LoadNetwork(new InferenceConfig(), EnumDeviceType.CPU, Path.Combine(_netsDir, "none")));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ThreadCountBelowOneIsRefused()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                new InferenceConfig().SetConfig(EnumInferenceConfigKey.CPU_THREADS_NUM, "0", EnumDeviceType.CPU));
        }
    }
}
