/*
 * Static helpers that convert objects to and from JSON with Newtonsoft.Json. Every file, string
 * and byte path funnels into one stream serializer and one stream deserializer. Text is UTF-8 both
 * ways, so a string from SerializeToString reads back through DeserializeFromString. Both stream
 * methods dispose the stream they are given, so callers cannot reuse it afterwards.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Calmedor.Common
{
    public abstract class JsonHelper
    {
        // SERIALIZE

        public static void SerializeToFile(object obj, string path)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            if (path == null)
                throw new ArgumentNullException("path");

            // FileMode.Create truncates an existing file, so the old content is replaced rather
            // than merged.
            using (FileStream fileStream = new FileStream(path, FileMode.Create))
                SerializeToStream(obj, fileStream);
        }

        public static void SerializeToStream(object obj, Stream stream)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            if (stream == null)
                throw new ArgumentNullException("stream");

            JsonSerializer serializer = new JsonSerializer();

            // Disposing the StreamWriter flushes the JSON and also closes the caller's stream. The
            // writer's default encoding is UTF-8 without a byte-order mark.
            using (StreamWriter streamWriter = new StreamWriter(stream))
            using (JsonTextWriter jsonTextWriter = new JsonTextWriter(streamWriter))
                serializer.Serialize(jsonTextWriter, obj);
        }

        // DESERIALIZE

        public static T DeserializeFromFile<T>(string path, JsonConverterCollection converters = null)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            // The file stream already holds the complete content, so no buffering is requested.
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                return DeserializeFromStream<T>(fileStream, false, converters);
        }

        public static T DeserializeFromStream<T>(Stream stream, bool waitForStream = false, JsonConverterCollection converters = null)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            JsonSerializer jsonSerializer = new JsonSerializer();

            // Converters are added in the collection's order, after any the serializer has by
            // default.
            if (converters != null)
            {
                foreach (JsonConverter converter in converters)
                    jsonSerializer.Converters.Add(converter);
            }

            // Disposing the reader also closes the given stream.
            using (StreamReader streamReader = new StreamReader(stream))
            {
                TextReader textReader;

                // Reads the whole stream into a string first, so parsing starts only once the
                // stream has ended, at the cost of holding all the text in memory.
                if (waitForStream)
                    textReader = new StringReader(streamReader.ReadToEnd()); // Wait for the response stream to finish - disables deserialize stream.
                else
                    textReader = streamReader;

                using (JsonTextReader jsonTextReader = new JsonTextReader(textReader))
                    return jsonSerializer.Deserialize<T>(jsonTextReader);
            }
        }

        public static T DeserializeFromString<T>(string str)
        {
            // A null string makes the UTF-8 encoder throw ArgumentNullException before any
            // parsing.
            return DeserializeFromBytes<T>(System.Text.Encoding.UTF8.GetBytes(str));
        }

        public static T DeserializeFromBytes<T>(byte[] bytes)
        {
            using (MemoryStream memoryStream = new MemoryStream(bytes))
                return DeserializeFromStream<T>(memoryStream);
        }

        // TO STRING/BYTES

        public static string SerializeToString(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            return System.Text.Encoding.UTF8.GetString(SerializeToBytes(obj));
        }

        public static byte[] SerializeToBytes(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            using (MemoryStream memoryStream = new MemoryStream())
            {
                SerializeToStream(obj, memoryStream);
                // ToArray still returns the written bytes even though SerializeToStream has
                // already closed this MemoryStream.
                return memoryStream.ToArray();
            }
        }
    }
}
