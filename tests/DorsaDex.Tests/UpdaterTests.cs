/*
 * Checks the separately built updater against the launcher. Both assemblies must carry the same
 * protocol names and trust constants. A run without a pending transaction must exit with 1 and log
 * INSTALL_FAILED. Envelopes with an unknown key or a bad signature must be refused, with the same
 * message, by both the updater process and the launcher's own VerifyEnvelope.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using DorsaDex.Updates;
using Xunit;

namespace DorsaDex.Tests {
    /// <summary>
    /// The updater runs as a process beside a copy of the launcher. Its jobs begin behind the
    /// vendor's signature, so these tests reach the refusals in front of it.
    /// </summary>
    public class UpdaterTests {
        [Fact]
        public void BothProgramsAgreeOnTheNamesAndTheTrustedOrigin() {
            Assembly updater = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MiroRex.exe"));
            // Reads the constants from the updater's non-public static fields with
            // GetRawConstantValue, so none of the updater's code runs.
            Func<string, string, object> constant = (type, name) => updater.GetType("DorsaDex.Updates." + type).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            // Each protocol name must match the real file name of the assembly it refers to.
            Assert.Equal(UpdateProtocol.LauncherName, typeof(UpdateProtocol).Assembly.GetName().Name + ".exe");
            Assert.Equal(UpdateProtocol.UpdaterName, updater.GetName().Name + ".exe");
            Assert.Equal(new object[] { UpdateProtocol.LauncherName, UpdateProtocol.UpdaterName, UpdateProtocol.UpdaterVersion, UpdateTrust.ManifestUrl, UpdateTrust.KeyId, UpdateTrust.PublicKeyXml },
                new[] { constant("UpdateProtocol", "LauncherName"), constant("UpdateProtocol", "UpdaterName"), constant("UpdateProtocol", "UpdaterVersion"), constant("UpdateTrust", "ManifestUrl"), constant("UpdateTrust", "KeyId"), constant("UpdateTrust", "PublicKeyXml") });
        }

        [Fact]
        public void ACallWithoutATransactionExitsOneAndIsLogged() {
            string dir = Support.Install("ObdaTec.exe", "MiroRex.exe");
            // With no arguments there is no command or nonce, so no transaction can start.
            Assert.Equal(1, Support.RunMono(dir, "MiroRex.exe", ""));
            Assert.Contains("INSTALL_FAILED", Support.UpdateLog(dir));
        }

        [Fact]
        public void AnEnvelopeWithAnotherKeyOrABadSignatureIsRefusedByBothPrograms() {
            // Only the envelope's key id and signature are examined before the refusals, so the
            // payload content plays no part.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Protocol\":1}")), signature = Convert.ToBase64String(new byte[384]);
            // The first case is refused by key id before any signature check. The second uses the
            // trusted key id, so it reaches signature verification.
            foreach (var refused in new[] { new { Command = "--install", KeyId = "another-key-01", Reason = "Untrusted manifest key" }, new { Command = "--recover", KeyId = UpdateTrust.KeyId, Reason = "Manifest signature verification failed" } }) {
                string envelope = "{\"KeyId\":\"" + refused.KeyId + "\",\"Payload\":\"" + payload + "\",\"Signature\":\"" + signature + "\"}", nonce = Guid.NewGuid().ToString("N");
                string dir = Support.Install("ObdaTec.exe", "MiroRex.exe"), state = Path.Combine(dir, ".dorsadex-launcher-update");
                Directory.CreateDirectory(state);
                // active.json holds a Prepared transaction whose nonce the command line repeats.
                // The envelope is embedded in it as a quoted JSON string.
                File.WriteAllText(Path.Combine(state, "active.json"), "{\"Nonce\":\"" + nonce + "\",\"Phase\":\"Prepared\",\"Envelope\":" + System.Web.HttpUtility.JavaScriptStringEncode(envelope, true) + "}");
                Assert.Equal(1, Support.RunMono(dir, "MiroRex.exe", refused.Command + " " + nonce));
                // The process log and a direct call to VerifyEnvelope must give the same
                // CryptographicException message.
                Assert.Contains("INSTALL_FAILED release=- CryptographicException: " + refused.Reason, Support.UpdateLog(dir));
                Assert.Equal(refused.Reason, Assert.Throws<CryptographicException>(() => UpdateProtocol.VerifyEnvelope(envelope)).Message);
            }
        }
    }
}
