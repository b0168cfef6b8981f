/*
 * Queries event log entries whose provider is one of the driver and service names in the XPath
 * filter and builds a single table from them; any failure is written to the context log instead of
 * ending the report.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Diagnostics.Models;
using Diagnostics.Reporters.Helpers;

namespace Diagnostics.Reporters
{
	[DisplayName("Event Logs")]
	internal class EventLogsReporter : IReporter
	{
		public void Report(ReporterContext context)
		{
			try
			{
				context.CreateEntityTableBuilder(EventLogHelper.GetEventLogs("*[System[Provider[@Name='MDFSYSNT' or @Name='MDHFS' or @Name='MDAPFS' or @Name='MDRAID' or @Name='SoftRAID' or @Name='SoftRAID Service' or @Name='SRDisk']]]", 14u, 1000u).Cast<IEntityTableModel>()).Build();
			}
			catch (Exception e)
			{
				context.Log("Error retrieving IXDEFEN event logs: \n" + e.Message);
			}
		}
	}
}
