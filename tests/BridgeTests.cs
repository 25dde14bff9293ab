using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Xunit;
using XPilotHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XPGuard.XPilotBridge.Tests
{
    /// Each test loads the plug-in into the stand-in client, with the user's application data in a
    /// new temporary folder, and runs on Avalonia's headless UI thread where the plug-in's timers fire.
    public sealed class BridgeTests : IDisposable
    {
        private readonly string _root = Directory.CreateTempSubdirectory().FullName;
        private readonly string _dir;
        private readonly Broker _broker = new Broker("1234567");

        public BridgeTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
            _dir = Path.Combine(_root, "XPGuard");
        }

        public void Dispose()
        {
            _broker.EndSession();   // stops the plug-in's pending ticks and retries
            Directory.Delete(_root, true);
        }

        /// A field of the status file, which must parse as JSON; true and false read "True" and "False".
        private string Field(string name) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(_dir, "xpilot.json"))).RootElement.GetProperty(name).ToString();

        private void Marker(string name, string text = "") => File.WriteAllText(Path.Combine(_dir, name), text);

        private bool MarkersLeft() => Directory.GetFiles(_dir, "xpilot-reload*").Length > 0;

        /// Polls until the status file shows connected; the plug-in's ticks are 3 s, retries 4 s.
        private async Task UntilConnected()
        {
            for (int i = 0; i < 200 && Field("connected") != "True"; i++) await Task.Delay(50);
            Assert.Equal("True", Field("connected"));
        }

        /// Loads the plug-in and connects as the user would.
        private async Task Connect(string callsign, string type)
        {
            Program.LoadPlugins(_broker);
            _broker.RequestConnect(callsign, type, "AB-CD");
            await UntilConnected();
        }

        /// The session drops with the go-ahead already there: the first tick acts on it.
        private async Task Reload()
        {
            _broker.Disconnect();
            await UntilConnected();
        }

        [AvaloniaFact]
        public void LoadDeletesOldMarkersAndWritesStatus()
        {
            Directory.CreateDirectory(_dir);
            Marker("xpilot-reload.json", "B738");
            Marker("xpilot-reload-B738.json");
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { Program.LoadPlugins(_broker); } finally { Console.SetOut(console); }

            Assert.False(MarkersLeft());
            Assert.Equal("getfiles+ readbytes+ readtext+", Field("io"));
            Assert.Contains("XPGuard Bridge loaded", output.ToString());
        }

        [AvaloniaFact]
        public async Task ConnectIsRecorded()
        {
            await Connect("ABC123", "B738");
            string[] fields = { "callsign", "cid", "type", "selcal", "observer", "canReconnect" };
            Assert.Equal("ABC123 1234567 B738 AB-CD False True", string.Join(" ", Array.ConvertAll(fields, Field)));
        }

        [AvaloniaFact]
        public async Task GoAheadOnALaterTickReconnectsTheSameSession()
        {
            await Connect("ABC123", "B738");
            _broker.Disconnect();
            Assert.Equal("False", Field("connected"));
            Marker("xpilot-reload.json");
            await UntilConnected();
            Assert.False(MarkersLeft());
            Assert.Equal("requested as ABC123/B738 (attempt 1)", Field("lastAttempt"));
            Assert.Equal("AB-CD", Field("selcal"));

            _broker.Disconnect();
            _broker.RequestConnectAsObserver("OBS1");
            await UntilConnected();
            Marker("xpilot-reload.json", "C172");   // an observer session reports no type
            await Reload();
            Assert.Equal("OBS1", Field("callsign"));
            Assert.Equal("True", Field("observer"));
        }

        [AvaloniaFact]
        public async Task TypeComesFromANamedMarkerElseFromTheGoAhead()
        {
            await Connect("ABC123", "B738");
            Marker("xpilot-reload.json", "B77W");
            Marker("xpilot-reload-A20N.json");
            await Reload();
            Assert.Equal("A20N", Field("type"));
            Assert.False(MarkersLeft());

            Marker("xpilot-reload.json", " A3\r\n21 \n");
            await Reload();
            Assert.Equal("A321", Field("type"));

            // Two named markers: neither name counts, and the empty go-ahead keeps the last type.
            Marker("xpilot-reload.json");
            Marker("xpilot-reload-A20N.json");
            Marker("xpilot-reload-B77W.json");
            await Reload();
            Assert.Equal("A321", Field("type"));
        }

        [AvaloniaFact]
        public async Task NoRequestWithoutCallsignOrType()
        {
            await Connect("", "B738");
            Marker("xpilot-reload.json");
            _broker.Disconnect();
            Assert.Equal("ignored: no previous session to restore", Field("lastResult"));

            _broker.RequestConnect("ABC123", "", "");
            await UntilConnected();
            Marker("xpilot-reload.json");
            _broker.Disconnect();
            Assert.StartsWith("refused: no aircraft type", Field("lastResult"));
            Assert.False(_broker.Connected);
        }

        [AvaloniaFact]
        public async Task SimNotReadyIsRetried()
        {
            await Connect("ABC123", "B738");
            _broker.SimReady = false;
            Marker("xpilot-reload.json");
            _broker.Disconnect();
            Assert.Equal("waiting for xPilot to see the sim again (attempt 1)", Field("lastResult"));
            _broker.SimReady = true;
            await UntilConnected();
            Assert.Equal("requested as ABC123/B738 (attempt 2)", Field("lastAttempt"));
        }

        [AvaloniaFact]
        public async Task SessionEndStopsReconnecting()
        {
            await Connect("ABC123", "B738");
            Marker("xpilot-reload.json");
            _broker.EndSession();
            Assert.False(MarkersLeft());
            Assert.Equal("False", Field("canReconnect"));

            Marker("xpilot-reload.json");
            _broker.Disconnect();   // with the marker there, a live plug-in would ask at once
            Assert.False(_broker.Connected);

            // A retry queued before the session ended is not sent once the sim is ready.
            await Connect("ABC123", "B738");
            _broker.SimReady = false;
            Marker("xpilot-reload.json");
            _broker.Disconnect();
            _broker.EndSession();
            _broker.SimReady = true;
            await Task.Delay(4500);
            Assert.False(_broker.Connected);
        }

        [AvaloniaFact]
        public async Task QuotesAndBackslashesAreDroppedFromTheStatus()
        {
            await Connect("AB\"C\\1", "B738");
            Assert.Equal("ABC1", Field("callsign"));
        }
    }
}
