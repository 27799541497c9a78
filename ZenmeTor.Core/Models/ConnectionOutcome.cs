/*
 * Outcomes of a connection attempt; InProgress is zero, the default.
 */
namespace ZenmeTor.Core.Models;

public enum ConnectionOutcome
{
    InProgress = 0,
    Succeeded = 1,
    Failed = 2,
    Cancelled = 3,
}
