using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Configuration
{
    /// <summary>
    /// Where the bytes of a binary setting come from: a file beside the program (File), the setting's own
    /// Base64 text (Embedded), or a file in the machine-wide application data folder (LocalMachine).
    /// </summary>
    public enum From
    {
        File,
        Embedded,
        LocalMachine
    }

    /// <summary>
    /// The programs' fixed settings, read once from GlobalConfig.json, which ships beside each executable.
    /// </summary>
    public static class GlobalConfig
    {
        public const string FileName = "GlobalConfig.json";

        private static readonly Lazy<JObject> Values = new Lazy<JObject>(
            () => JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName))));

        public static string Get(string key)
        {
            return Get<string>(key);
        }

        /// <summary>
        /// A key the file lacks throws KeyNotFoundException.
        /// </summary>
        public static T Get<T>(string key)
        {
            var token = Values.Value[key];
            if (token == null)
                throw new KeyNotFoundException(FileName + " has no key " + key);
            return token.ToObject<T>();
        }

        public static byte[] Get(string key, From from)
        {
            var value = Get(key);
            switch (from)
            {
                case From.Embedded:
                    return Convert.FromBase64String(value);
                case From.LocalMachine:
                    return File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), value));
                default:
                    return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value));
            }
        }
    }
}
