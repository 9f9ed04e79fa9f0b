/*
 * Status values for enhancements, and for receipts that track applying or rolling back changes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorneLio.Runtime.Services;

public enum EnhancementStatus
{
    /// <summary>
    /// Under System.Text.Json's string enum converter this member is written as research_candidate.
    /// </summary>
    [JsonStringEnumMemberName("research_candidate")]
    ResearchCandidate,
    Experimental,
    Qualified,
    Unsupported
}

public enum EnhancementReceiptStatus
{
    Prepared,
    Applied,
    RolledBack,
    Failed,
    [JsonStringEnumMemberName("recovery_required")]
    RecoveryRequired,
    Pending,
    ApplyUnknown,
    RollbackUnknown
}
