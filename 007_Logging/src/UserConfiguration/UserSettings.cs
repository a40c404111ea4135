/*
 * Holds a user name and application data folder, mapped to the JSON keys "User" and
 * "AppDataFolder" through Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace UserConfiguration {
    internal class UserSettings {
        [Newtonsoft.Json.JsonProperty("User")]
        public string User { get; set; }

        [Newtonsoft.Json.JsonProperty("AppDataFolder")]
        public string AppDataFolder { get; set; }

        public UserSettings() {

        }
    }
}
