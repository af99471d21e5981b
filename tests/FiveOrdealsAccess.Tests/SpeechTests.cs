using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FiveOrdealsAccess.Tests
{
    public class SpeechTests
    {
        // Job 2: with the default output every utterance, the plug-in's own, the screen's, the
        // text reader's and a repeat, reaches the Tolk stand-in, in order.
        [Fact]
        public void EveryUtteranceReachesTolk()
        {
            // The half-second wait lets the change settle, so Ctrl+F12 repeats "Hello there"
            // rather than "Title menu".
            HostRun run = HostRun.Run("wait 6\ntext Panel/Msg = Hello there\nwait 0.5\nkey Ctrl+F12\n");
            Assert.Equal(new[] { "Five Ordeals Access.", "Title menu", "Hello there", "Hello there", "unloaded" }, run.Spoken);
        }

        // Job 2: without the Tolk library the plug-in says so in its log and goes on reading.
        [Fact]
        public void MissingTolkIsLoggedAndTheRunGoesOn()
        {
            string host = Path.Combine(Path.GetTempPath(), "foa-host-" + Guid.NewGuid().ToString("N"));
            string from = Path.GetDirectoryName(HostRun.HostDll());
            Directory.CreateDirectory(host);
            // Every file but Tolk.dll.so is copied, so the host runs without the library.
            foreach (string file in Directory.GetFiles(from).Where(f => Path.GetFileName(f) != "Tolk.dll.so"))
                File.Copy(file, Path.Combine(host, Path.GetFileName(file)));
            string game = Path.Combine(host, "game");
            Directory.CreateDirectory(game);

            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(host, "Host.dll"));
            psi.ArgumentList.Add(game);
            string output;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write("wait 6\ntext Panel/Msg = Still read\nwait 0.5\n");
                // Closing input ends the script, and ReadToEnd returns only once the host closes
                // its output.
                p.StandardInput.Close();
                // Output is read before WaitForExit so that a full output pipe cannot stall the
                // host.
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
            Assert.Contains("[Error  :Five Ordeals Access] Tolk.dll (or one of its dependencies) was not found.", output);
            Assert.Contains("Spoken [text]: Still read", output);
            // Since the library never loaded, no line may come from it.
            Assert.DoesNotContain("Tolk: ", output);
        }

        // Job 3: with SpeechDispatcher chosen and nothing listening, speech is blocked and that is
        // logged once; when the server comes the plug-in connects, names itself, sets its priority,
        // and sends each interrupting line after CANCEL SELF.
        [Fact]
        public async Task SpeechDispatcherConnectsWhenTheServerComes()
        {
            // Binding to port 0 and stopping at once leaves a free port with nothing listening on
            // it when the host starts.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string config = "[Speech]\nSpeechOutput = SpeechDispatcher\nSpeechHost = 127.0.0.1\nSpeechPort = " + port + "\n";
            string game = Path.Combine(Path.GetTempPath(), "foa-" + Guid.NewGuid().ToString("N"));
            string log = Path.Combine(game, "BepInEx", "LogOutput.log");
            // The host runs on another task so this thread can play the server.
            Task<HostRun> host = Task.Run(() => HostRun.Run("sleep 8\nkey Ctrl+F12\nkey F12\nsleep 1\n", config, game));

            // The server comes once the plug-in has found it missing.
            for (int i = 0; i < 300 && !Logged(log, "Speech blocked"); i++) Thread.Sleep(100);
            // The poll above gives up after 300 × 100 ms = 30 s, and the listener opens either
            // way.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var bytes = new MemoryStream();
            using (TcpClient client = listener.AcceptTcpClient())
            {
                // CopyTo reads until the plug-in closes the connection at unload. The timeout
                // keeps a stalled read from hanging the test.
                client.ReceiveTimeout = 30000;
                client.GetStream().CopyTo(bytes);
            }
            listener.Stop();
            HostRun run = await host;

            string ssip = Encoding.UTF8.GetString(bytes.ToArray());
            Assert.StartsWith("SET SELF CLIENT_NAME default:fiveordeals:main\r\nSET SELF PRIORITY important\r\n", ssip);
            // Only the end is checked. It holds the Ctrl+F12 repeat and the F12 notice.
            Assert.EndsWith("CANCEL SELF\r\nSPEAK\r\nTitle menu\r\n.\r\nCANCEL SELF\r\nSPEAK\r\nText reading off\r\n.\r\n", ssip);
            // Retries must not log the blocked state again.
            Assert.Single(run.Lines, l => l.Contains("Speech blocked: speech-dispatcher not reachable at 127.0.0.1:" + port));
            Assert.Contains("Speech output: SpeechDispatcher 127.0.0.1:" + port + " connected", run.Output);
            // With SpeechDispatcher chosen, nothing goes to Tolk.
            Assert.Empty(run.Spoken);
        }

        // Whether the log file, still being written, holds the text yet.
        private static bool Logged(string log, string text)
        {
            if (!File.Exists(log)) return false;
            // The host keeps the log open for writing, so opening it without ReadWrite sharing
            // would fail.
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Contains(text);
        }

        // SSIP framing: line breaks become CRLF lines, a lone dot line is doubled, the text ends
        // with a dot line, and an interrupting line is preceded by CANCEL SELF.
        [Theory]
        [InlineData("Hello", false, "SPEAK\r\nHello\r\n.\r\n")]
        [InlineData("Hello", true, "CANCEL SELF\r\nSPEAK\r\nHello\r\n.\r\n")]
        [InlineData("one\ntwo\r\nthree\rfour", false, "SPEAK\r\none\r\ntwo\r\nthree\r\nfour\r\n.\r\n")]
        [InlineData("end\n.\nmore", false, "SPEAK\r\nend\r\n..\r\nmore\r\n.\r\n")]
        [InlineData(".", false, "SPEAK\r\n..\r\n.\r\n")]
        [InlineData("Café ✓", false, "SPEAK\r\nCafé ✓\r\n.\r\n")]
        public void SsipFraming(string text, bool interrupt, string expected)
        {
            // Bytes are decoded as UTF-8, so the last case checks that non-ASCII text passes
            // through unchanged.
            Assert.Equal(expected, Encoding.UTF8.GetString(SsipClient.SpeakBytes(text, interrupt)));
        }
    }
}
