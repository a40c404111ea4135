/*
 * Event argument that carries a single WifiInfo value through a plain settable property.
 */
using System;
using Calmedor.ComLib;

namespace App.Servers.Events
{
    internal class WifiChangedEventArgs : EventArgs
    {
        private WifiInfo wifiInfo;

        public WifiInfo WifiInfo
        {
            get { return wifiInfo; }
            set { wifiInfo = value; }
        }
    }
}
