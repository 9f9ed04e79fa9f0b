/*
 * Error categories for the runtime services, plus whether a save mapping is unverified or verified
 * by an adapter.
 */
using System.Runtime.CompilerServices;

namespace LorneLio.Runtime.Services;

public enum ServiceError
{
    InvalidInput,
    UnsafePath,
    Busy,
    CorruptData,
    NotFound,
    Conflict,
    Unavailable,
    ExperimentalOptInRequired,
    UnverifiedSaveMapping,
    RecoveryRequired
}

public enum SaveMappingVerification
{
    Unverified,
    AdapterVerified
}
