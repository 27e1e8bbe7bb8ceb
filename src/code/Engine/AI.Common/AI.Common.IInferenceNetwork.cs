using System;

namespace AI.Common
{
    /// <summary>
    /// Basic interface of neural network.
    /// </summary>
    public interface IInferenceNetwork : IDisposable
    {
        /// <summary>
        /// Gets the name of the neural network.
        /// </summary>
        string NetworkName { get; }
        /// <summary>
        /// Gets whether the neural network has been loaded.
        /// </summary>
        bool NetworkLoaded { get; }

        /// <summary>
        /// Loads network.
        /// </summary>
        /// <param name="device">The device to run the network.</param>
        /// <param name="netsDir">The directory containing the network file.</param>
        void LoadNetwork(InferenceConfig config, EnumDeviceType device, string netsDir);
        
        /// <summary>
        /// Processes the input image.
        /// </summary>
        /// <param name="image">The input image.</param>
        /// <returns>The result of the network.</returns>
        IDetectedObject[] Process(InferenceNetworkInputImage image);

        /// <summary>
        /// Clones instance of <see cref="IInferenceNetwork"/>.
        /// </summary>
        /// <returns>Instance of <see cref="IInferenceNetwork"/>.</returns>
        IInferenceNetwork Clone();
    }
}
