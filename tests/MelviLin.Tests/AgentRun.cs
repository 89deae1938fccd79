/*
 * Runs the built agent as a separate process in a fresh temporary folder, with the platform and
 * exporter Python scripts from stubs/ listening on free loopback ports, and gives the tests ways
 * to drive and observe it. The constructor copies the build, writes agent-config.json and starts
 * both scripts. Settings can then be changed until Start or StartService writes them into
 * MelviLin.exe.config, so the order is construct, adjust Settings, start. Observation works by
 * polling the log file, the messages the platform script recorded and row counts in the agent's
 * SQLite cache, each through Until. Dispose stops whatever still runs and deletes the folder.
 */
using MelviLin.models.ipaas;
using MelviLin.utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace MelviLin.Tests
{
    /// <summary>
    /// The agent as its users run it: a copy of the build in a folder of its own with its own
    /// MelviLin.exe.config (made from src/App.config), against the stand-ins of stubs/ on free
    /// 127.0.0.1 ports.
    /// </summary>
    public sealed class AgentRun : IDisposable
    {
        /// <summary>
        /// Plain values: the agent gets the key and the password only in encrypted form through
        /// Settings, while the scripts get them plain on their command lines.
        /// </summary>
        public const string ApiKey = "test-api-key";
        public const string PacsUser = "pacs-user";
        public const string PacsPassword = "pacs-password";
        // Encrypted once for all the tests, so that the machine key is made once.
        private static readonly string encryptedApiKey = Secure.EncryptString(ApiKey);
        private static readonly string encryptedPacsPassword = Secure.EncryptString(PacsPassword);
        /// <summary>
        /// Repository root, found once by walking up from the test output folder.
        /// </summary>
        public static readonly string Root = FindRoot();

        /// <summary>
        /// A new GUID per run, so runs do not share a folder, a log or a cache file.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "melvilin-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each run asks the OS for its own loopback ports; PlatformPort stays the same across
        /// StopPlatform and StartPlatform, so the agent's baseUrl keeps pointing at the restarted
        /// script.
        /// </summary>
        public readonly int PlatformPort = FreePort();
        public readonly int ExporterPort = FreePort();
        public readonly Dictionary<string, string> Settings;
        /// <summary>
        /// agent stays null in service mode, where the process started is mono-service rather than
        /// the agent; Dispose skips null entries.
        /// </summary>
        private Process platform, exporter, agent;
        private bool service;

        /// <summary>
        /// pacsType and status go to the exporter script's command line; ConfigurationMonitorTests
        /// varies pacsType to change the system name the agent reports.
        /// </summary>
        public AgentRun(AgentConfig config, string pacsType = "OpenAccess", string status = "Online")
        {
            Directory.CreateDirectory(Dir);
            // Copies every file of the test output folder, which holds the agent build, so the
            // agent runs from Dir with its own config, log and cache.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            }
            // agent-config.json is written before the platform starts, since the platform script
            // is given that file name.
            WriteAgentConfig(config);
            try
            {
                StartPlatform();
                exporter = StandIn(ExporterPort, "pacs_exporter.py --username " + PacsUser + " --password " + PacsPassword
                    + " --pacs-type " + pacsType + " --status " + status);
            }
            catch
            {
                Dispose();
                throw;
            }
            // Values go into App.config's appSettings when the agent starts; poll intervals of 1
            // second keep the tests short.
            Settings = new Dictionary<string, string>
            {
                ["baseUrl"] = "http://127.0.0.1:" + PlatformPort + "/",
                ["apiKey"] = encryptedApiKey,
                ["pacsConnectorServerName"] = "http://127.0.0.1:" + ExporterPort,
                ["pacsConnectorUsername"] = PacsUser,
                ["pacsConnectorPassword"] = encryptedPacsPassword,
                ["pacsAccessPollInterval"] = "1",
                ["pacsSecurityPollInterval"] = "1",
            };
        }

        /// <summary>
        /// An enabled configuration with no filter and the security feed off.
        /// </summary>
        public static AgentConfig NewConfig(int submitFrequency = 3, int heartBeatFrequency = 30)
        {
            // A config_request_frequency of 60 is why ConfigurationMonitorTests waits up to 70
            // seconds for an edited config to be noticed.
            return new AgentConfig
            {
                enabled = true,
                submit_frequency = submitFrequency,
                heart_beat_frequency = heartBeatFrequency,
                config_request_frequency = 60,
                badge_id_field_name = "BadgeId",
                log_level = "INFO",
                filterEvents = new List<string>(),
            };
        }

        public void WriteAgentConfig(AgentConfig config)
        {
            // May be called while the agent runs; ConfigurationMonitorTests rewrites this file
            // mid-run to change the configuration.
            File.WriteAllText(Path.Combine(Dir, "agent-config.json"), JsonConvert.SerializeObject(config));
        }

        /// <summary>
        /// Console mode: mono MelviLin.exe -c with the given flags.
        /// </summary>
        public void Start(params string[] flags)
        {
            // Settings is read here, so changes made after the constructor take effect; for
            // example, Start("-dontsend") runs "mono MelviLin.exe -c -dontsend".
            WriteSettings();
            agent = Launch("mono MelviLin.exe -c " + string.Join(" ", flags), "console.out");
        }

        /// <summary>
        /// Service mode, as mono-service starts it in the background.
        /// </summary>
        public void StartService()
        {
            WriteSettings();
            service = true;
            // -l: names the lock file that receives the agent's process id, which Stop and Dispose
            // read; WaitForExit waits only for the mono-service command, while the agent keeps
            // running.
            Launch("mono-service -l:agent.lock -d:" + Dir + " " + Path.Combine(Dir, "MelviLin.exe"), "service.out").WaitForExit();
        }

        /// <summary>
        /// Enter in console mode, SIGTERM in service mode; returns the exit code in console mode.
        /// </summary>
        public int Stop()
        {
            if (service)
            {
                // Kills the process id from agent.lock with the default SIGTERM; the agent's own
                // exit code is not available here, so 0 is returned.
                Launch("kill " + File.ReadAllText(Path.Combine(Dir, "agent.lock")).Trim(), "kill.out").WaitForExit();
                return 0;
            }
            // An empty line on standard input is the Enter that ends console mode; Launch
            // redirects stdin for this.
            agent.StandardInput.WriteLine();
            // Fails the test with the current log attached if the agent is still running after 30
            // seconds.
            Assert.True(agent.WaitForExit(30000), "the agent did not stop:\n" + Log);
            return agent.ExitCode;
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(Dir, "MelviLin.log");
                if (!File.Exists(path))
                {
                    // A log not yet created reads as empty, so WaitForLog keeps polling.
                    return "";
                }
                // FileShare.ReadWrite lets the file be opened while the agent still has it open
                // for writing.
                using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Waits until the log holds the text as often as asked.
        /// </summary>
        public void WaitForLog(string text, int seconds, int times = 1)
        {
            // The condition re-reads the whole log on each poll, but the failure text is built
            // once at the call, so the log it carries is the one from before the wait.
            Until(() => Count(Log, text) >= times, seconds, "\"" + text + "\" x" + times + " in the log:\n" + Log);
        }

        public static int Count(string haystack, string text)
        {
            int count = 0;
            // Counts non-overlapping matches: each search resumes after the previous match, so
            // "aa" in "aaaa" counts 2, not 3.
            for (int i = haystack.IndexOf(text); i >= 0; i = haystack.IndexOf(text, i + text.Length))
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Bodies of the messages that the platform stand-in took on a path.
        /// </summary>
        public List<JToken> Messages(string path)
        {
            // Fetches every message the platform script recorded and keeps the bodies whose path
            // equals the argument exactly, so "/ipaas/v1/ingestion/safety" does not also match
            // ".../safety/readers".
            string all = new WebClient().DownloadString("http://127.0.0.1:" + PlatformPort + "/stub/messages");
            return JArray.Parse(all).Where(message => (string)message["path"] == path).Select(message => message["body"]).ToList();
        }

        public List<JToken> WaitForMessages(string path, int count, int seconds)
        {
            Until(() => Messages(path).Count >= count, seconds, count + " message(s) on " + path + ":\n" + Log);
            // Fetches again after the wait, so the list may hold more than count messages; callers
            // pick [0] or [1] from it.
            return Messages(path);
        }

        public JToken WaitForMessage(string path, Func<JToken, bool> match, int seconds)
        {
            Until(() => Messages(path).Any(match), seconds, "a message on " + path + ":\n" + Log);
            // Returns the first match in the order the platform script lists its messages.
            return Messages(path).First(match);
        }

        public void WaitForCache(string table, long count, int seconds)
        {
            // Needs the exact count, for example 0 once every cached event has been sent and
            // deleted.
            Until(() => Cached(table) == count, seconds, count + " row(s) in " + table + ":\n" + Log);
        }

        /// <summary>
        /// Calls the exporter stand-in as its user; body is sent as JSON when given.
        /// </summary>
        public JToken Exporter(string path, object body = null)
        {
            var client = new WebClient();
            // The exporter script was started with the same PacsUser and PacsPassword, so these
            // Basic credentials match the ones the agent uses.
            client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(PacsUser + ":" + PacsPassword));
            string url = "http://127.0.0.1:" + ExporterPort + path;
            // GET when body is null, otherwise a POST of the JSON; the reply is parsed either way,
            // so it must itself be JSON.
            return JToken.Parse(body == null ? client.DownloadString(url) : client.UploadString(url, JsonConvert.SerializeObject(body)));
        }

        public long Cached(string table)
        {
            // Opens the agent's cache file in Dir directly, while the agent may still be using it;
            // count(*) comes back as a long.
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(Dir, "AccessEvents.sqlite")))
            {
                connection.Open();
                using (var command = new SQLiteCommand("SELECT count(*) FROM " + table, connection))
                {
                    return (long)command.ExecuteScalar();
                }
            }
        }

        public void StartPlatform()
        {
            // Starts a fresh platform process on the unchanged PlatformPort, for example after
            // StopPlatform; the config file name resolves against Dir, the working directory.
            platform = StandIn(PlatformPort, "ipaas_platform.py --key " + ApiKey + " --config agent-config.json");
        }

        public void StopPlatform()
        {
            // With nothing listening on the port, every platform call fails until StartPlatform,
            // which is how the tests make sends fail.
            platform.Kill();
            platform.WaitForExit();
        }

        public void Dispose()
        {
            // In service mode the agent runs outside any Process held here, so it is stopped
            // through its lock file, and the log is watched for the exit line before the folder is
            // removed.
            if (service && File.Exists(Path.Combine(Dir, "agent.lock")))
            {
                Stop();
                Until(() => Log.Contains("Exiting service"), 30, "the service to stop");
            }
            // Kills any of the three processes still running; ones never started or already exited
            // are skipped.
            foreach (Process process in new[] { agent, platform, exporter })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            Directory.Delete(Dir, true);
        }

        private void WriteSettings()
        {
            var config = new XmlDocument();
            // Starts each time from the repository's App.config, so no setting carries over from
            // an earlier write.
            config.Load(Path.Combine(Root, "src", "App.config"));
            foreach (var setting in Settings)
            {
                ((XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='" + setting.Key + "']")).SetAttribute("value", setting.Value);
            }
            ((XmlElement)config.SelectSingleNode("/configuration/log4net/root/level")).SetAttribute("value", "DEBUG");
            // Saved under the name .NET reads for MelviLin.exe, with the log4net root level raised
            // to DEBUG.
            config.Save(Path.Combine(Dir, "MelviLin.exe.config"));
        }

        private Process StandIn(int port, string scriptAndArguments)
        {
            // Runs the script from stubs/ inside Dir with its output in a file named after the
            // port, for example 40123.out for port 40123.
            Process process = Launch("python3 " + Path.Combine(Root, "stubs", scriptAndArguments) + " --port " + port, port + ".out");
            // Ready once a TCP connect to the port succeeds; a refused connect means the script is
            // not listening yet.
            Until(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 20, scriptAndArguments + " to listen on " + port);
            return process;
        }

        /// <summary>
        /// Runs a command in the run's folder with its output in a file there, since a pipe that
        /// nobody reads would stall it.
        /// </summary>
        private Process Launch(string command, string output)
        {
            // exec makes the shell replace itself with the command, so the returned Process is the
            // command itself and Kill and WaitForExit reach it; stdin is redirected so Stop can
            // send Enter.
            return Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec " + command + " > " + output + " 2>&1\"")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
            });
        }

        private static void Until(Func<bool> condition, int seconds, string what)
        {
            // Polls every 250 ms; for example, 20 seconds allows about 80 checks before
            // Assert.True fails with "Timed out waiting for" and the given text.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
                Thread.Sleep(250);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free port, which is read back and released for a script
            // to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one folder at a time from the test output folder until it reaches the one
            // that holds stubs/ipaas_platform.py.
            while (!File.Exists(Path.Combine(dir, "stubs", "ipaas_platform.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }
    }
}
