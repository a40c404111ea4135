/*
 * Newtonsoft.Json helpers that route every file, string and byte form through SerializeToStream or
 * DeserializeFromStream. The string and byte variants wrap a MemoryStream, and the string forms
 * convert with UTF-8. Each call builds its own JsonSerializer, so nothing is shared between calls.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Calmedor.Common
{
    public static class JsonHelpers
    {
        public static void SerializeToFile(object o, string path)
        {
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }

            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // FileMode.Create truncates an existing file before writing.
            using (var stream = new FileStream(path, FileMode.Create))
            {
                SerializeToStream(o, stream);
            }
        }

        public static void SerializeToStream(object o, Stream s)
        {
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }

            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            var serializer = new JsonSerializer();

            // Disposing the StreamWriter also closes the caller's stream, so the stream cannot be
            // reused afterwards; StreamWriter writes UTF-8 by default, which SerializeToString
            // relies on when decoding.
            using (var streamWriter = new StreamWriter(s))
            using (var textWriter = new JsonTextWriter(streamWriter))
            {
                serializer.Serialize(textWriter, o);
            }
        }

        public static T DeserializeFromFile<T>(string path, JsonConverterCollection converters = null)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }
            
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return DeserializeFromStream<T>(stream, converters);
            }
        }

        public static T DeserializeFromStream<T>(Stream s, JsonConverterCollection converters = null)
        {
            if (s == null)
            {
                throw new ArgumentNullException("s");
            }

            var serializer = new JsonSerializer();
            
            // Converters are copied into the fresh serializer; a null collection means only the
            // default conversions are used.
            if (converters != null) 
            {
                foreach (var converter in converters)
                {
                    serializer.Converters.Add(converter);
                }
            }
            
            // Disposing the reader closes the passed stream as well.
            using (var sr = new StreamReader(s))
            using (var tr = new JsonTextReader(sr))
            {
                return serializer.Deserialize<T>(tr);
            }
        }

        public static T DeserializeFromString<T>(string str)
        {
            // A null string makes GetBytes throw ArgumentNullException.
            return DeserializeFromBytes<T>(Encoding.UTF8.GetBytes(str));
        }

        public static T DeserializeFromBytes<T>(byte[] o)
        {
            // Only this path and DeserializeFromString reach DeserializeFromStream without
            // converters.
            using (var ms = new MemoryStream(o))
            {
                return DeserializeFromStream<T>(ms);
            }
        }

        public static string SerializeToString(object o)
        {
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }

            return Encoding.UTF8.GetString(SerializeToBytes(o));
        }

        public static byte[] SerializeToBytes(object o)
        {
            if (o == null)
            {
                throw new ArgumentNullException("o");
            }

            using (var ms = new MemoryStream())
            {
                SerializeToStream(o, ms);

                // ToArray still works after SerializeToStream has closed the MemoryStream, which
                // is why the bytes are read here rather than through the stream.
                return ms.ToArray();
            }
        }
    }
}
