/*
 * Converts DataContract objects to and from UTF-8 JSON text for Config's load and save.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Pioneer.Launcher
{
    public static class Json
    {
        public static T Read<T>(string text) where T : class
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            {
                var ser = new DataContractJsonSerializer(typeof(T));
                // Returns null when the result is not a T; malformed input throws
                // SerializationException.
                return ser.ReadObject(ms) as T;
            }
        }

        public static string Write<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                // The writer does not own the stream and indents with two spaces; disposing it
                // before ToArray flushes its buffered output.
                using (var w = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, false, true, "  "))
                {
                    var ser = new DataContractJsonSerializer(typeof(T));
                    ser.WriteObject(w, value);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }
}
