using System.Collections.Generic;
using System.IO;

namespace AI.Common.Tools
{
    /// <summary>
    /// Splits a combined model file into its models.
    /// </summary>
    public static class ModelFileHelper
    {
        /// <summary>
        /// Reads the models of a combined file: the count, then each model's length and bytes
        /// (32-bit little-endian integers).
        /// </summary>
        public static List<byte[]> DeserializeModelDatas(byte[] data)
        {
            List<byte[]> models = new List<byte[]>();
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int length = reader.ReadInt32();
                    models.Add(reader.ReadBytes(length));
                }
            }
            return models;
        }
    }
}
