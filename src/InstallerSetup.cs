/*
 * Installs or reinstalls the Windows service during setup and writes the setup parameters into the
 * installed executable's config file. Install reads each parameter from the installer context and
 * strips typographic quotes from it. It then branches on whether a service named SERVICENAME is
 * already registered: an existing one is stopped and started again on Committed, while a new one
 * gets the service and process installers added so that base.Install registers it. The config file
 * is rewritten before base.Install runs. The API key and both passwords pass through
 * Secure.EncryptString, and the other values are stored as given.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Linq;
using log4net;
using System.Xml;
using MelviLin.utils;

namespace MelviLin
{
    /// <summary>
    /// RunInstaller(true) lets InstallUtil and setup custom actions find and run this installer
    /// from the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerSetup : System.Configuration.Install.Installer
    {
        /// <summary>
        /// These are the four typographic quotes that ClearSmartQuotes deletes from every
        /// parameter, so a value typed as “abc” is stored as abc.
        /// </summary>
        const string LEFT_SINGLE_QUOTE = "\u2018";
        const string RIGHT_SINGLE_QUOTE = "\u2019";
        const string LEFT_DOUBLE_QUOTE = "\u201C";
        const string RIGHT_DOUBLE_QUOTE = "\u201D";

        /// <summary>
        /// Must match the ServiceName set in AlrorixIpaasAgent, or the existence check, stop and
        /// start would address a different service.
        /// </summary>
        const string SERVICENAME = "AlrorixIpaasAgent";
        const string DISPLAYNAME = "Alrorix PACS Agent";
        const string DESCRIPTION = "The Alrorix iPaaS enabled integration with Phystical Access Control Systems";
        /// <summary>
        /// Both fields are static and are replaced by each constructor. Install adds them to
        /// Installers only when the service does not exist yet.
        /// </summary>
        private static ServiceInstaller serviceInstaller;
        private static ServiceProcessInstaller processInstaller;
        private System.ComponentModel.IContainer components;
        private MelviLin.service.AlrorixIpaasAgent alrorixIpaasAgent1;
        public InstallerSetup()
        {
            // InitializeComponent runs first. The two installers are created here but do nothing
            // until SetupService and SetupProcessService add them to Installers.
            InitializeComponent();

            processInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();
        }

        private bool DoesServiceExist()
        {
            // Matches on the service name, not the display name, using an exact, case-sensitive
            // string comparison.
            return ServiceController.GetServices().Any(s => s.ServiceName == SERVICENAME);
        }

        /// <summary>
        /// The signature matches InstallEventHandler so that it can be attached to a Committed
        /// event. It runs after the install is committed, so the service starts with the config
        /// already rewritten. Start does not wait for the Running state.
        /// </summary>
        private void StartService(Object sender, InstallEventArgs e)
        {
            using (ServiceController controller = new ServiceController(SERVICENAME))
            {
                controller.Start();
            }
        }

        private void StopService()
        {
            ServiceController controller = new ServiceController(SERVICENAME);
            // CanStop is false for a service that is already stopped, which is then left alone.
            // Otherwise the code waits, with no timeout, for Stopped, so the config file is
            // rewritten only after the service has let go of it.
            if (controller.CanStop)
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            controller.Close();
        }

        private void SetupService()
        {
            // Automatic start makes the service start at boot. The settings take effect only when
            // base.Install runs the installer added below.
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = SERVICENAME;
            serviceInstaller.Description = DESCRIPTION;
            serviceInstaller.DisplayName = DISPLAYNAME;
            Installers.Add(serviceInstaller);
        }

        private void SetupProcessService(string USERNAME, string PASSWORD)
        {
            // The service runs as LocalSystem. The StartService handler is attached to this
            // installer's Committed event, so a fresh install also starts the service once it is
            // committed.
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Committed += new InstallEventHandler(StartService);
            Installers.Add(processInstaller);
        }

        /// <summary>
        /// Maps null, meaning a parameter that was not passed, to an empty string, and removes the
        /// quote characters rather than replacing them, wherever they appear in the string.
        /// </summary>
        private string ClearSmartQuotes(string input)
        {
            if (input == null)
            {
                input = "";
            }

            return input.Replace(LEFT_SINGLE_QUOTE, string.Empty).Replace(RIGHT_SINGLE_QUOTE, string.Empty).Replace(LEFT_DOUBLE_QUOTE, string.Empty).Replace(RIGHT_DOUBLE_QUOTE, string.Empty);
        }

        private void AddConfigurationFileDetails(string BASEURL, string APIKEY, string PACSCONNCTORSERVERNAME,
            string PACSCONNCTORUSERNAME, string PACSCONNCTORPASSWORD, string PROXY_URL, string PROXY_USERNAME, string PROXY_DOMAIN, string PROXY_PASSWORD)
        {
            try
            {
                // The config path is derived from the installed executable, e.g. C:\x\MelviLin.exe
                // gives C:\x\MelviLin.exe.config.
                string configFile = Context.Parameters["assemblypath"] + ".config";
                //Keep original config file if no API Key is provided
                if (File.Exists(configFile) && String.IsNullOrWhiteSpace(APIKEY))
                {
                    // Returning here skips every edit, so with a blank API key all the other
                    // values passed in, such as base URL and proxy settings, are ignored as well.
                    return;
                }

                // If the file does not exist, Load throws FileNotFoundException, and the exception
                // propagates out of Install before base.Install runs.
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(configFile);
                XmlNode configNode = null;
                // Scans only top-level nodes; if several are named configuration, the last one
                // wins. If none matches, nothing is edited but the document is still saved.
                foreach (XmlNode node in xmlDoc.ChildNodes)
                {
                    if (node.Name == "configuration")
                    {
                        configNode = node;
                    }
                }

                if (configNode != null)
                {
                    XmlNode appSettingsNode = null;
                    foreach (XmlNode node in configNode.ChildNodes)
                    {
                        if (node.Name == "appSettings")
                        {
                            appSettingsNode = node;
                        }
                    }

                    if (appSettingsNode != null)
                    {
                        // Only existing entries are updated. Settings missing from the file are
                        // never added, and keys not listed in the switch keep their values.
                        foreach (XmlNode node in appSettingsNode.ChildNodes)
                        {
                            // Attributes is null for non-element nodes such as comments and
                            // whitespace, which are skipped.
                            if (node.Attributes != null)
                            {
                                // Every entry whose key is matched below needs a value attribute,
                                // because the assignment goes straight to it.
                                XmlAttribute valueAttribute = node.Attributes["value"];

                                if (node.Attributes["key"] != null)
                                {
                                    switch (node.Attributes["key"].Value)
                                    {
                                        case "apiKey":
                                            // Because ClearSmartQuotes turns a missing parameter
                                            // into an empty string, any matched key whose
                                            // parameter was not passed is overwritten with an
                                            // empty value, or with the encryption of an empty
                                            // string for the secrets.
                                            valueAttribute.Value = Secure.EncryptString(APIKEY);
                                            break;
                                        case "baseUrl":
                                            valueAttribute.Value = BASEURL;
                                            break;
                                        case "pacsConnectorServerName":
                                            valueAttribute.Value = PACSCONNCTORSERVERNAME;
                                            break;
                                        case "pacsConnectorUsername":
                                            valueAttribute.Value = PACSCONNCTORUSERNAME;
                                            break;
                                        case "pacsConnectorPassword":
                                            valueAttribute.Value = Secure.EncryptString(PACSCONNCTORPASSWORD);
                                            break;
                                        case "proxyUrl":
                                            valueAttribute.Value = PROXY_URL;
                                            break;
                                        case "proxyUsername":
                                            valueAttribute.Value = PROXY_USERNAME;
                                            break;
                                        case "proxyDomain":
                                            valueAttribute.Value = PROXY_DOMAIN;
                                            break;
                                        case "proxyPassword":
                                            valueAttribute.Value = Secure.EncryptString(PROXY_PASSWORD);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Overwrites the file at the same path it was loaded from.
                xmlDoc.Save(configFile);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The stop and the config rewrite happen before base.Install. If either throws,
        /// base.Install is never reached, so no registration takes place.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // InstallContext fills Context.Parameters from /NAME=value arguments and looks up keys
            // without regard to case. The user name and password use the PACSCONNECTOR spelling
            // here even though the locals are spelled PACSCONNCTOR.
            string BASEURL = ClearSmartQuotes(Context.Parameters["BASEURL"]);
            string APIKEY = ClearSmartQuotes(Context.Parameters["APIKEY"]);
            string PACSCONNCTORSERVERNAME = ClearSmartQuotes(Context.Parameters["PACSCONNCTORSERVERNAME"]);
            string PACSCONNCTORUSERNAME = ClearSmartQuotes(Context.Parameters["PACSCONNECTORUSERNAME"]);
            string PACSCONNCTORPASSWORD = ClearSmartQuotes(Context.Parameters["PACSCONNECTORPASSWORD"]);
            string PROXY_URL = ClearSmartQuotes(Context.Parameters["PROXY_URL"]);
            string PROXY_USERNAME = ClearSmartQuotes(Context.Parameters["PROXY_USERNAME"]);
            string PROXY_DOMAIN = ClearSmartQuotes(Context.Parameters["PROXY_DOMAIN"]);
            string PROXY_PASSWORD = ClearSmartQuotes(Context.Parameters["PROXY_PASSWORD"]);

            // On reinstall the service is stopped and its registration is left alone; the
            // installers are added only for a new service, so this installer's own Committed
            // starts it again.
            if (DoesServiceExist())
            {
                StopService();
                Committed += new InstallEventHandler(StartService);
            }
            else
            {
                SetupService();
                SetupProcessService("", "");
            }

            AddConfigurationFileDetails(BASEURL, APIKEY, PACSCONNCTORSERVERNAME, PACSCONNCTORUSERNAME, PACSCONNCTORPASSWORD,
            PROXY_URL, PROXY_USERNAME, PROXY_DOMAIN, PROXY_PASSWORD);

            // base.Install runs any child installers added above. The Committed handlers fire
            // later, during the Commit phase.
            base.Install(stateSaver);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes components only when called through Dispose(), not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates a service instance with the same SERVICENAME, so the installer and the service
        /// agree on the name.
        /// </summary>
        private void InitializeComponent()
        {
            this.alrorixIpaasAgent1 = new MelviLin.service.AlrorixIpaasAgent();
            //
            // alrorixIpaasAgent1
            //
            this.alrorixIpaasAgent1.ExitCode = 0;
            this.alrorixIpaasAgent1.ServiceName = SERVICENAME;
        }
    }
}
