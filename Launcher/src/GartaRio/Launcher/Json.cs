using System.IO;
using System.Runtime.Serialization.Json;

namespace GartaRio.Launcher
{
    /// <summary>
    /// The data contracts as JSON. Read throws SerializationException on malformed input and gives
    /// null for the literal null; Write gives back the bytes that Read was given for anything
    /// Write produced.
    /// </summary>
    internal static class Json
    {
        internal static T Read<T>(byte[] data)
        {
            using (MemoryStream stream = new MemoryStream(data, false))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        internal static byte[] Write<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }
    }
}
