using System;
using System.IO;
using Avalonia.Threading;
using Vatsim.Xpilot.PluginSdk;
using Vatsim.Xpilot.PluginSdk.Events;
using Vatsim.Xpilot.PluginSdk.Exceptions;

namespace XPGuard.XPilotBridge
{
    /// Re-connects xPilot after XPGuard reloads the scenery.
    ///
    /// The sequence is: xPilot reports DISCONNECTED, XPGuard leaves a go-ahead
    /// marker once it has finished, and this plugin then requests a new session
    /// with the callsign, type and SELCAL remembered from the previous one.
    /// The current state is written to a status file for XPGuard to read.
    public sealed class Bridge : IPlugin
    {
        private IBroker? _broker;
        private volatile bool _stopped;

        private bool _connected;
        private string _cid = "", _callsign = "", _typeCode = "", _selcal = "";
        private bool _observer;
        private bool _haveSession;
        private string _lastResult = "";
        private string _io = "";
        private string _lastAttempt = "";
        private string _goType = "";

        public string Name => "XPGuard Bridge";

        private static string Dir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XPGuard");
        static string StatusPath => Path.Combine(Dir, "xpilot.json");
        static string ReloadPath => Path.Combine(Dir, "xpilot-reload.json");

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, written as "ts".
        /// </summary>
        private static long NowMs() => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

        public void Initialize(IBroker broker)
        {
            _broker = broker;

            broker.NetworkConnected    += OnNetworkConnected;
            broker.NetworkDisconnected += OnNetworkDisconnected;
            broker.SessionEnded        += OnSessionEnded;

            // A marker left from an earlier run must not trigger a reconnect in this one.
            try { TryDelete(ReloadPath); } catch { }   // never leave a stale signal
            try { CleanNamedMarkers(); } catch { }

            // This first write also creates the status file that ProbeReadBytes and ProbeReadText
            // read.
            try { Write(); } catch { }

            try { ProbeIo(); } catch { }               // which file calls work

            try { Write(); } catch { }                 // again, so the io= value is recorded

            Debug(Name + " loaded. io=" + _io);
        }

        private void Debug(string msg)
        {
            try { _broker?.PostDebugMessage("XPGuard: " + msg); } catch { }
        }

        private void OnNetworkConnected(object? sender, NetworkConnectedEventArgs e)
        {
            _connected   = true;
            _cid         = e.Cid ?? "";
            _callsign    = e.Callsign ?? "";
            _typeCode    = e.TypeCode ?? "";
            _selcal      = e.SelcalCode ?? "";
            _observer    = e.ObserverMode;
            // A restore is only possible when a callsign came through. An empty callsign means
            // there is nothing to reconnect as.
            _haveSession = _callsign.Length > 0;
            _lastResult  = "";
            Write();
        }

        private void OnNetworkDisconnected(object? sender, EventArgs e)
        {
            _connected = false;
            Write();
            // No reconnect here: XPGuard has not necessarily finished reloading yet,
            // so wait for its go-ahead instead.
            WatchForGo(1);
        }

        private void OnSessionEnded(object? sender, EventArgs e)
        {
            _connected   = false;
            // Cleared so a go-ahead arriving after this point is ignored rather than acted on.
            _haveSession = false;          // nothing to bring back
            // Pending timers check this flag and stop at their next tick.
            _stopped     = true;
            Write();
            TryDelete(ReloadPath);         // nobody will read it now, and a later session must not see it
            if (_broker is not null)
            {
                _broker.NetworkConnected    -= OnNetworkConnected;
                _broker.NetworkDisconnected -= OnNetworkDisconnected;
                _broker.SessionEnded        -= OnSessionEnded;
            }
        }

