/*
 * Runs every reporter in Providers.Reporters, in array order, against one ReportWriter, and
 * creates the output folder first. Each reporter gets a new ReporterContext, and progress is
 * announced before and after it runs through the Progress event and an optional callback. A
 * reporter's exception is logged and the loop goes on. Cancellation is checked only between
 * reporters. The closing log entry and the final callback are issued even when cancellation or
 * another exception ends the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

using IXDEFEN.Core;

using Diagnostics.Models;

using System.Threading;

using System.ComponentModel;

namespace Diagnostics
{
	public class Host : Disposable
	{
		readonly ReportWriter _reportWriter;
		readonly string _outputPath;

		public Host(ReportWriter reportWriter, string outputPath)
		{
			_reportWriter = reportWriter;
			_outputPath = outputPath;
		}

		public event EventHandler<ProgressEventArgs> Progress;

		public void Run()
		{
			// Synchronous path with no callback and no token; unlike RunAsync it logs no starting
			// entry.
			ReportRunner(null, null);
		}

		/// <summary>
		/// Runs on the calling thread; a cancellation leaves this method as an
		/// OperationCanceledException.
		/// </summary>
		public void RunAsync(Action<string, double> progressCallback, CancellationTokenSource tokenSource)
		{
			_reportWriter.Log("Starting report.");
			ReportRunner(progressCallback, tokenSource);
		}

		void ReportRunner(Action<string, double> progressCallback, CancellationTokenSource tokenSource)
		{
			Directory.CreateDirectory(_outputPath);
			// Example of the callback's progress value: with 27 reporters it is 0 before the
			// first, 26/27 (about 0.96) before the last, and 1 only when the finally block runs.
			try
			{
				// Run all diagnostics in the array
				for (int i = 0; i < Providers.Reporters.Length; i++)
				{
					// Check if the tokenSource is null, meaning no async
					if (tokenSource != null)
					{
						// Throws before the next reporter starts, so a reporter that is already
						// running is never interrupted.
						tokenSource.Token.ThrowIfCancellationRequested();
					}

					// Get the current reporter from the collection
					var reporter = Providers.Reporters[i];

					// Setup a context for the current reporter
					var context = new ReporterContext(_reportWriter, reporter.GetType(), _outputPath);

					// Get diagnostics name from the type name
					string title = reporter.GetType().Name;

					// Log that the reporter has been initiated
					context.Log("Starting " + title + ".");

					// Use the display name attribute if present instead of type name
					var displayName = reporter.GetType().GetCustomAttributes(typeof(DisplayNameAttribute), false).OfType<DisplayNameAttribute>().FirstOrDefault()?.DisplayName ?? title;

					// Raise the progress event with current reporter data
					Progress?.Invoke(this, new ProgressEventArgs(i, Providers.Reporters.Length, displayName));

					// Get the display name of the reporter
					string message = DisplayNameHelper.GetDisplayName(Providers.Reporters[i].GetType());

					// Calculate current progress percentage
					double progress = (double)i / Providers.Reporters.Length;

					// If callback is sent, then report the name of the current diag and percent done
					progressCallback?.Invoke(message, progress);

					// A failure is logged with an "Error" prefix, which ReportWriter shows in
					// bold, and the loop continues; the minimum duration still applies when Report
					// throws, because disposal runs during unwinding.
					try
					{
						// Take a minimum of 73 milliseconds before completing the diagnostic.
						using (new EnsureDuration(TimeSpan.FromSeconds(0.073)))
						{
							// Run the reporter
							reporter.Report(context);
						}
					}
					catch (Exception ex)
					{
						// We had an error while trying to report, but do not stop
						context.Log("Error: " + ex.Message);
					}
					finally
					{
						// Ensure we know that this reporter is finished
						context.Log("Finished " + reporter.GetType().Name + ".");
					}

					// Raise the progress event for the completed item
					Progress?.Invoke(this, new ProgressEventArgs(i + 1, Providers.Reporters.Length, displayName));
				}
			}
			finally
			{
				// To ensure we see the completion message and setup data and logs in the report
				_reportWriter.Log("Finished report.");
				// Notify that we are done
				progressCallback?.Invoke("Finished.", 1);
			}
		}

		/// <summary>
		/// Nothing to release; the writer passed in is not disposed here.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
		}
	}
}
