/*
 * Describes a user's subscription as Newtonsoft.Json reads it: flags, default location, upgrade
 * action, plan, network list, survey URL and rating, with read-only booleans computed from the
 * flags list. Each flag property checks Flags for one exact, case-sensitive string, so
 * "trialEndsSoon" would not satisfy TrialEndsSoon. Only hasUsedProPlan holds state of its own, and
 * it defaults to true.
 */
using Locations;
using Models;
using Newtonsoft.Json;
using Plans;
using Ratings;
using System;
using System.Collections.Generic;
using Upgrades;

namespace Subscriptions
{
    class SubscriptionInfo
    {
        private List<String> _flags;
        private LocationInfo _defaultLocation;
        private UpgradeActionInfo _upgradeAction;
        private PlanInfo _plan;
        private List<NetworkEntry> _networkList;
        private String _surveyurl;
        private Rating _rating;
        private Boolean _hasUsedProPlan = true;

        /// <summary>
        /// Flags, Plan, UpgradeAction and Rating start as new objects, so flag checks and nested
        /// reads work before or without deserialization. DefaultLocation, NetworkList and SurveyUrl
        /// stay null until set.
        /// </summary>
        public SubscriptionInfo()
        {
            Flags = new List<String>();
            Plan = new PlanInfo();
            UpgradeAction = new UpgradeActionInfo();
            Rating = new Rating();
        }

        /// <summary>
        /// If null is assigned here, whether by code or from JSON, every flag property below throws
        /// a NullReferenceException.
        /// </summary>
        [JsonProperty("flags")]
        public List<String> Flags
        {
            get
            {
                return _flags;
            }

            set
            {
                _flags = value;
            }
        }

        [JsonProperty("defaultLocation")]
        public LocationInfo DefaultLocation
        {
            get
            {
                return _defaultLocation;
            }

            set
            {
                _defaultLocation = value;
            }
        }

        [JsonProperty("upgradeAction")]
        public UpgradeActionInfo UpgradeAction
        {
            get
            {
                return _upgradeAction;
            }

            set
            {
                _upgradeAction = value;
            }
        }

        [JsonProperty("plan")]
        public PlanInfo Plan
        {
            get
            {
                return _plan;
            }

            set
            {
                _plan = value;
            }
        }

        [JsonProperty("networkList")]
        public List<NetworkEntry> NetworkList
        {
            get
            {
                return _networkList;
            }

            set
            {
                _networkList = value;
            }
        }

        [JsonProperty("surveyUrl")]
        public String SurveyUrl
        {
            get
            {
                return _surveyurl;
            }

            set
            {
                _surveyurl = value;
            }
        }

        [JsonProperty("rating")]
        public Rating Rating
        {
            get
            {
                return _rating;
            }

            set
            {
                _rating = value;
            }
        }

        /// <summary>
        /// Like the other flag properties, this is computed on each read and ignored by JSON. It
        /// cannot be set directly, only by editing Flags.
        /// </summary>
        [JsonIgnore]
        public bool HasFlagA
        {
            get
            {
                return Flags.Contains("accountLimited");
            }
        }

        [JsonIgnore]
        public bool HasFlagB
        {
            get
            {
                return Flags.Contains("promoMonth");
            }
        }

        /// <summary>
        /// Each flag check is a linear search of the list, and duplicate entries in Flags change
        /// nothing.
        /// </summary>
        [JsonIgnore]
        public bool CanConnect
        {
            get
            {
                return Flags.Contains("userCanConnect");
            }
        }

        [JsonIgnore]
        public bool HasFlagC
        {
            get
            {
                return Flags.Contains("endTrialDay");
            }
        }

        [JsonIgnore]
        public bool HasFlagD
        {
            get
            {
                return Flags.Contains("specialOffer");
            }
        }

        [JsonIgnore]
        public bool isPaywallActive
        {
            get
            {
                return Flags.Contains("paywall");
            }
        }

        [JsonIgnore]
        public bool TrialEndsSoon
        {
            get
            {
                return Flags.Contains("TrialEndsSoon");
            }
        }

        /// <summary>
        /// With neither JsonIgnore nor JsonProperty, this is serialized under its own name,
        /// hasUsedProPlan. When the JSON omits it, the value stays at the true set by the field
        /// initializer.
        /// </summary>
        [JsonIgnore]
        public bool hasUsedProPlan
        {
            get
            {
                return _hasUsedProPlan;
            }

            set
            {
                _hasUsedProPlan = value;
            }
        }
    }
}
