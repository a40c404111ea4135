/*
 * Maps a server details reply from JSON, bundling a default location, upgrade checkout links, plan
 * expiry, a network list, a survey URL and a rating form with a list of flag strings. Each
 * JsonIgnore flag property is recomputed on every read by checking whether Flags contains a string
 * looked up by numeric id in the string resources. None of the computed values are written back to
 * JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using Calmedor.Common;

namespace App.Servers
{
    class ServerDetails
    {
        /// <summary>
        /// Every flag property calls Contains on this list, so it must be non-null before any of
        /// them is read; an absent "flags" key leaves it null.
        /// </summary>
        [JsonProperty("flags")]
        public List<string> Flags { get; set; }

        [JsonProperty("defaultLocation")]
        public ServerConfig DefaultLocation { get; set; }

        [JsonProperty("upgradeAction")]
        public App.Upgrades.UpgradeOptions UpgradeAction { get; set; }

        [JsonProperty("plan")]
        public r0EPCfCJbTLFiNNnXfa.ExpirationInfo Plan { get; set; }

        [JsonProperty("networkList")]
        public List<App.Sharing.LinkInfo> NetworkList { get; set; }

        [JsonProperty("surveyUrl")]
        public string SurveyUrl { get; set; }

        [JsonProperty("rating")]
        public App.Feedback.ReviewForm Rating { get; set; }

        [JsonIgnore]
        public bool HasPrimaryFlag => Flags.Contains(ResourceLoader.StringResources.GetString(28506));

        [JsonIgnore]
        public bool HasSecondaryFlag => Flags.Contains(ResourceLoader.StringResources.GetString(28546));

        [JsonIgnore]
        public bool CanConnect => Flags.Contains(ResourceLoader.StringResources.GetString(28580));

        [JsonIgnore]
        public bool HasTertiaryFlag => Flags.Contains(ResourceLoader.StringResources.GetString(28604));

        [JsonIgnore]
        public bool HasQuaternaryFlag => Flags.Contains(ResourceLoader.StringResources.GetString(28628));

        [JsonIgnore]
        public bool HasQuinaryFlag => Flags.Contains(ResourceLoader.StringResources.GetString(28660));

        [JsonIgnore]
        public bool TrialEndsSoon => Flags.Contains(ResourceLoader.StringResources.GetString(28694));

        [JsonIgnore]
        public bool HasSenaryFlag => Flags.Contains(ResourceLoader.StringResources.GetString(28726));

        [JsonIgnore]
        public bool CanUseMultihop => Flags.Contains(ResourceLoader.StringResources.GetString(28764));

        /// <summary>
        /// Needs both the flag and Windows 8 or later, so on older Windows it is false even when
        /// the flag is present.
        /// </summary>
        [JsonIgnore]
        public bool CanUseFastProxy => Flags.Contains(ResourceLoader.StringResources.GetString(28796)) && OSVersionHelper.IsWindows8OrGreater;

        /// <summary>
        /// True when either lab feature is available, so it inherits the Windows version check from
        /// CanUseFastProxy.
        /// </summary>
        [JsonIgnore]
        public bool ThereAreLabFeatures => CanUseMultihop || CanUseFastProxy;

        /// <summary>
        /// Never filled from JSON; it stays false until code sets it.
        /// </summary>
        [JsonIgnore]
        public bool SurveyCompleted { get; set; }
    }
}
