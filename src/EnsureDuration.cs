/*
 * Makes a using block last at least a given time: the stopwatch starts at construction, and
 * Dispose makes the calling thread sleep for whatever time remains.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IXDEFEN.Core;

namespace Diagnostics
{
	class EnsureDuration : Disposable
	{
		readonly TimeSpan _minimumDuration;
		readonly Stopwatch _stopwatch;

		public EnsureDuration(TimeSpan minimumDuration)
		{
			_minimumDuration = minimumDuration;
			_stopwatch = new Stopwatch();
			_stopwatch.Start();
		}

		protected override void Dispose(bool disposing)
		{
			_stopwatch.Stop();
			var elapsed = _stopwatch.Elapsed;
			if (elapsed < _minimumDuration)
			{
				Thread.Sleep(_minimumDuration - elapsed);
			}
		}
	}
}
