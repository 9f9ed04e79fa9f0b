/*
 * Holds a fixed, read-only catalog of 60 FPS research records and answers lookups against it by
 * title ID and full build ID. CreateEntries builds the records once, through the Candidate and
 * Baseline factories or direct initializers. It attaches source references whose URLs Source
 * assembles from repository, revision and escaped path, and it puts the shared validation
 * requirements in front of each record's own checks. Query filters the catalog by title, grades
 * each record's build identity against a supplied 64-character ID, and wraps the entry, the grade
 * and a reason into an assessment. The results are descriptive data only.
 */
namespace LorneLio.Runtime.Enhancements;

/// <summary>Strict build-identity result for a source-derived 60 FPS candidate.</summary>
public enum FrameRateIdentityMatch
{
    /// <summary>The selected title does not belong to this source entry.</summary>
    Unspecified,
    /// <summary>No full-module identity is being evaluated.</summary>
    NotEvaluated,
    /// <summary>Only a listed upstream short-prefix matches; no exact version or binary was supplied.</summary>
    SourcePrefixOnly,
    /// <summary>The complete uppercase module ID and original-byte target were supplied and agree.</summary>
    VerifiedExact,
    /// <summary>The title or complete build ID contradicts this source entry.</summary>
    Mismatch,
    /// <summary>
    /// The members below are the timing-recipe side's own results, from no identity evidence to an
    /// exact build match.
    /// </summary>
    Unknown,
    TitleOnly,
    ExactBuild,
}

/// <summary>
/// Catalog entries use only ResearchOnly and Unsupported from this set, and Query never reads
/// Status, so the state does not affect the identity grade.
/// </summary>
public enum FrameRateSupportState { Supported, ResearchOnly, Unsupported, VerifiedExact }

/// <summary>
/// Describes the upstream approach of an entry; Query does not read it, so it never changes how
/// identity is graded.
/// </summary>
public enum FrameRateMechanism {
    StaticExecutable,
    RuntimeDynamic,
    Mixed,
    GuestPlugin,
    Native60Baseline,
    Unknown,
    Dialog213Patch,
}

/// <summary>
/// Candidate sets NotProvided explicitly, and the other catalog entries keep the property default,
/// so every entry in this catalog reports NotProvided.
/// </summary>
public enum FrameRateOriginalEvidence { NotProvided, UpstreamRestoreValuesOnly, VerifiedExactExecutable }

/// <summary>A normalized, immutable 60 FPS source compatibility record. The entry is not an executable patch.</summary>
public sealed partial record FrameRateCompatibilityEntry
{
    /// <summary>
    /// Catalog ids are distinct across all fifteen entries, although nothing in the catalog checks
    /// for duplicates.
    /// </summary>
    public string Id { get; init; } = "";
    /// <summary>Uppercase 16-character Switch title ID without leading or trailing whitespace.</summary>
    public string TitleId { get; init; } = "";
    public string GameName { get; init; } = "";
    /// <summary>
    /// Null for the two native-60 baseline entries, which name no version.
    /// </summary>
    public string? DisplayVersion { get; init; }
    /// <summary>Short prefix used by an upstream index. This must not be treated as a complete executable ID.</summary>
    public string? UpstreamBuildIdPrefix { get; init; }
    /// <summary>Complete uppercase main module ID when supplied. Null keeps identity deliberately unverified.</summary>
    /// <remarks>
    /// CanApply requires exactly 64 hex characters here, so a prefix or truncated ID never
    /// qualifies.
    /// </remarks>
    public string? VerifiedBuildId { get; init; }
    public FrameRateSupportState Status { get; init; }
    public FrameRateMechanism Mechanism { get; init; }
    /// <summary>
    /// Descriptive text only; Query copies ApplyBlockReason into its result, not this.
    /// </summary>
    public string Summary { get; init; } = "";
    /// <summary>The reason an executable change, equivalent evidence, correctness or performance remains absent.</summary>
    public string ApplyBlockReason { get; init; } = "";
    public FrameRateOriginalEvidence ExpectedOriginalEvidence { get; init; } =
        FrameRateOriginalEvidence.NotProvided;
    /// <summary>
    /// Free text that explains where the expected-original evidence came from, or why it is absent.
    /// </summary>
    public string ExpectedOriginalProvenance { get; init; } = "";
    /// <summary>True only when redistribution and adaptation are explicitly allowed for this exact payload.</summary>
    public bool RedistributionPermissionVerified { get; init; }
    /// <summary>
    /// Defaults to an empty array; catalog entries replace it with a list wrapped by Freeze, so
    /// callers get a read-only view.
    /// </summary>
    public IReadOnlyList<FrameRateSourceReference> SourceReferences { get; init; } =
        Array.Empty<FrameRateSourceReference>();
    /// <summary>
    /// In catalog entries this always begins with the five CommonValidationRequirements, followed
    /// by the entry's own checks.
    /// </summary>
    public IReadOnlyList<string> RequiredChecks { get; init; } = Array.Empty<string>();
}

