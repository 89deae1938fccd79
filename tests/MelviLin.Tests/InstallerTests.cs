/*
 * Calls the installer's private config-writing method through reflection against a copy of
 * App.config in a temporary folder, then reads the written file back. Plain settings must appear
 * as given, the three secrets must decrypt through Secure to their inputs, and a blank API key
 * must leave the file exactly as it was.
 */
using MelviLin.utils;
using System;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace MelviLin.Tests
{
    /// <summary>
    /// Install itself needs the Windows service controller, which Mono lacks; this runs the part
    /// that writes MelviLin.exe.config.
    /// </summary>
    public class InstallerTests
    {
        private static void WriteConfig(InstallerSetup installer, string apiKey)
        {
            // Arguments in order: platform URL, API key, exporter URL, PACS user and password,
            // then proxy URL, user, domain and password, as the assertions below match them.
            typeof(InstallerSetup).GetMethod("AddConfigurationFileDetails", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer,
                new object[] { "https://platform.example/", apiKey, "https://exporter.example", "pacs-user", "pacs-password", "http://proxy.example:3128", "proxy-user", "CORP", "proxy-password" });
        }

        private static string Setting(XmlDocument config, string key)
        {
            // Reads the value attribute of one appSettings entry; a key absent from the file makes
            // .Value throw NullReferenceException.
            return config.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']/@value").Value;
        }

        [Fact]
        public void InstallWritesTheSettingsWithTheSecretsEncrypted()
        {
            string dir = Path.Combine(Path.GetTempPath(), "melvilin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "MelviLin.exe");
            // MelviLin.exe itself is never created; only its config sits at the exe path plus
            // ".config", the path given below as assemblypath.
            File.Copy(Path.Combine(AgentRun.Root, "src", "App.config"), exe + ".config");
            var installer = new InstallerSetup { Context = new InstallContext() };
            installer.Context.Parameters["assemblypath"] = exe;
            try
            {
                WriteConfig(installer, "api-key");
                var config = new XmlDocument();
                config.Load(exe + ".config");
                Assert.Equal("https://platform.example/", Setting(config, "baseUrl"));
                Assert.Equal("https://exporter.example", Setting(config, "pacsConnectorServerName"));
                Assert.Equal("pacs-user", Setting(config, "pacsConnectorUsername"));
                Assert.Equal("http://proxy.example:3128", Setting(config, "proxyUrl"));
                Assert.Equal("proxy-user", Setting(config, "proxyUsername"));
                Assert.Equal("CORP", Setting(config, "proxyDomain"));
                // Secrets are stored encrypted with Secure, so decrypting them must give back the
                // inputs.
                Assert.Equal("api-key", Secure.DecryptString(Setting(config, "apiKey")));
                Assert.Equal("pacs-password", Secure.DecryptString(Setting(config, "pacsConnectorPassword")));
                Assert.Equal("proxy-password", Secure.DecryptString(Setting(config, "proxyPassword")));

                // Without an API key an existing config stays as it is.
                string written = File.ReadAllText(exe + ".config");
                // A key of one space is handled like no key: the file text is compared before and
                // after.
                WriteConfig(installer, " ");
                Assert.Equal(written, File.ReadAllText(exe + ".config"));
            }
            finally
            {
                // Runs even when an assertion fails, so a failed test still removes the folder.
                Directory.Delete(dir, true);
            }
        }
    }
}
