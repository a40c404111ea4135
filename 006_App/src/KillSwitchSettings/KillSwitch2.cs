/*
 * Pairs two CustomScript entries stored under the JSON keys KillSwitchOn and KillSwitchOff; the
 * constructor creates both, so neither is null unless a setter assigns null.
 */
using CustomScripts;
using Newtonsoft.Json;

namespace KillSwitchSettings
{
    class KillSwitch2
    {
        /// <summary>
        /// KillSwitchOn reads and writes this field, while KillSwitchOff uses outgoingKillSwitch.
        /// </summary>
        private CustomScript incomingKillSwitch;
        private CustomScript outgoingKillSwitch;

        [JsonProperty("KillSwitchOn")]
        public CustomScript KillSwitchOn
        {
            get { return this.incomingKillSwitch; }
            set
            {
                this.incomingKillSwitch = value;
            }
        }
        [JsonProperty("KillSwitchOff")]
        public CustomScript KillSwitchOff
        {
            get { return this.outgoingKillSwitch; }
            set
            {
                this.outgoingKillSwitch = value;
            }
        }


        public KillSwitch2()
        {
            this.KillSwitchOn = new CustomScript();
            this.KillSwitchOff = new CustomScript();
        }
    }
}
