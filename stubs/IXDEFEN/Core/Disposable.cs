/*
 * Stand-in for the maker's IXDEFEN.Core Disposable base class, which no package registry serves.
 * Written from its callers in src (Host, ReportWriter, EnsureDuration): Dispose() hands over to
 * the derived class's Dispose(bool) with true and suppresses finalization. There is no finalizer,
 * so Dispose(bool) is only ever called with true.
 */
using System;

namespace IXDEFEN.Core
{
	public abstract class Disposable : IDisposable
	{
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected abstract void Dispose(bool disposing);
	}
}
