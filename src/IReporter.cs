/*
 * A report step, run with a ReporterContext passed to Report.
 */
namespace Diagnostics
{
    public interface IReporter
    {
        void Report(ReporterContext context);
    }
}
