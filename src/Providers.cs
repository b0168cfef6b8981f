/*
 * Fixes which reporters Host runs and in what order. Array order becomes the order of sections and
 * nav entries, with Summary always first and Report logs always last.
 */
using Diagnostics.Reporters;

namespace Diagnostics
{
	static class Providers
	{
		/// <summary>
		/// Instances are static and shared by every run, so any state a reporter keeps carries over
		/// from one run to the next.
		/// </summary>
		public static readonly IReporter[] Reporters =
		{
			new OSReporter(),
			new ComputerReporter(),
			new IXDEFENSoftwareReporter(),
			new DotNetVersionsReporter(),
			new CertificatesReporter(),
			new DeviceFiltersReporter(),
			new DiskReporter(),
			new EventLogsReporter(),
			new FileAssociationReporter(),
			new HostsReporter(),
			new InstalledProgramsReporter(),
			new IXDEFENDriverReporter(),
			new IXDEFENInstalledFilesReporter(),
			new IXDEFENRegistryReporter(),
			new RegistrySecurityReporter(),
			new RestartActionsReporter(),
			new ServiceRegistrationReporter(),
			new ShellIconOverlaysReporter(),
			new StartupTasksReporter(),
			new SystemRegistrationReporter(),
			new TimeMachineFolderRegistrationReporter(),
			new WindowsErrorReportingReporter(),
			new SollazaLogsReporter(),
			new SetupApiLogsReporter(),
			new SetupLogsReporter(),
			new HardwareReporter(),
			new SystemInfoReporter()
		};

		/// <summary>
		/// Empty, so there are no fixers.
		/// </summary>
		public static readonly IFixer[] Fixers =
		{
		};
	}
}
