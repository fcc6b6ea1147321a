using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text;
using CleanCash.Classes;
using CleanCash.Classes.Config;
using log4net;
using log4net.Config;

namespace CleanCash.Service
{
	/// <summary>
	/// Windows service that wires up the port, unit, routing, security and statistics subsystems
	/// and restarts them all when a watched configuration file changes.
	/// </summary>
	public class CleanCashService : ServiceBase
	{
		#region Fields

		/// <summary>
		/// Port check interval in seconds, passed to StatusCheckWorker as a TimeSpan.
		/// </summary>
		private const int PortCheckInterval = 4;

		/// <summary>
		/// Commonly logger.
		/// </summary>
		private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private Http _http;
		private IPortManager _portManager;
		private IUnitManager _unitManager;
		private StatusCheckWorker _statusCheckWorker;
		private StatisticsManager _statisticsManager;
		private IConfigurationFilesManager _configurationFilesManager;

		#endregion

		#region Methods

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "CleanCashService";
		}

		#endregion

		#region Constructor methods

		public CleanCashService()
		{
			InitializeComponent();
		}
		#endregion

		protected override void OnStart(string[] args)
		{
			try
			{
				Log.Debug("Configure log4net");
				XmlConfigurator.Configure();
				Log.InfoFormat("Starting service v{0} on platform {1} ({2}, .Net {3})", GetType().Assembly.GetName().Version, Environment.OSVersion.VersionString, Environment.OSVersion.Platform, System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion());

				_configurationFilesManager = new ConfigurationFilesManager();
				Configuration config = _configurationFilesManager.Load();
				_statisticsManager = new StatisticsManager();

				// Configure must run after the configuration files manager is loaded, since it
				// subscribes to its change event and the router registers included files on it.
				CleanCashConfigSection ccsSection = Configure(config, out _portManager, out _unitManager, out TimeSpan statusCheckWorkerInterval, out ISecurityManager securityManager);
				IRoutingTable routingTable;
				ConfigureRouter(config, _unitManager, out routingTable);

				System.Security.Cryptography.X509Certificates.X509Certificate certificate = null;
				if (ccsSection.HttpListener.HTTPS) certificate = Http.LoadCertificate(ccsSection.HttpListener.X509Certificate, ccsSection.HttpListener.X509Password);

				_http = new Http(ccsSection.HttpListener.Port, certificate, ccsSection.HttpListener.Logging, ccsSection.HttpListener.AdminConsole);
				CcsContext ccsContext = new CcsContext(_http, _portManager, _unitManager, routingTable, securityManager, _statisticsManager, _configurationFilesManager);
				// The context must be published before the HTTP server starts so incoming requests
				// can resolve it.
				CcsContext.SetCurrent(ccsContext);
				_http.Start();

				_statusCheckWorker = new StatusCheckWorker(_unitManager, statusCheckWorkerInterval, new TimeSpan(0, 0, 0, PortCheckInterval));

				StringBuilder serviceStarted = new StringBuilder();
				serviceStarted.AppendFormat("Service started at port {0}", ccsSection.HttpListener.Port);
				if (ccsSection.HttpListener.HTTPS)
				{
					serviceStarted.Append(" using https.");
					if (certificate != null)
						serviceStarted.AppendFormat(" Certificate expires {0}", certificate.GetExpirationDateString());
				}
				Log.Info(serviceStarted);
			}
			catch (Exception ex)
			{
				Log.Fatal("Service failed to start", ex);
				// Tears down whatever subsystems were created before the failure; OnStop tolerates
				// null fields, so a partial start is fine.
				OnStop();
				CcsContext.ClearCurrent();
				ExitCode = -1;
				// Rethrowing makes the service controller see the start as failed, with ExitCode
				// -1.
				throw;
			}

			// Subscribed only after a successful start; OnStop unsubscribes, so a restart does not
			// add a second handler.
			AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;

			RuntimeConfigHelper.UpdateConfigurationRuntimeLegacyUnhandledExceptionPolicy();
		}

		/// <summary>
		/// Restarts the service in process when a config file changes. The lock, which OnStop takes
		/// too, keeps overlapping change events and a stop from interleaving a stop and a start.
		/// </summary>
		private void ConfigFilesManagerOnConfigChange(object sender, EventArgs e)
		{
			lock (this)
			{
				// An event from a manager that a stop has already released restarts nothing.
				if (sender != _configurationFilesManager)
					return;
				Log.Info("Config file changed. Restarting service.");
				OnStop();
				// Cached sections must be refreshed after OnStop and before OnStart, or OnStart
				// would read the old values.
				System.Configuration.ConfigurationManager.RefreshSection("CleanCash");
				System.Configuration.ConfigurationManager.RefreshSection("Router");
				System.Configuration.ConfigurationManager.RefreshSection("log4net");
				// OnStart creates a new configuration files manager and subscribes this handler to
				// it again, so the disposed manager's subscription is not carried over.
				try
				{
					OnStart(new string[0]);
				}
				catch (Exception)
				{
					// OnStart has logged the failure and stopped everything; a new manager keeps
					// watching the file, so that a corrected config starts the service again.
					_configurationFilesManager = new ConfigurationFilesManager();
					_configurationFilesManager.OnConfigurationChange += ConfigFilesManagerOnConfigChange;
				}
			}
		}

