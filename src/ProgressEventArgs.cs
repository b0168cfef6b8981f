/*
 * Immutable progress snapshot; Host raises it with Current running from 0 to Total, together with
 * the reporter's display name.
 */
namespace Diagnostics
{
    public class ProgressEventArgs
    {
	    public ProgressEventArgs(int current, int total, string message)
	    {
		    Current = current;
		    Total = total;
		    Message = message;
	    }

	    public int Current { get; }
	    public int Total { get; }
	    public string Message { get; }
    }
}
