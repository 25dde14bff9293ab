// Stand-in for the plugin SDK that ships inside the pilot client, which can't be had here.
// It holds only the members that src/Bridge.cs uses; the client's side lives in stubs/XPilotHost.
using System;
using Vatsim.Xpilot.PluginSdk.Events;

namespace Vatsim.Xpilot.PluginSdk
{
    /// A plug-in: the client creates it and hands it the broker.
    public interface IPlugin
    {
        string Name { get; }
        void Initialize(IBroker broker);
    }

    /// The client's side: its network events and the requests a plug-in may make.
    public interface IBroker
    {
        event EventHandler<NetworkConnectedEventArgs>? NetworkConnected;
        event EventHandler? NetworkDisconnected;
        event EventHandler? SessionEnded;

        void PostDebugMessage(string message);
        void RequestConnect(string callsign, string typeCode, string selcal);
        void RequestConnectAsObserver(string callsign);
    }
}

namespace Vatsim.Xpilot.PluginSdk.Events
{
    /// The session the client has just connected.
    public sealed class NetworkConnectedEventArgs(string cid, string callsign, string typeCode, string selcalCode, bool observerMode) : EventArgs
    {
        public string Cid => cid;
        public string Callsign => callsign;
        public string TypeCode => typeCode;
        public string SelcalCode => selcalCode;
        public bool ObserverMode => observerMode;
    }
}

namespace Vatsim.Xpilot.PluginSdk.Exceptions
{
    /// A connect request while the simulator is not ready.
    public sealed class SimNotReadyException() : Exception("The simulator is not ready.");

    /// A connect request while a session is already connected.
    public sealed class AlreadyConnectedException() : Exception("Already connected.");
}