        /// Wait for XPGuard's go-ahead, then reconnect. Checks on a timer and
        /// acts only on an explicit signal.
        private void WatchForGo(int n)
        {
            // Stops when the session has ended or xPilot is connected again. Past tick 70, at 3000
            // ms apart, that is about 210 s.
            if (_stopped || _connected || n > 70) return;   // ~3.5 min, then give up quietly
            _lastResult = "watching for the go-ahead (tick " + n + ")";
            // Writes happen on ticks 1, 10, 20, … 70, so the status file is rewritten at most
            // eight times per watch.
            if (n == 1 || n % 10 == 0) Write();             // not every tick - it is a write

            bool go = false;
            try { go = FoundGo(); } catch { }
            if (go)
            {
                // A type carried by the go-ahead takes precedence over the one
                // captured when xPilot last connected.
                if (_goType.Length > 0) _typeCode = _goType;
                // The marker is removed before reconnecting, so a later disconnect waits for a
                // fresh go-ahead instead of acting on this one.
                TryDelete(ReloadPath);
                if (!_haveSession)
                {
                    _lastResult = "ignored: no previous session to restore";
                    Write();
                    return;
                }
                // xPilot discards a connect with no aircraft type.
                if (_typeCode.Length == 0)
                {
                    _lastResult = "refused: no aircraft type (io=" + _io + ") - xPilot discards a typeless connect";
                    Debug("not reconnecting: no aircraft type came through. io=" + _io);
                    Write();
                    return;
                }
                Attempt(1);
                return;
            }
            // Each tick schedules the next one. The chain ends only through one of the returns
            // above.
            if (!Schedule(3000, () => WatchForGo(n + 1)))
            {
                _lastResult = "cannot wait: this xPilot build offers no way to run code later";
                Write();
            }
        }

        /// Runs an action later: tries the Avalonia dispatcher first, then a task,
        /// then a background thread.
        private bool Schedule(int ms, Action a)
        {
            // Returns false only when all three ways throw. With the dispatcher the action runs on
            // the UI thread; otherwise it runs on a pool or background thread.
            try { if (ViaDispatcher(ms, a)) return true; } catch { }
            try { if (ViaTask(ms, a))       return true; } catch { }
            try { if (ViaThread(ms, a))     return true; } catch { }
            return false;
        }
        private static bool ViaDispatcher(int ms, Action a)
        {
            Avalonia.Threading.DispatcherTimer.RunOnce(a, TimeSpan.FromMilliseconds(ms));
            return true;
        }
        private static bool ViaTask(int ms, Action a)
        {
            System.Threading.Tasks.Task.Delay(ms).ContinueWith(_ => a());
            return true;
        }
        private static bool ViaThread(int ms, Action a)
        {
            var th = new System.Threading.Thread(delegate()
            {
                System.Threading.Thread.Sleep(ms);
                a();
            });
            // A background thread does not keep the process alive if it exits during the wait.
            th.IsBackground = true;
            th.Start();
            return true;
        }

        private void Attempt(int n)
        {
            // At most five attempts, 4000 ms apart, so the last one is about 16 s after the first,
            // and none once the session has ended.
            if (_stopped || _connected || n > 5) return;
            try
            {
                if (_observer) _broker!.RequestConnectAsObserver(_callsign);
                else           _broker!.RequestConnect(_callsign, _typeCode, _selcal);
                _lastResult  = "reconnect requested as " + _callsign + " (attempt " + n + ")";
                _lastAttempt = "requested as " + _callsign + "/" + _typeCode + " (attempt " + n + ")";
                Debug("reconnecting as " + _callsign + " after XPGuard's scenery reload");
                Write();
                return;
            }
            catch (SimNotReadyException)
            {
                // The sim can look not ready for a while after the reload.
                _lastResult = "waiting for xPilot to see the sim again (attempt " + n + ")";
            }
            catch (AlreadyConnectedException)
            {
                _lastResult = "already connected";
                Write();
                return;
            }
            catch (Exception)
            {
                // Any other refusal is retried like a not-ready sim, within the same five-attempt
                // limit.
                _lastResult = "refused by xPilot (attempt " + n + ")";
            }

            // The reason for this attempt is recorded before the retry is queued.
            Write();
            if (!Schedule(4000, () => Attempt(n + 1)))
            {
                _lastResult = "cannot schedule a retry";
                Write();
            }
        }

        /// <summary>
        /// Backslashes and double quotes are dropped, not escaped, so a value can never close its
        /// JSON string early. Other characters pass through unchanged.
        /// </summary>
        private static string Esc(string s) => (s ?? "").Replace("\\", "").Replace("\"", "");

