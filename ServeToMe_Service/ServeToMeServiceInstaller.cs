/*
 * Registers the ServeToMe service to run as LocalSystem with automatic start, and manages a
 * Windows Firewall exception for the service executable. On commit, after the base install work,
 * it adds an inbound allow rule for the executable and then restarts the service. On uninstall, it
 * removes that rule before the base uninstall runs. Each firewall change first tries the newer
 * policy API and falls back to the older authorized-applications API. Outcomes are written to the
 * Application event log through an event source that is created on demand.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using NetFwTypeLib;

namespace ServeToMe_Service
{
	[DesignerCategory("")]
	[RunInstaller(true)]
	public class ServeToMeServiceInstaller : Installer
	{
        /// <summary>
        /// ProgID of the object used on the older firewall path to describe an authorized
        /// application.
        /// </summary>
        const string PROGID_AUTHORIZED_APPLICATION = "HNetCfg.FwAuthorizedApplication";
        /// <summary>
        /// Class ID passed to GetFirewallManager to create the older firewall manager object.
        /// </summary>
        const string CLSID_FIREWALL_MANAGER = "{304CE942-6E39-40D8-943A-B913C40C9CD4}";

		private ServiceProcessInstaller processInstaller;
		private ServiceInstaller serviceInstaller;

		public ServeToMeServiceInstaller()
		{
			processInstaller = new ServiceProcessInstaller();
			serviceInstaller = new ServiceInstaller();

			// Service will run under system account
			processInstaller.Account = ServiceAccount.LocalSystem;

			// Service will have Start Type of Automatic
			serviceInstaller.StartType = ServiceStartMode.Automatic;

			// Name Services as such
            serviceInstaller.ServiceName = ServeToMe_Server.ServerController.ServeToMeServiceName;

			// Add installers to collection. Order is not important.
			Installers.Add(serviceInstaller);
			Installers.Add(processInstaller);
		}

        /// <summary>
        /// Checked on every read, so the event source is created the first time any message is
        /// logged.
        /// </summary>
        public static string EventLogSourceName
        {
            get
            {
                string eventLogSource = "ServeToMe-Installer";
                string log = "Application";
                if (!EventLog.SourceExists(eventLogSource))
                {
                    EventLog.CreateEventSource(eventLogSource, log);
                }
                return eventLogSource;
            }
        }

        /// <summary>
        /// Swallows every exception, so a logging failure, such as lacking rights to create the
        /// event source, never aborts the install step that is logging.
        /// </summary>
        public static void LogEvent(string eventText, EventLogEntryType entryType)
        {
            try
            {
                EventLog.WriteEntry(EventLogSourceName, eventText, entryType);
            }
            catch
            {
            }
        }

        [SecurityPermission(SecurityAction.Demand)]
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
		}

        [SecurityPermission(SecurityAction.Demand)]
		public override void Commit(IDictionary savedState)
		{
			// The base commit runs first, so the firewall and restart steps happen only after the
			// base installers have committed.
			base.Commit(savedState);

            string targetDirectory = Context.Parameters["targetdir"];
            // The literal is two backslashes, and one of them is dropped: a target directory of
            // C:\App\\ becomes C:\App\, so appending the file name gives
            // C:\App\ServeToMe-Service.exe. The value must already end in a separator, because the
            // name is appended directly.
            if (targetDirectory.EndsWith("\\\\"))
            {
                targetDirectory = targetDirectory.Substring(0, targetDirectory.Length - 1);
            }
            string fileName = targetDirectory+"ServeToMe-Service.exe";
            if (AuthorizeApplication("ServeToMe-Service", fileName))
            {
                LogEvent("Added " + fileName + " as an exception to the Firewall", EventLogEntryType.Information);
            }
            else
            {
                LogEvent("Failed to add " + fileName + " as an exception to the Firewall", EventLogEntryType.Error);
            }

            // Restart the ServeToMe Service.
            ServiceController controller = new ServiceController(ServeToMe_Server.ServerController.ServeToMeServiceName);
            // Stop errors are ignored, so a service that is not running, or that fails to stop
            // within 10 seconds, does not prevent the start attempt below.
            try
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(10000));
            }
            catch
            { }
            // If the start fails or the service is not Running within 10 seconds, the timeout
            // exception is caught and an error is logged instead of failing the commit.
            try
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(10000));
            }
            catch
            {
                LogEvent("Failed to start "+ServeToMe_Server.ServerController.ServeToMeServiceName, EventLogEntryType.Error);
            }
		}

        [SecurityPermission(SecurityAction.Demand)]
		public override void Rollback(IDictionary savedState)
		{
			base.Rollback(savedState);
		}

        [SecurityPermission(SecurityAction.Demand)]
		public override void Uninstall(IDictionary savedState)
		{
            // Builds the same executable path as Commit, so the older path can remove the entry
            // keyed by that file name.
            string targetDirectory = Context.Parameters["targetdir"];
            if (targetDirectory.EndsWith("\\\\"))
            {
                targetDirectory = targetDirectory.Substring(0, targetDirectory.Length - 1);
            }
            string fileName = targetDirectory + "ServeToMe-Service.exe";
            if (DeauthorizeApplication("ServeToMe-Service", fileName))
            {
                LogEvent("Removed " + fileName + " as an exception to the Firewall", EventLogEntryType.Information);
            }
            else
            {
                LogEvent("Failed to remove " + fileName + " as an exception to the Firewall", EventLogEntryType.Error);
            }

            // The base uninstall is called last, after the firewall entry has been removed.
            base.Uninstall(savedState);
		}

        // Creates an instance of the firewall Manager
        private static NetFwTypeLib.INetFwMgr GetFirewallManager()
        {
            // Looks up the COM class by its ID and creates it. The as cast yields null if the
            // object does not expose INetFwMgr.
            Type objectType = Type.GetTypeFromCLSID(new Guid(CLSID_FIREWALL_MANAGER));
            return Activator.CreateInstance(objectType) as NetFwTypeLib.INetFwMgr;
        }

        // Authorizes applications as exceptions to the firewall
        private bool AuthorizeApplication(string title, string applicationPath)
        {
            // Try Vista
            try
            {
                // A null type means the newer policy object is not registered. Throwing sends
                // control to the catch block, so the older API is tried next.
                Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (type == null)
                {
                    throw (new Exception());
                }
                NetFwTypeLib.INetFwPolicy2 fwPolicy2 = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(type);
                NetFwTypeLib.INetFwRule fwRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwRule"));

                // Builds an enabled inbound allow rule for this one executable, on all interface
                // types, with edge traversal turned on.
                fwRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                fwRule.Description = "Allow StreamToMe to connect to this computer.";
                fwRule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                fwRule.Name = title;
                fwRule.ApplicationName = applicationPath;
                fwRule.Enabled = true;
                fwRule.EdgeTraversal = true;
                fwRule.InterfaceTypes = "All";

                fwPolicy2.Rules.Add(fwRule);
                LogEvent("Added Vista firewall entry.", EventLogEntryType.Information);
                // Returns as soon as the rule is added, so the older API is not used when the
                // newer one succeeds.
                return true;
            }
            catch (Exception exc)
            {
                // The failure is logged with the full exception text, and the method falls through
                // to the older API.
                LogEvent("Vista firewall entry failed." + exc.ToString(), EventLogEntryType.Error);
            }

            // Try XP
            try
            {
                Type type = Type.GetTypeFromProgID(PROGID_AUTHORIZED_APPLICATION);
			    // If the object does not expose the interface, app is null. The next line then
			    // throws, and that exception is caught and turned into a false result.
			    NetFwTypeLib.INetFwAuthorizedApplication app = Activator.CreateInstance(type) as NetFwTypeLib.INetFwAuthorizedApplication;
			    app.Name = title;
			    app.ProcessImageFileName = applicationPath;
			    app.Scope = NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
			    app.IpVersion = NetFwTypeLib.NET_FW_IP_VERSION_.NET_FW_IP_VERSION_ANY;
			    app.Enabled = true;
			
			    NetFwTypeLib.INetFwMgr mgr = GetFirewallManager();
			    // Adds the entry only to the current firewall profile.
			    mgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Add(app);
            }
            catch
            {
                // Reached only after both APIs have failed, and gives the only false result.
                return false;
            }

            return true;
        }

        // Deauthorizes applications as exceptions to the firewall
        private bool DeauthorizeApplication(string title, string applicationPath)
        {
            // Try Vista
            try
            {
                Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (type == null)
                {
                    throw (new Exception());
                }
                NetFwTypeLib.INetFwPolicy2 fwPolicy2 = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(type);

                // The newer API removes the rule by its name, which is the title used when it was
                // added.
                fwPolicy2.Rules.Remove(title);
                return true;
            }
            catch
            {
            }

            // Try XP
            try
            {
                NetFwTypeLib.INetFwMgr mgr = GetFirewallManager();
                // The older API removes the entry by the executable path, not by the title.
                mgr.LocalPolicy.CurrentProfile.AuthorizedApplications.Remove(applicationPath);
            }
            catch
            {
                return false;
            }

            return true;
        }
	}
}
