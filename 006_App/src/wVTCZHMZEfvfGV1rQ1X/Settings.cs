/*
 * Deserializes a settings payload from JSON and exposes feature switches as read-only booleans
 * computed from the Flags list. Each flag property tests whether one string from qoHncRmNvC is in
 * the list, so it reflects Flags at the moment it is read. LabFeaturesActive is ignored by JSON
 * and starts as true.
 */
using gr2gKmM9Tl1LtepFhBI;
using Newtonsoft.Json;
using System.Collections.Generic;
using tl6KZTLlhgcHtaHVrHo;
using tuQAsZa0PegF81CloLr;
using UEAfcTLuQSv2hUcQJbk;
using zWOZBgM8StvNsI4jB62;

namespace wVTCZHMZEfvfGV1rQ1X
{
    internal class Settings
    {
        [JsonProperty("flags")]
        public List<string> Flags { get; set; } = new List<string>();

        [JsonProperty("defaultLocation")]
        public LocationType DefaultLocation { get; set; }

        [JsonProperty("upgradeAction")]
        public UpgradeActionInfo UpgradeAction { get; set; } = new UpgradeActionInfo();

        [JsonProperty("plan")]
        public PlanInfo Plan { get; set; } = new PlanInfo();

        /// <summary>
        /// Has no initializer, so it stays null when networkList is missing.
        /// </summary>
        [JsonProperty("networkList")]
        public List<NetworkInfo2> NetworkList { get; set; }

        [JsonProperty("surveyUrl")]
        public string SurveyUrl { get; set; }

        [JsonProperty("rating")]
        public RatingInfo Rating { get; set; } = new RatingInfo();

        [JsonIgnore]
        public bool HasFirstFlag => this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28548));

        [JsonIgnore]
        public bool HasSecondFlag => this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28588));

        [JsonIgnore]
        public bool CanConnect => this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28622));

        [JsonIgnore]
        public bool HasThirdFlag => this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28646));

        [JsonIgnore]
        public bool HasFourthFlag => this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28670));

        [JsonIgnore]
        public bool HasFifthFlag => this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28702));

        [JsonIgnore]
        public bool TrialEndsSoon => this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28736));

        [JsonIgnore]
        public bool HasSixthFlag => this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28768));

        [JsonIgnore]
        public bool CanUseMultihop => this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28806));

        [JsonIgnore]
        public bool CanUseFastProxy
        {
            get
            {
                // Needs both the flag and Windows 8 or later. If either is missing the result is
                // false, and the OS check is skipped when the flag is absent.
                if (!this.Flags.Contains(ResourceHost.ResourceStrings.qoHncRmNvC(28838)))
                    return false;
                return Calmedor.Common.OSVersionHelper.IsWindows8OrGreater;
            }
        }

        [JsonIgnore]
        public bool ThereAreLabFeatures => this.CanUseMultihop || this.CanUseFastProxy;

        [JsonIgnore]
        public bool LabFeaturesActive { get; set; } = true;
    }
}
