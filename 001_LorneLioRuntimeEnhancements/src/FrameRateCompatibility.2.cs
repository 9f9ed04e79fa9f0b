namespace LorneLio.Runtime.Enhancements;

/// <summary>
/// Ordered from no identity evidence to an exact build match, with Mismatch last.
/// </summary>
public enum FrameRateIdentityMatch {
	Unknown,
	TitleOnly,
	SourcePrefixOnly,
	ExactBuild,
	Mismatch,
}

public enum FrameRateSupportState { Supported, ResearchOnly, Unsupported }

public enum FrameRateMechanism {
	StaticExecutable,
	RuntimeDynamic,
	Mixed,
	GuestPlugin,
	Native60Baseline,
	Unknown,
}

public enum FrameRateOriginalEvidence { NotProvided, UpstreamRestoreValuesOnly, VerifiedExactExecutable }
