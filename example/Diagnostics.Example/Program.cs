/*
 * Starts the library: loads the report template, runs every reporter into the output folder named
 * on the command line while printing each step's progress, and saves Report.html there. Ctrl+C
 * cancels the run between reporters, and what was gathered by then is still saved.
 */
using System;
using System.IO;
using System.Threading;
using HtmlAgilityPack;

namespace Diagnostics.Example
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("Usage: Diagnostics.Example.exe <output folder>");
				return 1;
			}

			var outputPath = args[0];
			var document = new HtmlDocument();
			document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Report.html"));

			using (var tokenSource = new CancellationTokenSource())
			using (var writer = new ReportWriter(document))
			using (var host = new Host(writer, outputPath))
			{
				Console.CancelKeyPress += (sender, e) =>
				{
					e.Cancel = true;
					tokenSource.Cancel();
				};

				try
				{
					host.RunAsync((message, progress) => Console.WriteLine($"{progress * 100:0}% {message}"), tokenSource);
				}
				catch (OperationCanceledException)
				{
					Console.WriteLine("Cancelled.");
				}

				var reportPath = Path.Combine(outputPath, "Report.html");
				writer.SaveAs(reportPath);
				Console.WriteLine(reportPath);
			}
			return 0;
		}
	}
}