		/// <summary>
		/// Stops subsystems in dependency order: HTTP first so no new requests arrive, then the
		/// status worker, then ports and units. Each field is nulled, so a second call does
		/// nothing.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		protected override void OnStop()
		{
			AppDomain.CurrentDomain.UnhandledException -= CurrentDomainUnhandledException;

			Log.Info("Stopping service");

			if (_http != null)
			{
				Log.Debug("- Stopping http server");
				_http.Stop();
				_http.Dispose();
				_http = null;
			}

			if (_statusCheckWorker != null)
			{
				Log.Debug("- Stopping StatusCheckWorker");
				_statusCheckWorker.Dispose();
				 _statusCheckWorker = null;
			}

			if (_portManager != null)
			{
				Log.Debug("- Stopping PortManager");
				// The port manager has no Dispose here; turning auto-detection off stops it before
				// the units it feeds are disposed.
				_portManager.AutoDetectionEnabled = false; 
			}

			if (_unitManager != null)
			{
				Log.Debug("- Stopping UnitManager");
				_unitManager.Dispose();
				_unitManager = null;
			}
			_portManager = null; // easier to null check

			if (_statisticsManager != null)
			{
				Log.Debug("- Stopping StatisticsManager");
				_statisticsManager.Dispose();
				_statisticsManager = null;
			}

			if (_configurationFilesManager != null)
			{
				Log.Debug("- Stopping ConfigurationFilesManager");
				_configurationFilesManager.Dispose();
				_configurationFilesManager = null;
			}

			Log.Debug("- Subsystems stopped");

			CcsContext.ClearCurrent();

			Log.Info("Service stopped");
		}

		/// <summary>
		/// Configures CleanCash service from config file and reads values for other variables out of it.
		/// </summary>
		private CleanCashConfigSection Configure(Configuration config, out IPortManager portManager, out IUnitManager unitManager, out TimeSpan statusCheckWorkerInterval, out ISecurityManager securityManager)
		{
			Log.Debug("Configure()");
			// config is the file on disk as OnStart loaded it: Mono's RefreshSection does not reload a
			// cached section, so a restart after a config change would otherwise start with the old values.
			CleanCashConfigSection section = config.GetSection("CleanCash") as CleanCashConfigSection;
			if (section == null)
				throw new NotSupportedException("No config");
			// Subscribing on each start is safe only because each start uses a new manager
			// instance.
			_configurationFilesManager.OnConfigurationChange += ConfigFilesManagerOnConfigChange;
			return section.Configure(out portManager, out unitManager, out statusCheckWorkerInterval, out securityManager);
		}

		private void ConfigureRouter(Configuration config, IUnitManager unitManager, out IRoutingTable routingTable)
		{
			Log.Debug("ConfigureRouter()");
			RouterConfigSection routerConfigSection = config.GetSection("Router") as RouterConfigSection;
			if (routerConfigSection == null)
				throw new NotSupportedException("No config");

			routerConfigSection.Configure(unitManager, out routingTable);

			// if the config is in an external file, save the path so we can watch it for changes.
			if (routerConfigSection.SectionInformation.ConfigSource.Length > 0)
			{
				string configPath;
				if (Path.IsPathRooted(routerConfigSection.SectionInformation.ConfigSource)) 
					configPath = routerConfigSection.SectionInformation.ConfigSource;
				else
					configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, routerConfigSection.SectionInformation.ConfigSource);

				_configurationFilesManager.AddIncludedConfigFile(configPath);
			}
		}

		private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (e.IsTerminating)
				Log.Fatal("Unhandled exception, terminating", e.ExceptionObject as Exception);
			else
				Log.Error("Unhandled exception", e.ExceptionObject as Exception);
		}

		#endregion

	}

	[RunInstaller(true)]
	public class CleanCashProjectInstaller : Installer
	{
		public CleanCashProjectInstaller()
		{
			ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
			ServiceInstaller serviceInstaller = new ServiceInstaller();

			serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
			serviceInstaller.StartType = ServiceStartMode.Automatic;
			// Must match the ServiceName set in Program.Main, or the installed service will not
			// match the running one.
			serviceInstaller.ServiceName = "Clean Cash Server";

			Installers.Add(serviceInstaller);
			Installers.Add(serviceProcessInstaller);
		}
	}
}
