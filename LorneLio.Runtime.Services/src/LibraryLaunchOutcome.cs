/*
 * Outcomes of launching a library entry, from started through completed, failed or interrupted.
 */
namespace LorneLio.Runtime.Services;

public enum LibraryLaunchOutcome
{
    Started,
    Completed,
    Failed,
    Interrupted
}
