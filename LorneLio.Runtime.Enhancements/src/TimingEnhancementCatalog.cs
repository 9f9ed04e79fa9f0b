/*
 * Loads an embedded JSON catalog of timing patch recipes once, validates each recipe's identity,
 * and selects the single recipe that fits a title, full build ID and display version. Loading runs
 * in the static property initializer, so a missing or malformed catalog fails the catalog type's
 * initialization on first use. A selected recipe builds its own research-only frame-rate
 * assessment, whose wording and redistribution flag depend on whether the patch is embedded or
 * fetched from the author.
 */
using System.Reflection;
using System.Text.Json;

namespace LorneLio.Runtime.Enhancements;

public sealed record TimingEnhancementRecipe {
	public required string Id { get; init; }
	public required string TitleId { get; init; }
	public required string GameName { get; init; }
	public required IReadOnlyList<string> Versions { get; init; }
	public required string BuildIdPrefix { get; init; }
	public string? ExactBuildId { get; init; }
	public required string Mechanism { get; init; }
	public bool Embedded { get; init; }
	public required string SourceUrl { get; init; }
	public required string IdentitySourceUrl { get; init; }
	public required string Author { get; init; }
	public required string Caution { get; init; }
	public string? ArchiveUrl { get; init; }
	public string? ArchiveSha256 { get; init; }
	public int ArchiveBytes { get; init; }
	public IReadOnlyList<TimingPatchFile> Files { get; init; } = [];

	/// <summary>
	/// All conditions must hold: the build ID passes the 64-character FullHex check, title and
	/// build prefix compare case-insensitively, and the version must appear exactly (ordinal). When
	/// ExactBuildId is set, the whole build ID must also equal it.
	/// </summary>
	public bool Matches(string title, string fullBuild, string version) =>
		FrameRateCompatibilityCatalog.FullHex(fullBuild, 64) &&
		string.Equals(title, TitleId, StringComparison.OrdinalIgnoreCase) &&
		Versions.Contains(version, StringComparer.Ordinal) &&
		fullBuild.StartsWith(BuildIdPrefix, StringComparison.OrdinalIgnoreCase) &&
		(ExactBuildId is null || string.Equals(fullBuild, ExactBuildId, StringComparison.OrdinalIgnoreCase));

	public FrameRateCompatibilityAssessment Assessment(string fullBuild, string version) {
		// Status is fixed at ResearchOnly for every recipe. Enum.Parse throws if the catalog's
		// Mechanism text names no FrameRateMechanism member.
		var entry = new FrameRateCompatibilityEntry {
			Id = Id,
			TitleId = TitleId,
			GameName = GameName,
			DisplayVersion = version,
			UpstreamBuildIdPrefix = BuildIdPrefix,
			VerifiedBuildId = ExactBuildId,
			Status = FrameRateSupportState.ResearchOnly,
			Mechanism = Enum.Parse<FrameRateMechanism>(Mechanism),
			Summary = (Embedded
				? "Source-built timing module included. "
				: "Version-specific author patch is downloaded and hash-checked on first use, then cached for offline use. ") + Caution,
			ApplyBlockReason = "Experimental integration available; retail qualification is incomplete. " + Caution,
			ExpectedOriginalProvenance =
				"The native mount is bound to the complete inspected executable ID. The author's NSO identifier is retained at its original length, not padded into a verified identity. Original hook bytes are unverified.",
			RedistributionPermissionVerified = Embedded,
			SourceReferences = [
				new FrameRateSourceReference(
					SourceUrl, Author, null, null,
					Embedded
						? "GPL-2.0; corresponding source included."
						: "Fetched directly from the author for local use. The patch is not redistributed in NX binaries or source."),
				new FrameRateSourceReference(
					IdentitySourceUrl, Author, null, null,
					"Identity metadata source; not gameplay evidence."),
			],
			RequiredChecks = FrameRateCompatibilityCatalog.CommonValidationRequirements,
		};
		// The identity match is ExactBuild only when the recipe pins ExactBuildId; otherwise it is
		// SourcePrefixOnly.
		return new FrameRateCompatibilityAssessment(
			entry,
			ExactBuildId is null ? FrameRateIdentityMatch.SourcePrefixOnly : FrameRateIdentityMatch.ExactBuild,
			"Not gameplay-qualified. " + Caution);
	}
}

public static class TimingEnhancementCatalog {
	public static IReadOnlyList<TimingEnhancementRecipe> Entries { get; } = Read();

	public static TimingEnhancementRecipe? Select(string title, string fullBuild, string version) {
		var matches = Entries
			.Where(r => r.Matches(title, fullBuild, version))
			.Take(2)
			.ToArray();
		// Taking two matches is enough to detect ambiguity. Zero matches, or two overlapping
		// recipes, both yield null rather than an arbitrary pick.
		return matches is [var one] ? one : null;
	}

	/// <summary>
	/// The built-in ID counts as owned though it is not in the JSON. This lookup is case-sensitive,
	/// while the load-time duplicate check ignores case.
	/// </summary>
	public static bool IsOwnedId(string id) =>
		id == "builtin-totk-dfps-100" || Entries.Any(r => r.Id == id);

	private static IReadOnlyList<TimingEnhancementRecipe> Read() {
		using var stream = typeof(TimingEnhancementCatalog).Assembly
			.GetManifestResourceStream("LorneLio.Runtime.Enhancements.TimingEnhancements.json")
			?? throw new InvalidDataException("Timing enhancement catalog is missing.");
		var entries = JsonSerializer.Deserialize<TimingEnhancementRecipe[]>(stream)
			?? [];
		// A null deserialization becomes empty and is rejected. Identifiers differing only in case
		// count as duplicates.
		if (entries.Length == 0 || entries.Select(r => r.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != entries.Length)
			throw new InvalidDataException("Timing enhancement catalog contains missing or ambiguous recipes.");
		foreach (var recipe in entries) {
			// TitleId must pass the 16-character FullHex check, and the prefix must be exactly 40
			// or 64 hex digits. At least one version is required, and the ID must be at most 64
			// ASCII letters, digits or hyphens.
			if (!FrameRateCompatibilityCatalog.FullHex(recipe.TitleId, 16)
				|| recipe.BuildIdPrefix.Length is not (40 or 64)
				|| !recipe.BuildIdPrefix.All(Uri.IsHexDigit)
				|| recipe.Versions.Count == 0
				|| recipe.Id.Length > 64
				|| !recipe.Id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
				throw new InvalidDataException("Timing enhancement identity is invalid.");
		}
		// The lists are copied into read-only wrappers, so callers cannot cast them back to the
		// deserialized arrays and mutate the shared catalog.
		return Array.AsReadOnly(entries.Select(r => r with {
			Versions = Array.AsReadOnly(r.Versions.ToArray()),
			Files = Array.AsReadOnly(r.Files.ToArray()),
		}).ToArray());
	}
}
