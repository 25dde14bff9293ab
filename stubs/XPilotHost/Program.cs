// Stand-in for the pilot client, which can't be had here: it loads the plug-in, hands it a broker,
// raises the network events that typed commands ask for and answers connect requests, all on an
// Avalonia UI thread (the headless platform) as the client does. There is no network and no sim.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Vatsim.Xpilot.PluginSdk;
using Vatsim.Xpilot.PluginSdk.Events;
using Vatsim.Xpilot.PluginSdk.Exceptions;

namespace XPilotHost
{
    /// The client's broker: whether the sim is ready and whether a session is connected.
    public sealed class Broker : IBroker
    {
        private readonly string _cid;

        public Broker(string cid) { _cid = cid; }

        public bool SimReady { get; set; } = true;
        public bool Connected { get; private set; }

        public event EventHandler<NetworkConnectedEventArgs>? NetworkConnected;
        public event EventHandler? NetworkDisconnected;
        public event EventHandler? SessionEnded;

        public void PostDebugMessage(string message) => Console.WriteLine("debug: " + message);

        public void RequestConnect(string callsign, string typeCode, string selcal) =>
            Connect(callsign, typeCode, selcal, false);

        public void RequestConnectAsObserver(string callsign) => Connect(callsign, "", "", true);

        private void Connect(string callsign, string typeCode, string selcal, bool observer)
        {
            Console.Write("connect request: " + callsign + " " + typeCode + " " + selcal + (observer ? " (observer)" : "") + " -> ");
            if (Connected)
            {
                Console.WriteLine("refused: already connected");
                throw new AlreadyConnectedException();
            }
            if (!SimReady)
            {
                Console.WriteLine("refused: the sim is not ready");
                throw new SimNotReadyException();
            }
            Connected = true;
            Console.WriteLine("connected");
            // Raised later on the UI thread, as a real connection arrives after the request returns.
            var e = new NetworkConnectedEventArgs(_cid, callsign, typeCode, selcal, observer);
            Dispatcher.UIThread.Post(() => NetworkConnected?.Invoke(this, e));
        }

        /// The network session drops, as it does for a scenery reload.
        public void Disconnect()
        {
            Connected = false;
            NetworkDisconnected?.Invoke(this, EventArgs.Empty);
        }

        public void EndSession() => SessionEnded?.Invoke(this, EventArgs.Empty);
    }

    public static class Program
    {
        private const string Commands =
            "commands: connect CALLSIGN [TYPE] [SELCAL] | observer CALLSIGN | disconnect | sim off | sim on | quit";

        public static void Main(string[] args)
        {
            AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();
            var broker = new Broker(args.Length > 0 ? args[0] : "");
            foreach (var plugin in LoadPlugins(broker)) Console.WriteLine("loaded plug-in: " + plugin.Name);
            Console.WriteLine(Commands);

            // Standard input is read on its own thread; each command runs on the UI thread.
            var quit = new CancellationTokenSource();
            var reader = new Thread(delegate()
            {
                string? line;
                while ((line = Console.ReadLine()) != null)
                {
                    string command = line;
                    Dispatcher.UIThread.Post(() => Run(broker, command, quit));
                }
                Dispatcher.UIThread.Post(() => Run(broker, "quit", quit));
            });
            reader.IsBackground = true;
            reader.Start();
            Dispatcher.UIThread.MainLoop(quit.Token);
        }

        /// Creates each public, non-abstract IPlugin class in the plug-in's assembly and initializes it.
        public static List<IPlugin> LoadPlugins(IBroker broker)
        {
            var plugins = new List<IPlugin>();
            foreach (var t in Assembly.Load("XPGuard.XPilotBridge").GetExportedTypes())
            {
                if (t.IsAbstract || !typeof(IPlugin).IsAssignableFrom(t)) continue;
                var plugin = (IPlugin)Activator.CreateInstance(t)!;
                plugin.Initialize(broker);
                plugins.Add(plugin);
            }
            return plugins;
        }

        private static void Run(Broker broker, string line, CancellationTokenSource quit)
        {
            if (quit.IsCancellationRequested) return;
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string Arg(int i) => w.Length > i ? w[i] : "";
            try
            {
                switch (Arg(0) + (Arg(0) == "sim" ? " " + Arg(1) : ""))
                {
                    case "connect" when w.Length > 1: broker.RequestConnect(w[1], Arg(2), Arg(3)); break;
                    case "observer" when w.Length > 1: broker.RequestConnectAsObserver(w[1]); break;
                    case "disconnect": Console.WriteLine("disconnected"); broker.Disconnect(); break;
                    case "sim off": broker.SimReady = false; Console.WriteLine("sim not ready"); break;
                    case "sim on": broker.SimReady = true; Console.WriteLine("sim ready"); break;
                    case "quit": broker.EndSession(); quit.Cancel(); break;
                    default: Console.WriteLine(Commands); break;
                }
            }
            catch (SimNotReadyException) { }
            catch (AlreadyConnectedException) { }
        }
    }
}
