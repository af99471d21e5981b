/*
 * Routes speech to the player's screen reader. It goes either through the native Tolk library or,
 * when InitSpeechDispatcher is used instead of Init, over a TCP connection to speech-dispatcher.
 * ScreenReader keeps the chosen backend in static state: Available gates every Speak call, and a
 * non-null SsipClient makes Speak queue text for that client instead of calling Tolk. Speech.Say
 * is the front end: it logs, timestamps and optionally remembers text before passing it to
 * ScreenReader.Speak. SsipClient runs one sender thread that connects, sends a hello and writes
 * queued SPEAK commands, plus one reader thread per connection whose end marks that connection as
 * lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx.Logging;

namespace FiveOrdealsAccess
{
    /// <summary>
    /// P/Invoke wrapper around Tolk, a native screen-reader abstraction layer.
    /// </summary>
    internal static class ScreenReader
    {
        private const string TolkDll = "Tolk.dll";
        private static ManualLogSource _log;
        /// <summary>
        /// Counts exceptions thrown by Tolk in Speak over the whole session. It is never reset, so
        /// the sixth exception disables speech even if the exceptions are far apart.
        /// </summary>
        private static int _failureCount;
        /// <summary>
        /// Non-null only after InitSpeechDispatcher; Speak and Shutdown take the SpeechDispatcher
        /// path whenever it is set.
        /// </summary>
        private static SsipClient _ssip;

        /// <summary>
        /// False until an initialiser succeeds, and cleared again after repeated Tolk failures or
        /// Shutdown; while false, Speak does nothing.
        /// </summary>
        public static bool Available { get; private set; }
        public static string ScreenReaderName { get; private set; } = "none";

        [DllImport(TolkDll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Tolk_Load();

        [DllImport(TolkDll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Tolk_IsLoaded();

        [DllImport(TolkDll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Tolk_Unload();

        [DllImport(TolkDll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Tolk_TrySAPI([MarshalAs(UnmanagedType.I1)] bool trySAPI);

        [DllImport(TolkDll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Tolk_DetectScreenReader();

        [DllImport(TolkDll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Tolk_HasSpeech();

        [DllImport(TolkDll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Tolk_Output([MarshalAs(UnmanagedType.LPWStr)] string str, [MarshalAs(UnmanagedType.I1)] bool interrupt);

        [DllImport(TolkDll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Tolk_Speak([MarshalAs(UnmanagedType.LPWStr)] string str, [MarshalAs(UnmanagedType.I1)] bool interrupt);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string path);

        /// <summary>
        /// Selects speech-dispatcher instead of Tolk, so no native DLL is loaded. Available is set
        /// at once even though the connection is made later on the worker thread, so early text is
        /// queued, and that text is cleared if the first connect fails.
        /// </summary>
        public static void InitSpeechDispatcher(ManualLogSource log, string host, int port)
        {
            _log = log;
            ScreenReaderName = "speech-dispatcher";
            _ssip = new SsipClient(host, port, log);
            _ssip.Start();
            Available = true;
            _log.LogInfo("Speech output: SpeechDispatcher selected, Tolk not loaded. Target " + host + ":" + port);
        }

        public static void Init(ManualLogSource log, IEnumerable<string> searchDirs)
        {
            _log = log;
            try
            {
                // Preloading must come before the first Tolk call, because the first P/Invoke call
                // is what resolves Tolk.dll.
                PreloadNativeDlls(searchDirs);
                // The SAPI fallback is requested before Tolk_Load so that it applies to this load;
                // Available then reflects whether loading succeeded.
                Tolk_TrySAPI(true);
                Tolk_Load();
                Available = Tolk_IsLoaded();
                IntPtr namePtr = Tolk_DetectScreenReader();
                // A null pointer from detection, or a null marshalled string, is reported as
                // "none".
                ScreenReaderName = namePtr == IntPtr.Zero ? "none" : (Marshal.PtrToStringUni(namePtr) ?? "none");
                bool speech = false;
                // HasSpeech only feeds the log line, so its failure is ignored and does not clear
                // Available.
                try { speech = Tolk_HasSpeech(); } catch { }
                _log.LogInfo(string.Format("Tolk loaded={0}, detected screen reader={1}, hasSpeech={2}", Available, ScreenReaderName, speech));
            }
            catch (DllNotFoundException ex)
            {
                // Each catch leaves Available false so that Speak stays silent; the specific
                // exception types map common native-loading failures to a targeted hint in the
                // log.
                Available = false;
                _log.LogError("Tolk.dll (or one of its dependencies) was not found. Put Tolk.dll and nvdaControllerClient64.dll next to the game exe. " + ex.Message);
            }
            catch (BadImageFormatException ex)
            {
                Available = false;
                _log.LogError("Tolk.dll has the wrong bitness for this game (32-bit vs 64-bit). " + ex.Message);
            }
            catch (EntryPointNotFoundException ex)
            {
                Available = false;
                _log.LogError("Tolk.dll is missing an expected function (wrong/old Tolk build?). " + ex.Message);
            }
            catch (Exception ex)
            {
                Available = false;
                _log.LogError("Failed to initialise Tolk: " + ex);
            }
        }

        /// <summary>
        /// Loads Tolk and its dependent DLLs by full path from the first
        /// search folder that holds Tolk.dll, choosing the 32- or 64-bit
        /// variants to match the process.
        /// </summary>
        private static void PreloadNativeDlls(IEnumerable<string> searchDirs)
        {
            // LoadLibraryW is a kernel32 call, so preloading is skipped on other platforms.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;

            foreach (string dir in searchDirs)
            {
                if (string.IsNullOrEmpty(dir)) continue;
                string tolkPath;
                // Path.Combine can throw on invalid characters in a folder name; such a folder is
                // skipped.
                try { tolkPath = Path.Combine(dir, TolkDll); }
                catch { continue; }
                if (!File.Exists(tolkPath)) continue;

                _log.LogInfo("Found Tolk.dll in: " + dir + " (process is " + (IntPtr.Size == 8 ? "64" : "32") + "-bit)");

                // Tolk.dll comes last so the controller client and SAAPI modules are already in
                // the process when it loads; an IntPtr.Size of 8 picks the 64-bit names.
                string[] files = IntPtr.Size == 8
                    ? new[] { "nvdaControllerClient64.dll", "SAAPI64.dll", TolkDll }
                    : new[] { "nvdaControllerClient32.dll", "SAAPI32.dll", TolkDll };

                foreach (string file in files)
                {
                    string path = Path.Combine(dir, file);
                    if (!File.Exists(path))
                    {
                        // A missing file is only logged, and the loop carries on with the
                        // remaining files.
                        _log.LogWarning("Optional/required native DLL not found: " + path);
                        continue;
                    }

                    IntPtr handle = LoadLibraryW(path);
                    if (handle == IntPtr.Zero)
                    {
                        // GetLastWin32Error gives a real code here because the import sets
                        // SetLastError; code 193 gets the bitness hint.
                        int error = Marshal.GetLastWin32Error();
                        _log.LogWarning(string.Format("LoadLibrary failed for {0}, Win32 error {1}", path, error) +
                                        (error == 193 ? " (wrong bitness: 32-bit vs 64-bit)" : ""));
                    }
                }

                // Only the first folder holding Tolk.dll is used, even if some of its DLLs failed
                // to load.
                return;
            }

            _log.LogWarning("Tolk.dll was not found in any expected folder; relying on the default DLL search path.");
        }

        public static void Speak(string text, bool interrupt)
        {
            // Empty text is dropped here as well as in Speech.Say.
            if (!Available || string.IsNullOrEmpty(text)) return;
            // With SpeechDispatcher selected the call only queues and returns at once; the worker
            // thread does the network write.
            if (_ssip != null) { _ssip.Enqueue(text, interrupt); return; }
            try
            {
                // When Tolk_Output reports false, Tolk_Speak is tried once with the same
                // arguments, and its result is ignored.
                if (!Tolk_Output(text, interrupt))
                    Tolk_Speak(text, interrupt);
            }
            catch (Exception ex)
            {
                // Only thrown exceptions count toward the limit. Counts 1 to 5 each log an error,
                // and count 6 also sets Available to false for the rest of the session.
                _failureCount++;
                _log?.LogError("Tolk_Output failed: " + ex.Message);
                if (_failureCount > 5)
                {
                    Available = false;
                    _log?.LogError("Too many Tolk failures, speech disabled for this session.");
                }
            }
        }

        public static void Shutdown()
        {
            if (!Available) return;
            // The SpeechDispatcher path stops the worker instead of unloading Tolk, which is never
            // loaded on that path.
            if (_ssip != null) { _ssip.Stop(); Available = false; return; }
            // Unload errors are ignored because speech is being switched off regardless.
            try { Tolk_Unload(); } catch { }
            Available = false;
        }
    }

    internal static class Speech
    {
        /// <summary>
        /// Set only when remember, important or outputLog is true, so ordinary speech does not
        /// replace it.
        /// </summary>
        public static string LastUtterance;
        public static float LastTime = -100f;

        public static void Say(string text, bool interrupt, string log, bool remember = false, bool important = false, bool outputLog = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            // The optional log text goes to the plugin log before speaking and need not match the
            // spoken text.
            if (log != null) Plugin.Log?.LogInfo(log);
            // Updated on every non-empty call, even when no speech backend is available.
            LastTime = Plugin.SafeNow();
            if (remember || important || outputLog) LastUtterance = text;
            ScreenReader.Speak(text, interrupt);
        }
    }

    /// <summary>
    /// Speaks through a running speech-dispatcher using SSIP over TCP.
    /// A background thread connects, announces the client and sends queued
    /// text; it reconnects after a pause when the connection is lost.
    /// </summary>
    internal sealed class SsipClient
    {
        /// <summary>
        /// Upper bound on pending utterances; when the queue is full, Enqueue drops the oldest ones
        /// first.
        /// </summary>
        private const int MaxQueue = 200;
        /// <summary>
        /// Pause between failed connection attempts; Stop can end the pause early.
        /// </summary>
        private const int RetryMs = 5000;

        private readonly string _host;
        private readonly int _port;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Pending text with its interrupt flag. It is guarded by _lock, which is also the monitor
        /// the worker waits on.
        /// </summary>
        private readonly Queue<KeyValuePair<string, bool>> _queue = new Queue<KeyValuePair<string, bool>>();
        private readonly object _lock = new object();
        private Thread _worker;
        /// <summary>
        /// Volatile because the caller's thread sets it while the sender and reader threads read it
        /// without the lock.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Lets the unreachable warning appear once per outage; a successful Connect clears it.
        /// </summary>
        private bool _blockedLogged;
        private TcpClient _client;
        /// <summary>
        /// Null means disconnected, and Run reconnects whenever it finds it null.
        /// </summary>
        private Stream _stream;

        public SsipClient(string host, int port, ManualLogSource log)
        {
            _host = host;
            _port = port;
            _log = log;
        }

        /// <summary>
        /// Nothing is sent until Start runs the worker, which then connects on its own.
        /// </summary>
        public void Start()
        {
            _worker = new Thread(Run) { IsBackground = true, Name = "FiveOrdeals SSIP sender" };
            _worker.Start();
        }

        public void Enqueue(string text, bool interrupt)
        {
            if (string.IsNullOrEmpty(text)) return;
            lock (_lock)
            {
                // An interrupting utterance discards everything still waiting, so only it remains;
                // SpeakBytes also prefixes CANCEL SELF to stop what is already playing.
                if (interrupt) _queue.Clear();
                while (_queue.Count >= MaxQueue) _queue.Dequeue();
                _queue.Enqueue(new KeyValuePair<string, bool>(text, interrupt));
                // Wakes the worker if it is waiting for the queue.
                Monitor.Pulse(_lock);
            }
        }

        public void Stop()
        {
            // The flag is set before pulsing, so a waiting worker sees it on waking and leaves its
            // loop.
            _stop = true;
            lock (_lock) Monitor.PulseAll(_lock);
            // Closing the socket also ends the reader thread's blocking Read.
            Close();
        }

        /// <summary>
        /// Builds one SSIP SPEAK block. Line breaks are normalised to CRLF, a line that is exactly
        /// "." is sent as ".." so it is not taken as the terminator, and a lone "." ends the
        /// message. For example, "Hi\r\n.\nOk" with interrupt set gives CANCEL SELF, SPEAK, Hi, ..,
        /// Ok and ., each followed by CRLF. The bytes are UTF-8 without a byte order mark.
        /// </summary>
        public static byte[] SpeakBytes(string text, bool interrupt)
        {
            StringBuilder sb = new StringBuilder();
            if (interrupt) sb.Append("CANCEL SELF\r\n");
            sb.Append("SPEAK\r\n");
            foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                sb.Append(line == "." ? ".." : line).Append("\r\n");
            sb.Append(".\r\n");
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }

        /// <summary>
        /// Client name and priority sent right after connecting.
        /// </summary>
        public static byte[] HelloBytes()
        {
            // Both commands go out in one write in Connect, before any SPEAK is sent.
            return Encoding.ASCII.GetBytes("SET SELF CLIENT_NAME default:fiveordeals:main\r\nSET SELF PRIORITY important\r\n");
        }

        private void Run()
        {
            // The loop reconnects when needed, then waits up to one second at a time for text. The
            // wait also ends when Lost clears the stream, which sends control back to Connect; an
            // empty queue after waking just repeats the loop.
            while (!_stop)
            {
                if (_stream == null && !Connect())
                {
                    SleepRetry();
                    continue;
                }

                KeyValuePair<string, bool> item;
                lock (_lock)
                {
                    while (_queue.Count == 0 && !_stop && _stream != null)
                        Monitor.Wait(_lock, 1000);
                    if (_stop) break;
                    if (_queue.Count == 0) continue;
                    item = _queue.Dequeue();
                }

                // The write happens outside the lock so that Enqueue is never blocked by network
                // I/O; any write failure hands over to Lost.
                try
                {
                    byte[] data = SpeakBytes(item.Key, item.Value);
                    _stream.Write(data, 0, data.Length);
                    _stream.Flush();
                }
                catch (Exception)
                {
                    Lost();
                }
            }
            // However the loop ends, the socket is closed on exit.
            Close();
        }

        private bool Connect()
        {
            TcpClient client = null;
            Stream stream = null;
            try
            {
                client = new TcpClient();
                client.NoDelay = true;
                IAsyncResult r = client.BeginConnect(_host, _port, null, null);
                // BeginConnect with a three-second wait bounds the connect time; on timeout the
                // client is closed and the thrown exception takes the shared failure path.
                if (!r.AsyncWaitHandle.WaitOne(3000)) { try { client.Close(); } catch { } throw new IOException("timeout"); }
                client.EndConnect(r);

                stream = client.GetStream();
                byte[] hello = HelloBytes();
                stream.Write(hello, 0, hello.Length);
                stream.Flush();

                // The fields are set only after the hello is written, so Run never sees a
                // half-set-up connection.
                _client = client;
                _stream = stream;

                // Drain the server's replies on a separate thread.
                Thread reader = new Thread(() => ReadLoop(client, stream));
                reader.IsBackground = true;
                reader.Name = "FiveOrdeals SSIP reader";
                // The reader captures this client and stream so it can later tell whether it still
                // belongs to the current connection.
                reader.Start();

                _blockedLogged = false;
                _log.LogInfo("Speech output: SpeechDispatcher " + _host + ":" + _port + " connected");
                return true;
            }
            catch (Exception)
            {
                if (client != null) { try { client.Close(); } catch { } }
                // Never keep speech that is older than the connection itself.
                lock (_lock) _queue.Clear();
                // Once per outage: repeated failed retries stay quiet until a connect succeeds.
                if (!_blockedLogged)
                {
                    _blockedLogged = true;
                    _log.LogWarning("Speech blocked: speech-dispatcher not reachable at " + _host + ":" + _port);
                }
                return false;
            }
        }

        private void ReadLoop(TcpClient client, Stream stream)
        {
            byte[] buf = new byte[4096];
            try
            {
                while (!_stop)
                {
                    // Replies are read and discarded; a return of zero means the server closed the
                    // connection.
                    int n = stream.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                }
            }
            catch { }
            // Only the reader of the current connection reports a loss, so a reader that outlives
            // a replaced connection cannot close the new one; during Stop nothing is reported.
            if (!_stop && client == _client) Lost();
        }

        private void Lost()
        {
            lock (_lock)
            {
                // Writer and reader can both detect the same loss; the null check under the lock
                // makes only the first one close and log.
                if (_stream == null) return;
                Close();
                if (!_blockedLogged)
                {
                    _blockedLogged = true;
                    _log.LogWarning("Speech blocked: speech-dispatcher not reachable at " + _host + ":" + _port);
                }
                // Wakes Run from its queue wait so it notices the missing stream and reconnects.
                Monitor.PulseAll(_lock);
            }
        }

        private void Close()
        {
            // Each close is guarded separately, so a failure on the stream still lets the client
            // close.
            try { if (_stream != null) _stream.Close(); } catch { }
            try { if (_client != null) _client.Close(); } catch { }
            _stream = null;
            _client = null;
        }

        private void SleepRetry()
        {
            // Waiting on the monitor rather than sleeping lets Stop's PulseAll end the pause
            // early; when already stopping, no wait happens.
            lock (_lock) if (!_stop) Monitor.Wait(_lock, RetryMs);
        }
    }
}