        private void Write()
        {
            try
            {
                // Creates the folder on first use; the call does nothing when the folder already
                // exists.
                Directory.CreateDirectory(Dir);
                File.WriteAllText(StatusPath,
                    "{\"connected\":" + (_connected ? "true" : "false") +
                    ",\"callsign\":\"" + Esc(_callsign) + "\"" +
                    ",\"cid\":\"" + Esc(_cid) + "\"" +
                    ",\"type\":\"" + Esc(_typeCode) + "\"" +
                    ",\"selcal\":\"" + Esc(_selcal) + "\"" +
                    ",\"observer\":" + (_observer ? "true" : "false") +
                    ",\"canReconnect\":" + (_haveSession ? "true" : "false") +
                    ",\"lastResult\":\"" + Esc(_lastResult) + "\"" +
                    ",\"io\":\"" + Esc(_io) + "\"" +
                    ",\"lastAttempt\":\"" + Esc(_lastAttempt) + "\"" +
                    ",\"ts\":" + NowMs().ToString() + "}");
            }
            catch { }
        }

        private static void TryDelete(string p)
        {
            try { if (System.IO.File.Exists(p)) System.IO.File.Delete(p); } catch { }
        }

        /// The go-ahead: the reload marker exists. The type is taken from a named
        /// marker if there is one, else from the marker's contents.
        private bool FoundGo()
        {
            // Reset on every call, so a type found on an earlier tick cannot carry over.
            _goType = "";
            bool exists = false;
            try { exists = System.IO.File.Exists(ReloadPath); } catch { }
            if (!exists) return false;

            // A type encoded in a marker's file name is tried first. The marker's contents are
            // used only when that yields nothing.
            try { _goType = TypeFromNames(NamedMarkers()); } catch { }

            if (_goType.Length == 0)
            {
                try { _goType = Decode(MarkerBytes()); } catch { }
            }

            // Named markers are removed once read. The reload marker itself is deleted by the
            // caller.
            try { CleanNamedMarkers(); } catch { }
            return true;
        }

        static string[] NamedMarkers() =>
            Directory.GetFiles(Dir, "xpilot-reload-*.json");

        /// The marker as raw bytes rather than text.
        static byte[] MarkerBytes() => System.IO.File.ReadAllBytes(ReloadPath);

        /// The type carried in a marker's name. Only a single marker counts;
        /// with more than one the type is ignored.
        static string TypeFromNames(string[] f)
        {
            // With no named marker, or more than one, no type is taken from names.
            if (f == null || f.Length != 1) return "";
            string path = f[0];
            int at = path.LastIndexOf("xpilot-reload-");
            if (at < 0) return "";
            // For example, "…\XPGuard\xpilot-reload-B738.json" gives "B738" once the ".json"
            // suffix is cut.
            string t = path.Substring(at + "xpilot-reload-".Length);
            if (t.Length > 5 &&
                t.Substring(t.Length - 5) == ".json")
                t = t.Substring(0, t.Length - 5);
            return t;
        }

        /// The bytes as text, with spaces, line breaks and control characters dropped.
        static string Decode(byte[] b)
        {
            if (b == null) return "";
            var chars = new char[b.Length];
            int n = 0;
            for (int i = 0; i < b.Length; i++)
            {
                // Each byte becomes one char, so a multi-byte UTF-8 character turns into several
                // separate chars.
                char c = (char)b[i];
                // Every byte at or below 0x20 is skipped, which covers space, CR, LF and all
                // control characters.
                if (c == 0x20 || c == 0x0D || c == 0x0A || c <= 0x20) continue;
                chars[n++] = c;
            }
            return new string(chars, 0, n);
        }

        /// Any leftovers from an earlier session.
        static void CleanNamedMarkers()
        {
            foreach (var f in NamedMarkers()) TryDelete(f);
        }

        /// Records which file calls work here.
        private void ProbeIo()
        {
            // The result reads like "getfiles+ readbytes- readtext+". Each call is tried on its
            // own, so one failure does not hide the others.
            string b = "";
            try { ProbeGetFiles(); b += "getfiles+"; } catch { b += "getfiles-"; }
            try { ProbeReadBytes(); b += " readbytes+"; } catch { b += " readbytes-"; }
            try { ProbeReadText(); b += " readtext+"; } catch { b += " readtext-"; }
            _io = b;
        }

        /// Each probe touches exactly one thing.
        static void ProbeGetFiles() =>
            System.IO.Directory.GetFiles(Dir, "*.xpguard-probe");
        static void ProbeReadBytes() =>
            System.IO.File.ReadAllBytes(StatusPath);
        static void ProbeReadText() =>
            System.IO.File.ReadAllText(StatusPath);
    }
}
