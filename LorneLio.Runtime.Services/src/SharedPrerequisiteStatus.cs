/*
 * Immutable status pairing read-only lists of source revisions and outcomes.
 */
using System.Collections.Generic;

namespace LorneLio.Runtime.Services;

public sealed record SharedPrerequisiteStatus(
    IReadOnlyList<SharedPrerequisiteRevision> Sources,
    IReadOnlyList<SharedPrerequisiteOutcome> Outcomes);