/// <summary>An advisory source/evidence assessment. It never enables execution or writes memory.</summary>
public sealed partial record FrameRateCompatibilityAssessment
{
    /// <summary>
    /// The same reason under its earlier name; the positional ApplyBlockReason holds it.
    /// </summary>
    public string CompatibilityReason => ApplyBlockReason;
}

/// <summary>Source-backed 60 FPS research target data.</summary>
/// <remarks>
/// These records describe candidate upstream sources and unmet prerequisites. They do not
/// authorize a patch, enable a guest plugin, or establish native readiness.
/// </remarks>
public static class FrameRateCompatibilityCatalog
{
    /// <summary>
    /// A fixed user-facing notice; nothing in the catalog combines it with the entries.
    /// </summary>
    public const string CoverageNotice =
        "60 FPS requires a game-specific timing patch for some games. A frame-rate counter alone " +
        "does not verify normal gameplay speed. These source entries have no qualified NX retail " +
        "payload; Original behavior remains active when a patch is unavailable.";

    /// <summary>
    /// A fixed UTC timestamp with zero offset, set once by the initializer; it is not the current
    /// time and does not change between queries.
    /// </summary>
    public static DateTimeOffset CheckedUtc { get; }
        = new(2026, 10, 25, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Pinned source revisions used when building reference URLs, so each link names one exact
    /// commit rather than a moving branch.
    /// </summary>
    public const string WarehouseRevision = "f7047cacf31350650b7bedc2ab6fe00df2dac523";
    public const string OptimizerRevision = "bd98bb3c9ee7eb16c2dd3c51a8c6ecf168330cf3";
    public const string KirbyStaticRevision = "f4e4c431bd91af791fa3d0773787129598a51587";
    /// <summary>
    /// Exactly 64 characters, the length Query requires of a full build ID; it is the only
    /// VerifiedBuildId in the catalog, and its first 16 characters equal that entry's upstream
    /// prefix.
    /// </summary>
    public const string ObservedTotk100BuildId =
        "082CE09B06E33A123CB1E2770F5F9147709033DB000000000000000000000000";

    /// <summary>
    /// Sixteen-character title IDs reused both as entry TitleId values and inside Warehouse file
    /// paths.
    /// </summary>
    private const string Kirby = "01004D300C5AE000";
    private const string Tears = "0100F2C0115B6000";
    private const string Scarlet = "0100A3D008C5C000";
    private const string Violet = "01008F6008C5E000";
    /// <summary>
    /// Shared license text for every Warehouse reference, including the README reference.
    /// </summary>
    private const string WarehouseLicense =
        "No project license or permission notice was found in the inspected repository root/config files; " +
        "redistribution permission is not established.";
    /// <summary>
    /// Provenance text that Candidate assigns to every entry it builds.
    /// </summary>
    private const string MissingOriginals =
        "The inspected source provides replacement behavior without original-byte preconditions. No owned executable bytes were available to verify those preconditions.";

    /// <summary>
    /// Static initializers run in textual order, and CreateEntries reaches this list through
    /// Checks, so it must stay declared above Entries or Checks would read null during type
    /// initialization.
    /// </summary>
    public static IReadOnlyList<string> CommonValidationRequirements { get; } = Freeze(new[] {
        "Bind title ID, full loaded main build ID, update/DLC set, module hashes, patch set, backend revision, adapter and worker identity.",
        "Compare an identical reproducible scene against Original behavior for at least five minutes of wall time; verify simulation speed, input, animation, physics and audio separately from presentation FPS.",
        "Repeat with cold caches, warm caches and a restarted process; preserve the original caches and record which state was used.",
        "Run independent RTX 3050 and RTX 4060 Ti checks with GPU model, driver, clocks, resolution and settings recorded. Unavailable hardware remains untested.",
        "Verify loading, transitions, save/reload and disabling the patch. A preflight or synthetic fixture cannot qualify retail gameplay." });

    /// <summary>
    /// Built once on first use of the class and then shared; each Query call filters this same
    /// list.
    /// </summary>
    public static IReadOnlyList<FrameRateCompatibilityEntry> Entries { get; } = CreateEntries();

    /// <summary>
    /// A null titleId returns every entry with identity Unspecified; a given titleId narrows the
    /// result to that title's entries and turns on build grading.
    /// </summary>
    public static IReadOnlyList<FrameRateCompatibilityAssessment> Query(string? titleId = null, string? fullBuildId = null)
    {
        // A title ID with the wrong length, a non-hex character, surrounding whitespace, or only
        // '0' characters yields an empty result rather than falling back to every entry.
        if (titleId is not null && !FullHex(titleId, 16)) return Array.Empty<FrameRateCompatibilityAssessment>();
        // An invalid or missing build ID is not an error; it only makes each graded entry
        // NotEvaluated.
        var hasBuild = FullHex(fullBuildId, 64);

        // The title comparison ignores case, so a lowercase hex title ID finds the uppercase
        // catalog entries.
        return Freeze(Entries
            .Where(entry => titleId is null || string.Equals(entry.TitleId, titleId, StringComparison.OrdinalIgnoreCase))
            .Select(entry =>
            {
                // VerifiedBuildId is checked before the prefix, so the observed entry becomes
                // Mismatch for a build that shares its prefix but differs later on. For an entry
                // with only a 16-character prefix, a build whose first 16 characters match gives
                // SourcePrefixOnly, and one differing in any of them gives Mismatch. Entries with
                // neither field, such as the baselines and the 3.0.1 plugins, stay Unspecified
                // even when a valid build is given.
                var identity = titleId is null
                    ? FrameRateIdentityMatch.Unspecified
                    : !hasBuild ? FrameRateIdentityMatch.NotEvaluated
                    : entry.VerifiedBuildId is { } verified
                        ? (string.Equals(verified, fullBuildId, StringComparison.OrdinalIgnoreCase)
                            ? FrameRateIdentityMatch.VerifiedExact : FrameRateIdentityMatch.Mismatch)
                    : entry.UpstreamBuildIdPrefix is { } prefix
                        ? (fullBuildId!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                            ? FrameRateIdentityMatch.SourcePrefixOnly : FrameRateIdentityMatch.Mismatch)
                    : FrameRateIdentityMatch.Unspecified;

                // Only Mismatch and SourcePrefixOnly change the reason; for example, a prefix-only
                // match returns the unverified-build sentence followed by the entry's own
                // ApplyBlockReason.
                var reason = identity == FrameRateIdentityMatch.Mismatch
                    ? "This source targets a different executable build. " + entry.ApplyBlockReason
                    : identity == FrameRateIdentityMatch.SourcePrefixOnly
                        ? "Only the upstream build-ID prefix matches; the complete executable and original bytes are unverified. " + entry.ApplyBlockReason
                        : entry.ApplyBlockReason;

                // Pairs the original entry with its identity grade and the computed reason, so
                // callers can see the grade and its reason side by side.
                return new FrameRateCompatibilityAssessment(entry, identity, reason);
            }));
    }

    /// <summary>
    /// A null text has a null Length, which is never equal to length, so it returns false without
    /// reaching Any. Uri.IsHexDigit accepts both cases of a to f, while spaces and other characters
    /// fail.
    /// </summary>
    internal static bool FullHex(string? text, int length) => text?.Length == length &&
        text.Any(c => c != '0') && text.All(Uri.IsHexDigit);

    /// <summary>
    /// Produces fifteen records in a fixed order: four listed first, five from the release loop,
    /// two per title from the second loop, and two baselines last.
    /// </summary>
    private static IReadOnlyList<FrameRateCompatibilityEntry> CreateEntries()
    {
        // The observed entry is set up by hand because it alone carries a VerifiedBuildId and
        // verified redistribution permission, which Candidate cannot set.
        var list = new List<FrameRateCompatibilityEntry>
        {
            Candidate("kirby-100-dynamic", Kirby, "Kirby and the Forgotten Land", "1.0.0",
                "D9BA7DB72FFAFECD", FrameRateMechanism.RuntimeDynamic,
                "Upstream changes a live interval field and dynamic-resolution timing through pointer chains. It is a dynamic game-speed research lead.",
                "Runtime pointer validation, original-value evidence, reuse permission and normal-speed retail checks are missing.",
                Warehouse(Kirby, "D9BA7DB72FFAFECD", "f4f46590107b6600fd42af52c38661f70a4f3cf0"),
                new[] { "Check movement, jumps, Mouthful Mode, distant NPC animation, menus and cutscenes at sustained and fluctuating frame rates." }),
            Candidate("kirby-110-dynamic", Kirby, "Kirby and the Forgotten Land", "1.1.0",
                "A6CE40DC3AEDB1BE", FrameRateMechanism.RuntimeDynamic,
                "Upstream uses version-specific live pointer chains for interval and dynamic-resolution timing.",
                "Original-value evidence, reuse permission and retail checks are missing. Upstream warns that forced triple buffering can exhaust memory on 4 GB Switch hardware; this is not an NX hardware result.",
                Warehouse(Kirby, "A6CE40DC3AEDB1BE", "d80c27c94557edcf29786971a735a053a1447bed"),
                new[] { "Verify the 1.1.0 build independently; do not reuse 1.0.0 pointer offsets or infer emulator behavior from console buffering tests." }),
            Candidate("kirby-100-static", Kirby, "Kirby and the Forgotten Land", "1.0.0",
                "D9BA7DB72FFAFECD07F5F5535DEC05734E59BCE1", FrameRateMechanism.StaticExecutable,
                "The original author's static 60 FPS archive contains two executable replacements. A separate Full variant also changes distant animation.",
                "No expected-original bytes or author reuse license are supplied. The author's 30 FPS Full archive is an animation patch, not an inverse of the two 60 FPS writes.",
                Source("theboy181/switch-ptchtxt-mods", KirbyStaticRevision,
                    "Kirby and the Forgotten Land/[01004D300C5AE000]/1.0.0/60fps.rar",
                    "b2646f5fe8446a57184b51fc26b6e21f50e117c4",
                    "No license found in the original author repository. An aggregator's MIT license does not establish permission for the identical third-party archive."),
                new[] { "Capture original instruction bytes from the exact owned executable before implementing any guarded static patch." }),
            new FrameRateCompatibilityEntry
            {
                Id = "totk-100-observed",
                TitleId = Tears,
                GameName = "The Legend of Zelda: Tears of the Kingdom",
                DisplayVersion = "1.0.0",
                UpstreamBuildIdPrefix = "082CE09B06E33A12",
                VerifiedBuildId = ObservedTotk100BuildId,
                Status = FrameRateSupportState.ResearchOnly,
                Mechanism = FrameRateMechanism.GuestPlugin,
                RedistributionPermissionVerified = true,
                Summary = "The source-built DFPS++ module supports 1.0.0 and is bundled as an experimental launcher enhancement for this full observed build. It includes timing, presentation, Ultrahand and cutscene hooks.",
                ApplyBlockReason = "Experimental module available in the desktop test build when 60 FPS is selected. It is not qualified: original hook bytes, correct-speed gameplay and sustained hardware performance remain unverified.",
                ExpectedOriginalProvenance = "Full build ID observed in the supplied 2026-10-22 validation report; no executable bytes or game-speed validation were supplied.",
                SourceReferences = Freeze(new[] {
                    new FrameRateSourceReference(
                        "https://github.com/MaxLastBreath/TOTK-DFPS/tree/6597364efc5dc1efa01a43e702130d94140449f7",
                        "MaxLastBreath/TOTK-DFPS",
                        "6597364efc5dc1efa01a43e702130d94140449f7",
                        null,
                        "GPL-2.0 source, full corresponding modified source and license are included. This is the archived DFPS++ implementation, not the newer UltraCam binary."),
                    Source("MaxLastBreath/nx-optimizer", OptimizerRevision,
                        "src/PatchInfo/Tears Of The Kingdom/PatchInfo.json",
                        "b25d5484efc097d078d9ae59ef373aaf70648ae7",
                        "CC BY-NC 2.0 repository notice; binary plugin reuse and exact-build support remain separate questions."),
                    WarehouseReadme() }),
                RequiredChecks = Checks("Obtain the original executable from this owned build and reproduce the existing core exit before timing-patch qualification.")
            }
        };

        // Each tuple supplies a version, its upstream short prefix and the file blob hash used to
        // build that version's Warehouse reference.
        foreach (var (version, prefix, blob) in new[]
        {
            ("1.2.1", "9B4E43650501A4D4", "417fd10061bb282603faa0bc9e12b05b5e5cf6aa"),
            ("1.4.0", "6265F94D606242CE", "91e9e6c49d8995eaa5f67afd5b5b47f512301d58"),
            ("1.4.1", "965EAB9CEB8EB867", "c2861d774d621050afda09114269749a34eb657a"),
            ("1.4.2", "5CB42B1CF25469FB", "bd8fc21e07eff1648f630752e30819ef964e6bf6"),
            ("1.4.3", "277178B7DBA1B6D4", "572f359091cd872503b2dec7d4b48edc7524f08f"),
        })
        {
            // The id drops the dots from the version, so "1.4.0" becomes "totk-140-warehouse", and
            // each version therefore gets a distinct id.
            list.Add(Candidate($"totk-{version.Replace(".", "")}-warehouse", Tears,
                "The Legend of Zelda: Tears of the Kingdom", version, prefix,
                FrameRateMechanism.Mixed,
                "Upstream combines startup executable changes, live timing data and cutscene handling; it also lists an NPDM add-on.",
                "Expected-original bytes, full build identity, reusable payload and emulator-specific timing/cutscene qualification are missing. A static FPS-cap-only conversion is incomplete.",
                Warehouse(Tears, prefix, blob),
                new[] { "Verify Ultrahand aiming, physics, menus and prerendered cutscene timing; preserve every dependency or reject the patch." }));
        }

        // Warehouse's Scarlet/Violet 4.0.0 entry is verified as build-specific metadata but lists
        // no available FPSLocker config and calls the timing fixes incomplete. It is never an
        // upgrade recommendation. The NX Optimizer 3.0.1 plugin below is a separate source claim;
        // neither lineage is merged by matching their shortened upstream IDs.
        foreach (var (id, name, prefix, pluginBlob) in new[]
        {
            (Scarlet, "Pokemon Scarlet", "421C5411B487EB4D", "f472fc1a876a792d64711de66b83391fdbe09d16"),
            (Violet, "Pokemon Violet", "709BFD6611529864", "945c035b195f4a448816c1bc6dcc73d899a0b9ad")
        })
        {
            // These entries have a prefix but no VerifiedBuildId, so Query grades them by prefix
            // only; ToLowerInvariant only lowers the hex letters of the title ID to form the id.
            list.Add(new FrameRateCompatibilityEntry
            {
                Id = id.ToLowerInvariant() + "-400-warehouse",
                TitleId = id,
                GameName = name,
                DisplayVersion = "4.0.0",
                UpstreamBuildIdPrefix = prefix,
                Status = FrameRateSupportState.Unsupported,
                Mechanism = FrameRateMechanism.Unknown,
                Summary = "Warehouse lists this build without an available FPSLocker config and identifies gameplay-speed, physics, UI and buffering concerns.",
                ApplyBlockReason = "No upstream config or verified complete 60 FPS correction is available for this entry. A frame-cap change alone does not address the listed timing problems.",
                ExpectedOriginalProvenance = "No replacement/original byte pairs are supplied by the inspected Warehouse entry.",
                SourceReferences = Freeze(new[] { WarehouseReadme() }),
                RequiredChecks = Checks("Verify overworld traversal, battles, menus, animation, physics, audio and save/reload independently of the FPS display.")
            });

            // The prefix is null, so Query grades these plugin entries Unspecified even when a
            // valid build is given, and they never take part in prefix matching.
            list.Add(Candidate($"{id.ToLowerInvariant()}-301-plugin", id, name, "3.0.1",
                null, FrameRateMechanism.GuestPlugin,
                "A separate NX Optimizer source advertises a 3.0.1 DynamicFPS guest plugin; its metadata does not supply a full build ID or guarded byte operations.",
                "A precompiled subsdk plugin is not a reviewed static/runtime patch adapter. Exact build identity, original bytes, permission review and normal-speed testing are incomplete.",
                Source("MaxLastBreath/nx-optimizer", OptimizerRevision,
                    $"src/PatchInfo/{name}/PatchInfo.json",
                    pluginBlob,
                    "CC BY-NC 2.0 repository notice. No plugin implementation or binary payload is copied into NX."),
                new[] { "Keep the 3.0.1 plugin claim separate from Warehouse's 4.0.0 entry; an identical short build prefix would not establish complete identity or timing correctness." }));
        }

        // Baselines carry issue references and no version or prefix, so they only ever receive
        // Unspecified or NotEvaluated.
        list.Add(Baseline("smash-native60", "01006A800016E000", "Super Smash Bros. Ultimate",
            "Preserve Original synchronization for this native-60 regression baseline. A 30-to-60 patch is not applicable.",
            new[] { Issue("eden-emulator/Issue-Reports", 411), Issue("citron-neo/emulator", 56) },
            new[] { "Measure match timer against wall time and repeat the same multi-fighter stage across cold, warm and restarted sessions; check effects, flicker, input and audio." }));
        list.Add(Baseline("kart-native60", "0100152000022000", "Mario Kart 8 Deluxe",
            "Preserve Original synchronization for this native-60 regression baseline. Upstream has a report of a 60 FPS counter with slow gameplay.",
            new[] { Issue("citron-neo/emulator", 170), Issue("eden-emulator/Issue-Reports", 685) },
            new[] { "Compare race timer, lap duration and movement against wall time in the same single-player race; include loading, item effects, audio, save/reload and repeated launches." }));
        // Callers cannot add or remove entries through the returned list.
        return Freeze(list);
    }

    /// <summary>
    /// Every Candidate entry is ResearchOnly with NotProvided evidence, the shared
    /// missing-originals provenance, and exactly one source reference.
    /// </summary>
    private static FrameRateCompatibilityEntry Candidate(string id, string title, string name, string? version,
        string? prefix, FrameRateMechanism mechanism, string summary, string blocked,
        FrameRateSourceReference source, string[] checks) => new()
    {
        Id = id, TitleId = title, GameName = name, DisplayVersion = version,
        UpstreamBuildIdPrefix = prefix, Status = FrameRateSupportState.ResearchOnly,
        Mechanism = mechanism, Summary = summary, ApplyBlockReason = blocked,
        ExpectedOriginalEvidence = FrameRateOriginalEvidence.NotProvided,
        ExpectedOriginalProvenance = MissingOriginals,
        SourceReferences = Freeze(new[] { source }), RequiredChecks = Checks(checks)
    };

    /// <summary>
    /// Leaves DisplayVersion, both build-ID fields and the evidence at their defaults and uses one
    /// fixed ApplyBlockReason for every baseline.
    /// </summary>
    private static FrameRateCompatibilityEntry Baseline(string id, string title, string name, string summary,
        FrameRateSourceReference[] sources, string[] checks) => new()
    {
        Id = id, TitleId = title, GameName = name, Status = FrameRateSupportState.ResearchOnly,
        Mechanism = FrameRateMechanism.Native60Baseline,
        Summary = summary,
        ApplyBlockReason = "Use Original behavior. No unlock patch is required; native speed and rendering regression tests remain unexecuted on the requested hardware.",
        ExpectedOriginalProvenance = "No game executable or full build identity was supplied for this regression title; no bytes are to be patched.",
        SourceReferences = Freeze(sources),
        RequiredChecks = Checks(checks)
    };

    /// <summary>
    /// The file path is built from the title and prefix, giving "patches/{title}/{prefix}.yaml"
    /// under the pinned Warehouse revision.
    /// </summary>
    private static FrameRateSourceReference Warehouse(string title, string prefix, string blob) => Source(
        "masagrator/FPSLocker-Warehouse", WarehouseRevision,
        $"SaltySD/plugins/FPSLocker/patches/{title}/{prefix}.yaml", blob, WarehouseLicense);

    /// <summary>
    /// Uses the same revision and license text as the per-build references but points at the
    /// repository README.
    /// </summary>
    private static FrameRateSourceReference WarehouseReadme() => Source(
        "masagrator/FPSLocker-Warehouse", WarehouseRevision, "README.md",
        "49ac9327d1fee445f8c9343d8314d9684884118a", WarehouseLicense);

    /// <summary>
    /// Each path segment is escaped on its own and the segments are rejoined with '/', so a space
    /// becomes %20 and brackets are percent-encoded while the separators stay literal.
    /// </summary>
    private static FrameRateSourceReference Source(string repo, string revision, string path, string? blob,
        string license) => new($"https://github.com/{repo}/blob/{revision}/" +
        string.Join("/", path.Split('/').Select(Uri.EscapeDataString)), repo, revision, blob, license);

    /// <summary>
    /// Issue references carry no revision or blob, only a repository, an issue number and fixed
    /// observation-only text.
    /// </summary>
    private static FrameRateSourceReference Issue(string repo, int id) => new(
        $"https://github.com/{repo}/issues/{id}", repo, null, null,
        "Public upstream issue: observation only, not a reusable patch or an NX validation result.");

    /// <summary>
    /// Keeps order: the five common requirements come first, then the specific ones; params lets
    /// callers pass a single string.
    /// </summary>
    private static IReadOnlyList<string> Checks(params string[] specific) => Freeze(
        CommonValidationRequirements.Concat(specific));

    /// <summary>
    /// ToArray takes a snapshot, and the read-only wrapper stops callers from changing the
    /// collection through the returned interface.
    /// </summary>
    private static IReadOnlyList<T> Freeze<T>(IEnumerable<T> values) => Array.AsReadOnly(values.ToArray());
}

/// <summary>One reviewed 60 FPS timing-patch component maintained by the desktop catalog.</summary>
public sealed record TimingPatchFile(string ArchivePath, string OutputName, string Sha256, int Bytes, string NsoBuildId);
