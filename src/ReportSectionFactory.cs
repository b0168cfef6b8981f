/*
 * Declares ReportSectionFactory as a class with no members or behaviour.
 */
namespace Diagnostics
{
	public class ReportSectionFactory
	{
		
	}
}
