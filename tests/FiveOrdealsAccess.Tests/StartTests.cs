using System.Linq;
using Xunit;

namespace FiveOrdealsAccess.Tests
{
    public class StartTests
    {
        // Job 1: both plug-ins load, the config is bound, Tolk is chosen, the start line is
        // spoken, the text hooks are patched, and quitting shuts speech down.
        [Fact]
        public void BothPluginsStartSpeakAndShutDown()
        {
            HostRun run = HostRun.Run("wait 0.5\n");
            Assert.Equal("Five Ordeals Access.", run.Spoken.First());
            Assert.Contains("Speech output: Tolk", run.Output);
            Assert.Contains("patched TMPro.TMP_Text.set_text(String)", run.Output);
            Assert.Contains("[Info   :Five Ordeals Access Sheet] Sheet readers ready.", run.Output);
            // The default is written to the .cfg file on first start.
            Assert.Contains("ReadTextChanges = true", System.IO.File.ReadAllText(run.ConfigFile));
            // Shutdown must be the last thing logged.
            Assert.Equal("Tolk: unloaded", run.Lines.Last(l => l.Length > 0));
        }
    }
}
