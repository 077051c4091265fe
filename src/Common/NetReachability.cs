using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Whether the machine has a working network interface, with an event raised whenever the
    /// interfaces or their addresses change. UserData is handed back to the event's handlers.
    /// </summary>
    public class NetReachability
    {
        public event EventHandler<NetReachabilityEventArgs> NetReachabilityEventHandler;

        public object UserData { get; private set; }

        public NetReachability()
            : this(null)
        {
        }

        public NetReachability(object userData)
        {
            UserData = userData;
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => raise();
            NetworkChange.NetworkAddressChanged += (sender, e) => raise();
        }

        /// <summary>
        /// True when an interface other than loopback and tunnels is up.
        /// </summary>
        public bool IsInternetAvailable
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                    n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
            }
        }

        private void raise()
        {
            EventHandler<NetReachabilityEventArgs> handler = NetReachabilityEventHandler;
            if (handler != null)
                handler(this, new NetReachabilityEventArgs(this));
        }
    }

    public class NetReachabilityEventArgs : EventArgs
    {
        public NetReachability NetworkInterfaces { get; private set; }

        public NetReachabilityEventArgs(NetReachability networkInterfaces)
        {
            NetworkInterfaces = networkInterfaces;
        }
    }
}
