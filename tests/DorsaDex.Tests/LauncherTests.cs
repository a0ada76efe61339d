/*
 * Runs the built launcher under Mono as a separate process, plus one in-process form, to check
 * three behaviours. The smoke flag must show the window and leave the install folder untouched. A
 * first start must write the default config but never overwrite an existing one. The Discord
 * button must start the configured URL through xdg-open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DorsaDex.Tests {
    public class LauncherTests {
        [Fact]
        public void UiSmokeShowsTheWindowAndWritesNothing() {
            // The folder holds only the launcher, so any file a smoke run wrote would appear in
            // the entry list checked below.
            string dir = Support.Install("ObdaTec.exe");
            Assert.Equal(0, Support.RunMono(dir, "ObdaTec.exe", "--ui-smoke"));
            Assert.Equal(new[] { Path.Combine(dir, "ObdaTec.exe") }, Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void AStartWritesTheDefaultConfigOnceAndKeepsAnExistingOne() {
            string dir = Support.Install("ObdaTec.exe"), config = Path.Combine(dir, "dorsadex.config.json");
            using (Process launcher = Support.StartMono(dir, "ObdaTec.exe", "")) {
                // The launcher is killed in finally, so it never outlives the test, even when
                // WaitFor times out.
                try { Support.WaitFor(() => File.Exists(config)); } finally { launcher.Kill(); launcher.WaitForExit(); }
            }
            Assert.Contains("\"PatchBaseUrl\":\"https://patch.launcher.example/\"", File.ReadAllText(config));
            // This config is expected to be rejected. The CONFIG_REJECTED log entry shows the
            // launcher has read it, after which the file must still hold exactly these characters.
            string mine = "{\"GameDirectory\":\"missing\",\"PatchBaseUrl\":\"http://127.0.0.1:1/\",\"ManifestName\":\"manifest.json\",\"NewsUrl\":\"http://127.0.0.1:1/news.json\",\"DiscordUrl\":\"https://discord.gg/example\"}";
            File.WriteAllText(config, mine);
            using (Process launcher = Support.StartMono(dir, "ObdaTec.exe", "")) {
                try { Support.WaitFor(() => Support.UpdateLog(dir).Contains("CONFIG_REJECTED")); } finally { launcher.Kill(); launcher.WaitForExit(); }
            }
            Assert.Equal(mine, File.ReadAllText(config));
        }

        [Fact]
        public void DiscordOpensTheConfiguredUrlWithTheSystemHandler() {
            string handler = Support.TempDir(), opened = Path.Combine(handler, "opened.txt");
            File.WriteAllText(Path.Combine(handler, "xdg-open"), "#!/bin/sh\nprintf '%s' \"$1\" > \"" + opened + "\"\n");
            using (Process chmod = Process.Start("chmod", "+x " + Path.Combine(handler, "xdg-open"))) chmod.WaitForExit();
            // Prepending the folder makes this script shadow any real xdg-open for processes
            // started from this test process.
            Environment.SetEnvironmentVariable("PATH", handler + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (var form = new MainForm(false)) {
                // The form is never shown, so OnShown never loads a config, and reflection sets
                // one directly.
                typeof(MainForm).GetField("config", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new LauncherConfig { DiscordUrl = "https://discord.gg/dorsadex" });
                var discord = (Button)typeof(MainForm).GetField("discord", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // OnClick is invoked directly because the button is still disabled, which runs the
                // click handler without a message loop.
                typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(discord, new object[] { EventArgs.Empty });
            }
            // The handler process runs on after the form is disposed, so the test polls until the
            // file has content.
            Support.WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
            Assert.Equal("https://discord.gg/dorsadex", File.ReadAllText(opened));
        }
    }
}
