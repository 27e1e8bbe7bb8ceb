using System;
using System.Collections.Generic;

namespace AI.Common
{
    /// <summary>
    /// Available keys for configuring the inference network.
    /// </summary>
    public enum EnumInferenceConfigKey
    {
        /// <summary>
        /// The number of threads to be used for operations on the CPU. Defaults to 1.
        /// </summary>
        CPU_THREADS_NUM,
    }

    /// <summary>
    /// Available devices for network intelligent algorithm.
    /// </summary>
    public enum EnumDeviceType
    {
        /// <summary>
        /// Can run the intelligent algorithms on CPU.
        /// </summary>
        CPU
    }

    /// <summary>
    /// Configuration for the inference network.
    /// </summary>
    public class InferenceConfig
    {
        /// <summary>
        /// Entries are applied one by one. If one throws, the entries already applied stay set.
        /// Keys with no case are skipped silently.
        /// </summary>
        public void SetConfig(Dictionary<EnumInferenceConfigKey, string> config, EnumDeviceType device)
        {
            foreach (var key in config.Keys)
            {
                SetConfig(key, config[key], device);
            }
        }
        public void SetConfig(EnumInferenceConfigKey configKey, string configValue, EnumDeviceType device)
        {
            switch (configKey)
            {
                case EnumInferenceConfigKey.CPU_THREADS_NUM:
                    if (device != EnumDeviceType.CPU)
                    {
                        throw new ArgumentOutOfRangeException("device", "Unexpected device type:"
                            + device.ToString() + "for configKey:" + configKey.ToString() + ".");
                    }
                    // A non-numeric string makes Convert.ToInt32 throw FormatException. A null
                    // string converts to 0, which the check below rejects.
                    int threadNum = Convert.ToInt32(configValue);
                    if (threadNum < 1)
                    {
                        throw new ArgumentOutOfRangeException("configValue", "Unexpected configValue:" + configValue + "for configKey:" + configKey.ToString() + ".");
                    }
                    _CPU_ThreadNum = threadNum;
                    break;
                // Unknown keys are ignored here, while GetConfig throws for the same keys.
                default:
                    break;
            }
        }

        public string GetConfig(EnumInferenceConfigKey configKey, EnumDeviceType device)
        {
            switch (configKey)
            {
                case EnumInferenceConfigKey.CPU_THREADS_NUM:
                    if (device != EnumDeviceType.CPU)
                    {
                        throw new ArgumentOutOfRangeException("device", "Unexpected device type:"
                            + device.ToString() + "for configKey:" + configKey.ToString() + ".");
                    }
                    // The field is volatile, so a value set on one thread is seen by reads on
                    // another.
                    return _CPU_ThreadNum.ToString();
                default:
                    throw new ArgumentOutOfRangeException("configKey",
                            "Unexpected configKey:" + configKey.ToString() + ".");
            }
        }

        /// <summary>
        /// CPU run thread number. Default vaule is 1.
        /// </summary>
        private volatile int _CPU_ThreadNum = 1;
    }
}
