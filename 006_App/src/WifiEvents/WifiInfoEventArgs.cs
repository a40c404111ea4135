/*
 * Event arguments that carry one WifiInfo value, settable after construction, to event handlers.
 */
using System;
using Newtonsoft.Json;
using Calmedor.Common;
using Newtonsoft.Json.Linq;
using Calmedor.Common.Logging;

namespace WifiEvents
{
    internal class WifiInfoEventArgs : EventArgs
    {
        public Calmedor.ComLib.WifiInfo WifiInfo
        {
            get;
            set;
        }
    }
}
