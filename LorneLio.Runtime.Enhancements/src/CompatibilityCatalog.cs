/*
 * Holds a fixed, in-memory catalogue of reported compatibility issues and source audits, and turns
 * a caller's query into per-issue assessments that carry qualification notes rather than fixes.
 * Static initializers build the records through small factory helpers and wrap every list
 * read-only. Query filters Issues by title and backend ID, adds notes for whatever the query
 * leaves unverified and for each record's status, and hands every action of a matched record to
 * AssessAction. AssessAction looks the action's audit up in SourceAudits to decide whether the
 * caller's backend revision equals the audited one. FullHex, FullRevision and HasText decide which
 * query fields count as supplied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace LorneLio.Runtime.Enhancements
{
    /// <summary>
    /// All state is static and is fixed once the type initializes. Query builds new lists on every
    /// call and never modifies Issues or SourceAudits, so concurrent callers share only read-only
    /// data.
    /// </summary>
    public static class CompatibilityCatalog
    {
        /// <summary>
        /// Stamped onto every issue record and every source audit, so all of them report the same
        /// review instant. Static initializers run in textual order, so this must stay declared
        /// above SourceAudits and Issues, which read it while they are being built.
        /// </summary>
        public static DateTimeOffset CheckedUtc { get; } = new DateTimeOffset(2026, 10, 19, 0, 0, 0, TimeSpan.Zero);

        public const string CoverageNotice =
            "Curated user-priority and high-impact reports reviewed on 2026-10-19; not a statistical ranking or a complete compatibility " +
            "list. No listed workaround is a qualified NX game fix. No matching report means this catalogue has no matching observation, " +
            "not that a title or core is unaffected.";
        /// <summary>
        /// Query puts this first in the note list of every assessment it returns, whether or not a
        /// context was supplied and whatever the record's status.
        /// </summary>
        public const string QualificationNotice =
            "A report's display version, screenshot or issue closure does not establish the exact main build, backend revision, NX adapter, " +
            "active hardware, driver or sustained gameplay outcome.";

        /// <summary>
        /// Full 40-hex revisions that every source URL and every source audit embed, so the links
        /// and the audits point at one fixed tree. AssessAction compares a caller's revision with
        /// the revision stored on an audit record, not with these constants directly.
        /// </summary>
        private const string EdenRevision = "de7e6e01d43e8cf2ec193d74fa053b0d7949955f";
        private const string CitronRevision = "598b700884c7cd3bee0a25ce30d0cab066117c5b";
        /// <summary>
        /// Title IDs shared by several records, so a single queried ID selects all of them. Query
        /// compares title IDs case-insensitively, so the letter case used here does not affect
        /// matching.
        /// </summary>
        private const string Smash = "01006A800016E000";
        private const string Tears = "0100F2C0115B6000";
        private const string Kart = "0100152000022000";
        private const string PaperMario = "0100ECD018EBE000";
        private const string Engage = "0100A6301214E000";
        private const string Tomodachi = "010051F0207B2000";
        private const string LetsGoPikachu = "010003F003A34000";

        /// <summary>
        /// Returns one assessment per matching issue, in the order of Issues. With a null context,
        /// every record is returned in catalogue_overview mode with only record-derived notes. With
        /// a context, its title and backend IDs narrow the records, and each unverified identity
        /// field adds a note. The result and every nested list are read-only.
        /// </summary>
        public static IReadOnlyList<CompatibilityAssessment> Query(CompatibilityQuery? context = null)
        {
            // Only exactly 16 hex digits that are not all '0' count as a title. Anything else,
            // including a null context, leaves the title filter off rather than matching nothing.
            // verifiedIdentity then also requires the caller's IdentityVerified flag and a 64-hex
            // build ID. Because hasTitle is true only for a non-null context, the null-forgiving
            // access after it cannot see null.
            var hasTitle = FullHex(context?.TitleId, 16);
            // A 16-hex title ID is only a public identity hint. It confirms
            // neither which main build or DLC set is running nor that a lookup
            // table did not omit the title. Keep matching report criteria
            // targeted, but never present them as exact-build suitability.
            var verifiedIdentity = hasTitle && context!.IdentityVerified && FullHex(context.BuildId, 64);
            // Any non-blank backend ID turns the backend filter on. Unlike the adapter and
            // hardware fields, it is not passed through HasText, so no length or control-character
            // limit applies here.
            var hasBackend = !string.IsNullOrWhiteSpace(context?.BackendId);
            // A record passes when no title filter is active or its TitleIds contain the queried
            // ID (ignoring case). It must also pass the backend check: no backend filter, an empty
            // BackendIds list, or an exact ordinal match. Example: the Smash title ID appears in
            // five records. With no backend ID, all five match. With a backend ID listed by only
            // one of them, just that one remains. A record with an empty TitleIds list never
            // matches while a title filter is active.
            var matches = Issues
                .Where(issue =>
                    (!hasTitle || issue.TitleIds.Contains(context!.TitleId!, StringComparer.OrdinalIgnoreCase)) &&
                    (!hasBackend || issue.BackendIds.Count == 0 || issue.BackendIds.Contains(context!.BackendId!, StringComparer.Ordinal)));

            var assessments = new List<CompatibilityAssessment>();
            foreach (var issue in matches)
            {
                // The list is created per issue so notes from one record never leak into the next.
                var notes = new List<string> { QualificationNotice };
                // The mode is the same for every record in one call because it depends only on the
                // context. A context without a valid title still gets title_identity_unknown, not
                // catalog_overview.
                var mode = context is null ? "catalog_overview" : verifiedIdentity ? "reported_relevance" : "title_identity_unknown";

                // Context-dependent notes are skipped for an overview query. The status and
                // backend notes further down apply in both cases.
                if (context is not null)
                {
                    // Exactly one of the three identity notes is added, chosen by how far the
                    // title identity went: no valid title ID, a title ID without a verified 64-hex
                    // build, or both.
                    if (!hasTitle)
                    {
                        notes.Add("No verified full title ID is available. These records are catalogue context, not a match to the current game.");
                    }
                    else if (!verifiedIdentity)
                    {
                        notes.Add("The title ID is a query hint; the full main build and verified content identity are missing. No exact game match is established.");
                    }
                    else
                    {
                        notes.Add("The supplied title identity selects related reports only. None supplies a qualified fix for this exact main build.");
                    }

                    // A missing backend ID also means the filter above kept records for every
                    // backend, so this note warns against reading the backend from those records.
                    if (!hasBackend)
                    {
                        notes.Add("No current backend ID is supplied. Reported backends must not be inferred from a related core.");
                    }

                    // Only a 40- or 64-hex revision counts. A short commit such as a 10-character
                    // prefix, or a display version string, fails this check.
                    if (!FullRevision(context.BackendRevision))
                    {
                        notes.Add("A full backend source revision is unavailable; display versions and short commits are insufficient.");
                    }

                    // HasText rejects blank values, values over 128 characters and any value
                    // containing control characters, so an oversized or multi-line adapter string
                    // counts as unavailable.
                    if (!HasText(context.AdapterVersion))
                    {
                        notes.Add("The NX adapter version is unavailable; an upstream revision alone does not identify the running adapter.");
                    }

                    // All four conditions must hold for the second note. For example, a verified
                    // flag with a blank DriverVersion still takes this first branch. Either way,
                    // exactly one hardware note is added.
                    if (!context.HardwareVerified || !HasText(context.GpuVendorId) || !HasText(context.GpuDeviceId) || !HasText(context.DriverVersion))
                    {
                        notes.Add("The active GPU and exact driver have not been completely verified. Reported hardware is not a detected local device.");
                    }
                    else
                    {
                        notes.Add("The caller supplied hardware identity; the catalogue still has no qualified result for that exact GPU and driver.");
                    }

                    // The note is added only when the caller names a platform, the record lists
                    // platforms, and the named one is absent (ignoring case). Records with an
                    // empty platform list never produce it, whatever platform is supplied.
                    if (HasText(context.Platform) && issue.ReportedPlatforms.Count != 0 &&
                        !issue.ReportedPlatforms.Contains(context.Platform!, StringComparer.OrdinalIgnoreCase))
                    {
                        notes.Add("The supplied platform is outside this record's reported platforms. The symptom is not confirmed on the current platform.");
                    }
                }

                // An empty BackendIds list is what let this record pass any backend filter above,
                // so this note explains why such a record appears for every backend ID.
                if (issue.BackendIds.Count == 0)
                {
                    notes.Add("The core for this investigation is unconfirmed. An empty backend list does not mean all cores are affected.");
                }

                // Status values are compared ordinally against the exact literals used in
                // CreateIssues. A differently spelled status silently gets neither of these notes.
                if (issue.Status == "user_report_unconfirmed")
                {
                    notes.Add("This is a user-described investigation priority. No matching primary report or exact affected title/core combination has been established.");
                }

                if (issue.Status == "closed_report_not_qualified")
                {
                    notes.Add("The upstream issue is closed. Closure alone neither proves the installed worker includes a fix nor qualifies current gameplay.");
                }

                // ToArray evaluates every action now, so each assessment carries a fixed snapshot
                // rather than a deferred query that would re-run AssessAction on every
                // enumeration.
                var actions = issue.Actions.Select(action => AssessAction(action, context, verifiedIdentity)).ToArray();
                assessments.Add(new CompatibilityAssessment(issue, mode, Freeze(notes), Freeze(actions)));
            }

            // Freezing copies the list into a read-only wrapper, so callers cannot add or remove
            // assessments after the call.
            return Freeze(assessments);
        }

        /// <summary>
        /// Builds the notes for one action. They start with a fixed disclaimer, gain one note per
        /// unverified identity area in the context, and end with a fixed comparison requirement.
        /// The status is always research_only. The returned flag stays null unless the action names
        /// a source audit and the context supplies both a full revision and a backend ID. A null
        /// context is handled through null-conditional access throughout.
        /// </summary>
        private static CompatibilityActionAssessment AssessAction(
            CompatibilityAction action,
            CompatibilityQuery? context,
            bool verifiedIdentity)
        {
            var notes = new List<string> { "No reviewed, exact-build and hardware-qualified enhancement profile is attached to this research action." };
            // Uses the flag computed once in Query rather than re-checking the context, so the
            // title, the verified flag and the 64-hex build ID must all be present.
            if (!verifiedIdentity) notes.Add("Verified full title and main-build identity is required before a title-specific change.");
            // One note covers both the revision and the adapter: it is added if either the full
            // revision or a usable adapter version is missing.
            if (!FullRevision(context?.BackendRevision) || !HasText(context?.AdapterVersion))
            {
                notes.Add("Exact backend source and NX adapter identity are required.");
            }

            // Comparing with "!= true" treats a null context the same as an unverified device. By
            // short-circuit, the context is dereferenced only after HardwareVerified evaluated to
            // true, which requires a non-null context.
            if (context?.HardwareVerified != true || !HasText(context.GpuVendorId) || !HasText(context.GpuDeviceId) || !HasText(context.DriverVersion))
            {
                notes.Add("The active device and exact driver require verification.");
            }

            // Only the presence of a required capability is checked. Its value is never compared
            // with anything in the context.
            if (action.RequiredCapability is not null)
            {
                notes.Add("This catalogue does not establish that the running worker supports the required capability.");
            }

            // Three states: null means no audit or not enough context to compare, true means the
            // audit's backend and revision both match, and false means a comparable context that
            // differs.
            bool? sourceMatches = null;
            if (action.SourceAuditId is not null)
            {
                // Single throws unless exactly one audit has this ID. Every auditId used in
                // CreateIssues must therefore appear exactly once in SourceAudits, or Query fails
                // for any record carrying that action.
                var audit = SourceAudits.Single(a => a.Id == action.SourceAuditId);
                // Both inputs must be present to compare. A short revision leaves sourceMatches
                // null instead of false, but it still gets the "scoped to its named revision" note
                // below.
                if (FullRevision(context?.BackendRevision) && HasText(context?.BackendId))
                {
                    // The backend ID must match exactly, while the revision ignores letter case,
                    // because hex digits may arrive in either case. Example: the audit's lowercase
                    // revision in upper case still matches, but the backend ID "Eden" does not
                    // match "eden".
                    sourceMatches = audit.BackendId == context!.BackendId &&
                        audit.BackendRevision.Equals(context.BackendRevision, StringComparison.OrdinalIgnoreCase);
                }

                // Both false and null take the second message. Only an exact match produces the
                // first.
                notes.Add(sourceMatches == true
                    ? "The source revision matches the audit; source presence does not verify the running adapter or a game fix."
                    : "The source audit is scoped to its full named revision; it cannot be inherited by another or unknown revision.");
            }

            // Appended last, so this requirement always ends the note list whatever the context
            // held.
            notes.Add("A measured original/changed comparison and verified rollback are still required; similar screenshots and normal FPS are insufficient.");
            return new CompatibilityActionAssessment(action, "research_only", Freeze(notes), sourceMatches);
        }

        /// <summary>
        /// Builds every issue record once, during type initialization. The array order here is the
        /// order Query returns matches in. Each record's title IDs, backend IDs and platforms drive
        /// the filtering and notes in Query. Any exception thrown while building them makes the
        /// whole type unusable.
        /// </summary>
        private static IReadOnlyList<CompatibilityIssue> CreateIssues()
        {
            return Freeze(new[]
            {
                Issue("eden-376-scarlet-buildings", "Scarlet: invisible city buildings",
                    new[] { "0100A3D008C5C000" }, new[] { "Pokémon Scarlet" }, new[] { "eden" }, new[] { "windows" },
                    "open_report", new[] { "City buildings become transparent or disappear; one report also describes slower rendering when facing them." },
                    "Reported with Scarlet 3.0.1 and 4.0.0, Eden 0.2.0-rc1 through later 0.2.1 reports, Windows and Radeon RX 9070 / 9070 XT. Exact main builds and current NX behavior are unqualified.",
                    new[]
                    {
                        Report(376, "2026-09-27T20:39:24Z", "open", "Repeated AMD/Windows building reports; High GPU and Paranoid CPU settings did not consistently resolve them."),
                        Comment(376, "4047920556", "High/Paranoid failure on RX 9070; a different emulator result is only a reporter comparison.")
                    },
                    new[]
                    {
                        Action("scarlet-render-baseline", "Record the missing-building scene", "validation", "unverified",
                            "Capture an original-settings comparison and active GPU identity. Higher accuracy is a reviewable experiment, not an established fix for this report.",
                            new[] { EdenIssue(376) }, new[] { "Revisit the same city and camera route, then test indoor/outdoor transitions and sustained traversal." },
                            settingId: "eden.graphics.gpu_accuracy"),
                        Action("scarlet-async-default", "Review the existing shader safeguard", "existing_native_default", "existing_default_only",
                            "The pinned Eden adapter retains the native asynchronous-shader default. The optional skipped-draw source path is not evidence that it caused this issue.",
                            new[] { EdenSource("video_core/renderer_vulkan/vk_pipeline_cache.cpp", "L783-L801") },
                            new[] { "Obtain consumer observations before making a runtime or game-specific claim." },
                            auditId: "eden-async-shader-default")
                    },
                    new[] { "Do not infer that Violet, every AMD GPU or every Eden revision has the same cause." }),

                Issue("sv-tree-flicker-investigation", "Scarlet/Violet: tree flicker investigation",
                    new[] { "0100A3D008C5C000", "01008F6008C5E000" }, new[] { "Pokémon Scarlet", "Pokémon Violet" }, Array.Empty<string>(), Array.Empty<string>(),
                    "user_report_unconfirmed", new[] { "Tree flickering was described as a user priority; the precise scene and cause are unconfirmed." },
                    "The user identifies an AMD Z1 Extreme device. Exact title/build, selected core, OS, driver, resolution, camera route and patch set are still needed; a device-family report does not qualify every S/V build or core.",
                    Array.Empty<CompatibilityEvidence>(),
                    new[]
                    {
                        Action("sv-tree-capture", "Capture a reproducible tree-flicker sequence", "validation", "unverified",
                            "Compare the same camera path at original native scale. Separate geometry loss, texture corruption, shadow instability and temporal aliasing before choosing a remedy.",
                            Array.Empty<string>(), new[] { "Collect a short motion sequence plus actual intervals; a still image cannot distinguish these causes." })
                    },
                    new[] { "Find a matching primary report or independently reproduce and diagnose the exact affected configuration." }),

                Issue("eden-10-smash-white-stages", "Smash Ultimate: white stages and glow",
                    new[] { Smash }, new[] { "Super Smash Bros. Ultimate" }, new[] { "eden" }, new[] { "windows", "linux" },
                    "open_report", new[] { "Some stages become white or glow over characters and the background." },
                    "Reports emphasize Windows/Vulkan and AMD RX 6600 through newer Radeon models. OpenGL and one Linux nightly comparison were reported to avoid it; full game/build/driver combinations are incomplete.",
                    new[]
                    {
                        Report(10, "2026-09-19T18:02:03Z", "open", "The issue persists in later reports despite several accuracy, EDS and asynchronous-option experiments."),
                        Comment(10, "3283565365", "The original reporter described a successful OpenGL comparison."),
                        Comment(10, "4686467112", "One Linux nightly comparison was reported clear; it is not a full revision and hardware qualification."),
                        IdentityReference(EdenIssue(694), "Smash title ID mapping only; the mod/network report is a separate failure.")
                    },
                    new[]
                    {
                        Action("smash-api-comparison", "Review the reported graphics-API comparison", "reported_workaround", "not_supported_by_nx",
                            "The reports justify a controlled API/platform comparison, not an automatic preset. NX's current Vulkan route does not expose this stock-frontend OpenGL switch.",
                            new[] { CommentUrl(10, "3283565365"), CommentUrl(10, "4686467112") },
                            new[] { "Require an actual supported API path and qualify the same stage, full build, device and driver." }),
                        Action("smash-accuracy-review", "Review current accuracy and shader state", "settings_review", "contradictory_reports",
                            "Extreme accuracy, EDS changes and asynchronous options failed for some reporters. Preserve the original state and do not purge saves or caches as a blanket fix.",
                            new[] { EdenIssue(10) }, new[] { "Separate this base-rendering symptom from mod-specific crashes." },
                            settingId: "eden.graphics.gpu_accuracy")
                    },
                    new[] { "Validate multiple affected stages and sustained matches, including animation speed, physics and save continuity." }),

                Issue("eden-411-smash-flicker-stutter", "Smash Ultimate: repeated-match flicker and stutter",
                    new[] { Smash }, new[] { "Super Smash Bros. Ultimate" }, new[] { "eden" }, new[] { "windows", "linux" },
                    "open_report", new[] { "Fighter or stage parts briefly turn black; first-use particle effects stutter again in a session." },
                    "SSBU 13.0.4, Eden 0.2.0-rc2, Windows 11 / RTX 4060, with a Steam Deck comparison. The same eight-fighter Big Battlefield match was repeated three times; asynchronous settings were off and accuracy changes did not resolve it.",
                    new[]
                    {
                        Report(411, "2026-03-24T22:00:42Z", "open", "A repeatable stage/match report, separate from AMD white glow. The reviewed body has no native log attachment.")
                    },
                    new[]
                    {
                        Action("smash-repeat-match", "Capture repeat-match rendering and native events", "validation", "unverified",
                            "Repeat the same fighters and stage while recording actual shader activity, native intervals and graphics state. Existing disk-cache entries do not prove that all relevant native work is reused.",
                            new[] { EdenIssue(411) },
                            new[] { "Distinguish cache warmup, repeated native compilation, resource hazards and pacing; verify each hypothesis with native evidence." })
                    },
                    new[] { "Do not classify all SSBU flicker, AMD white glow and NVIDIA crashes as one defect." }),

                Issue("eden-666-smash-native-crash", "Smash Ultimate: native access violation and macro assertion",
                    new[] { Smash }, new[] { "Super Smash Bros. Ultimate" }, new[] { "eden" }, new[] { "windows" }, "open_report",
                    new[] { "Intermittent gameplay crashes have reported access-violation summaries, unmapped-memory messages and a Maxwell macro assertion." },
                    "SSBU 13.0.2/13.0.4, unmodified Vulkan session, Windows 11, RTX 4070 Ti SUPER driver 616.92, short Eden build f6e7686038. Failure windows range from minutes to hours.",
                    new[]
                    {
                        Report(666, "2026-10-12T16:28:36Z", "open", "Two reported crash summaries share an access-violation bucket; an unsymbolized offset and a nearby assertion do not establish one root cause."),
                        Comment(666, "6128346118", "A different title/Android configuration reports the same macro assertion and links a public log; that is not the same proven SSBU crash.")
                    },
                    new[]
                    {
                        Action("smash-native-symbolized-crash", "Bind and symbolize the native failure", "native_fix_investigation", "unverified",
                            "Match the crashing binary, symbols and command stream before changing macro execution or memory synchronization. Removing an assertion would conceal evidence without validating a repair.",
                            new[] { EdenIssue(666), EdenSource("video_core/engines/maxwell_3d.cpp", "L388-L401") },
                            new[] { "Obtain a symbolized stack and a bounded authored reproducer; validate the exact SSBU build beyond its reported failure window." })
                    },
                    new[] { "This NVIDIA crash investigation remains separate from the user's AMD Z1 Extreme graphics symptoms." }),

                Issue("eden-288-violet-gym", "Violet: Alfornada gym fade-to-black crash",
                    new[] { "01008F6008C5E000" }, new[] { "Pokémon Violet" }, new[] { "eden" }, new[] { "windows", "linux" }, "open_report",
                    new[] { "Starting the Alfornada gym test can fade to black and crash." },
                    "Initial report: Violet 4.0.0, Eden 0.0.4-rc3, Windows 11 and RTX 4050 Laptop. Later reports include other NVIDIA devices and Linux.",
                    new[]
                    {
                        Report(288, "2026-08-12T13:32:39Z", "open", "The gym transition crashes; a comment reports a two-part handheld workaround."),
                        Comment(288, "4741340627", "The reported workaround changes both emulated system mode and controller type to handheld.")
                    },
                    new[]
                    {
                        Action("violet-gym-handheld", "Review both handheld prerequisites", "reported_workaround", "dependency_unverified",
                            "The reported workaround requires BOTH docked-to-handheld mode and Pro-to-handheld controller type. The exposed docked toggle alone does not implement the complete workaround.",
                            new[] { CommentUrl(288, "4741340627") },
                            new[] { "Verify an actual native handheld controller-type route, original-value restoration, the full gym test and save/reload." },
                            settingId: "eden.system.docked", capability: "input.assign")
                    },
                    new[] { "Do not present skipping the gym, editing a save or changing only system.docked as a verified repair." }),

                Issue("eden-656-violet-opus", "Violet: historical Opus title-screen crash",
                    new[] { "01008F6008C5E000" }, new[] { "Pokémon Violet" }, new[] { "eden" }, new[] { "windows" }, "closed_report_not_qualified",
                    new[] { "A September nightly report describes a crash near title-screen audio startup." },
                    "Violet 4.0.0 with DLC; Windows; short nightly revision ff8368c606. The report proposes an FFmpeg Opus buffer-offset/decoder-state defect. It does not bind the current NX worker.",
                    new[] { Report(656, "2026-09-15T02:47:10Z", "closed", "Historical audio regression report, with a reporter-proposed fix; closed status is not current-worker validation.") },
                    new[]
                    {
                        Action("violet-opus-provenance", "Audit the exact audio-decoder revision", "native_fix_investigation", "closed_report_not_qualified",
                            "Check whether the diagnosed decoder code exists in the installed revision before testing a repair. Do not apply a source fragment solely because this issue was closed.",
                            new[] { EdenIssue(656) }, new[] { "Use an owned Opus decoding regression and then validate real title audio, loading, sustained play and save continuity." })
                    },
                    new[] { "Establish full bad/fixed revision provenance and the exact NX adapter before classifying this regression as present or repaired." }),

                Issue("eden-658-lets-go-opus", "Let's Go Pikachu: historical pause/audio crash",
                    new[] { LetsGoPikachu }, new[] { "Pokémon: Let's Go, Pikachu!" }, new[] { "eden" }, new[] { "windows" }, "closed_report_not_qualified",
                    new[] { "Pause/options can trigger an audio-decoder assertion after initial gameplay succeeds." },
                    "Version 1.0.2, short nightly revision 5d150cac5c, Windows 11, Ryzen 7 5700G and RTX 5050; reported after an FFmpeg transition.",
                    new[] { Report(658, "2026-09-15T02:46:11Z", "closed", "Historical pause-triggered Opus failure; initial gameplay success did not establish stability.") },
                    new[]
                    {
                        Action("lets-go-pause-audio", "Validate pause and audio transitions", "native_fix_investigation", "closed_report_not_qualified",
                            "Audit the installed decoder and reproduce the transition. An initial boot or screenshot does not cover the reported failure.",
                            new[] { EdenIssue(658) }, new[] { "Exercise pause, options, audio format transitions, saves and reloads after an owned decoder regression." })
                    },
                    new[] { "Do not generalize a closed audio issue into a compatibility claim for other Pokémon titles." }),

                Issue("eden-266-paper-mario-readback", "Paper Mario TTYD: invisible characters and transitions",
                    new[] { PaperMario }, new[] { "Paper Mario: The Thousand-Year Door" }, new[] { "eden" }, new[] { "windows", "linux" },
                    "open_report", new[] { "Characters or transition graphics disappear while shadows or other layers remain." },
                    "Eden 0.0.4/nightly reports on Linux/RX 7900 XTX and Windows/GTX 1080. Report #425 attributes some readback artifacts to a missing conditional flush.",
                    new[]
                    {
                        Report(266, "2026-04-07T21:42:34Z", "open", "Invisible characters and transition corruption; a later comment links the readback proposal."),
                        Report(425, "2026-04-07T21:41:51Z", "open", "Proposed conditional rasterizer flush, with title ID and affected scenes."),
                        SourceReference(EdenSource("video_core/renderer_vulkan/vk_rasterizer.cpp", "L845-L851"), "The exact NX Eden pin already contains the proposed conditional rasterizer flush.")
                    },
                    new[]
                    {
                        Action("paper-mario-readback", "Verify the existing readback flush path", "source_audit", "already_present_at_pinned_source",
                            "The relevant High-accuracy flush is already present at the audited Eden pin. A duplicate patch is not a meaningful fix; test the existing GPU readback path before proposing another change.",
                            new[] { EdenIssue(425), EdenSource("video_core/renderer_vulkan/vk_rasterizer.cpp", "L845-L851") },
                            new[] { "Add an authored GPU-write/CPU-readback regression, then verify the bridge, boat and affected cutscenes on exact retail builds." },
                            settingId: "eden.graphics.gpu_accuracy", auditId: "eden-conditional-readback-flush")
                    },
                    new[] { "A source-path match alone does not resolve the still-open title reports or validate Citron's different accuracy path." }),

                Issue("eden-466-tomodachi-device-loss", "Tomodachi Life: sustained Vulkan device loss",
                    new[] { Tomodachi }, new[] { "Tomodachi Life: Living the Dream" }, new[] { "eden" }, new[] { "windows" }, "open_report",
                    new[] { "Longer sessions can crash with Vulkan device loss, sometimes around camera or broadcast interactions." },
                    "Initial Windows 11 / RTX 4070 Ti SUPER report after roughly 80 minutes; other NVIDIA reports vary from minutes to over an hour. Short revision 4f4c298a39 is not a complete binding.",
                    new[]
                    {
                        Report(466, "2026-10-08T21:52:17Z", "open", "Repeated sustained-session device-loss reports; setting changes did not establish a consistent repair."),
                        IdentityReference(EdenIssue(449), "Title ID/name mapping only; the earlier launch failure is a separate report.")
                    },
                    new[]
                    {
                        Action("tomodachi-sustained", "Run a sustained device-loss investigation", "validation", "unverified",
                            "Capture the actual Vulkan failure and resource behavior through the reported interaction sequence. No blanket cache deletion or GPU substitution is justified by these reports.",
                            new[] { EdenIssue(466) }, new[] { "Test beyond the longest relevant failure window, include camera interactions, and verify save continuity after a graceful exit." })
                    },
                    new[] { "A five-second authored launch is insufficient to qualify an 80-minute failure." }),

                Issue("eden-512-engage-white-effects", "Fire Emblem Engage: white skill effects",
                    new[] { Engage }, new[] { "Fire Emblem Engage" }, new[] { "eden" }, new[] { "android" }, "open_report",
                    new[] { "Some combat skills render white artifacts, including Shine and Lodestar Rush." },
                    "Android handheld reports, including Ayn Thor and Retroid Pocket 6; short Eden revision 251a3470dc. Driver results differ by skill and device.",
                    new[]
                    {
                        Report(512, "2026-07-31T00:45:48Z", "open", "A driver comparison improved one effect for a reporter while another remained broken."),
                        Comment(512, "5137849862", "Turnip T23 reportedly fixes Lodestar Rush on one configuration; Shine remains incorrect."),
                        IdentityReference(EdenIssue(689), "Title ID/name mapping only; the Windows device-loss report is separate.")
                    },
                    new[]
                    {
                        Action("engage-effects", "Compare individual effects and exact drivers", "reported_workaround", "contradictory_reports",
                            "Do not generalize a driver result from one skill or Android device to all effects, Windows or NVIDIA. Record the original driver and scene before any independent comparison.",
                            new[] { EdenIssue(512), CommentUrl(512, "5137849862") },
                            new[] { "Validate both named skills, other rendering, speed and sustained battles on the exact active device." })
                    },
                    new[] { "Changing the host driver is outside the catalogue's apply scope." }),

                Issue("eden-492-totk-foliage", "Tears of the Kingdom: disappearing foliage and black terrain",
                    new[] { Tears }, new[] { "The Legend of Zelda: Tears of the Kingdom" }, new[] { "eden" }, new[] { "android", "windows" }, "open_report",
                    new[] { "Foliage can vanish after traversal; terrain or shadows can become black or corrupt while collision remains." },
                    "Reports span Android/Adreno 740 and a Windows 11/RTX 2080 Ti configuration, with several game versions through 1.4.3. CPU ASTC comparisons are mixed and can reduce performance substantially.",
                    new[]
                    {
                        Report(492, "2026-10-08T04:05:57Z", "open", "Multiple devices and scenes remain affected; this is not an Android-only report."),
                        Comment(492, "4882262220", "Windows/RTX 2080 Ti report with game 1.4.3."),
                        Comment(492, "5382374278", "One reporter isolates a CPU-versus-GPU ASTC difference with a large performance cost."),
                        Comment(492, "5555810007", "A later scene still fails with CPU decoding."),
                        IdentityReference(EdenIssue(616), "Title ID/name mapping only; the controller-applet report is separate.")
                    },
                    new[]
                    {
                        Action("totk-astc-comparison", "Investigate texture decoding per scene", "reported_workaround", "contradictory_reports",
                            "CPU ASTC is not a universal fix: later reports contradict it, and a separate Mario Kart/RADV report crashes in a CPU-async configuration. NX does not expose this stock texture-decoder switch.",
                            new[] { CommentUrl(492, "5382374278"), CommentUrl(492, "5555810007"), EdenIssue(685) },
                            new[] { "Require supported native control/readback and compare the same traversal, terrain, visual state and sustained speed before enabling any option." })
                    },
                    new[] { "Distinguish the original Android report, later Windows report and exploratory cross-core comments; none qualifies all cores." }),

                Issue("citron-170-gameplay-speed", "Mario Kart 8 Deluxe: normal FPS with slow gameplay",
                    new[] { Kart }, new[] { "Mario Kart 8 Deluxe" }, new[] { "citron" }, Array.Empty<string>(), "open_report",
                    new[] { "A reporter describes approximately half-speed gameplay while a counter displays 60 FPS." },
                    "Citron-neo version/hardware details are incomplete; comparisons with an earlier build do not provide a full backend/main-build qualification.",
                    new[]
                    {
                        CitronReport(170, "2026-06-10T02:00:12Z", "open", "A normal displayed frame rate does not establish correct gameplay speed; no confirmed general repair appears in the reviewed discussion."),
                        IdentityReference(EdenIssue(706), "Mario Kart title ID mapping only; this separate report does not transfer Eden behavior to Citron.")
                    },
                    new[]
                    {
                        Action("kart-speed-check", "Measure guest time against wall time", "validation", "unverified",
                            "Keep normal guest synchronization and clock behavior. An FPS unlock or an unbounded setting cannot validate speed and can change simulation behavior.",
                            new[] { CitronIssue(170) }, new[] { "Compare race timer, wall time, movement, animation, physics, input, audio, saves and loading alongside actual present intervals." })
                    },
                    new[] { "Displayed FPS and similar screenshots cannot establish gameplay parity or a performance improvement." }),

                Issue("citron-53-bezel-black-rendering", "Bezel-engine titles: black textures",
                    Array.Empty<string>(), new[] { "Even if TEMPEST", "Diabolik Lovers Grand Edition" }, new[] { "citron" }, new[] { "android" }, "open_report",
                    new[] { "Some reported visual-novel scenes render black textures." },
                    "Initial OnePlus 13 / Snapdragon 8 Elite report; later comments include another Snapdragon device and a PC comparison. Exact title IDs/builds and the driver-versus-emulator cause remain unconfirmed.",
                    new[] { CitronReport(53, "2026-03-22T16:39:33Z", "open", "A rendering report with disputed cause; a device or engine label is not proof that every related title is affected.") },
                    new[]
                    {
                        Action("bezel-render-capture", "Resolve the exact title and rendering cause", "native_fix_investigation", "unverified",
                            "Establish a reproducible scene and inspect native rendering evidence before blaming a driver or automatically changing cores.",
                            new[] { CitronIssue(53) }, new[] { "Record the exact title/main build, active device, driver and backend revision; validate the full scene and transitions." })
                    },
                    new[] { "No title-ID match is manufactured from a game name; these reports remain visible in the catalogue overview." }),

                Issue("citron-56-smash-wayland", "Smash Ultimate: NVIDIA/Wayland startup failure",
                    new[] { Smash }, new[] { "Super Smash Bros. Ultimate" }, new[] { "citron" }, new[] { "linux" }, "open_report",
                    new[] { "A stock-frontend report describes a black screen and invalid timing after cache preparation." },
                    "NVIDIA with Wayland; the reporter compares an earlier Citron version. A maintainer suggested X11, but the reviewed thread does not confirm a resolved exact configuration.",
                    new[]
                    {
                        CitronReport(56, "2026-03-22T09:20:24Z", "open", "Startup failure with an unconfirmed X11/session suggestion."),
                        IdentityReference(EdenIssue(694), "Smash title ID mapping only; the Eden mod/network failure is separate.")
                    },
                    new[]
                    {
                        Action("smash-session-comparison", "Verify native window and session behavior", "reported_workaround", "unverified",
                            "NX uses its own native surface path. A stock Qt frontend suggestion is not an established NX workaround and does not justify silently changing session variables or deleting caches.",
                            new[] { CitronIssue(56) }, new[] { "Compare supported native window paths with the exact driver and build, then verify a sustained match and input." })
                    },
                    new[] { "Keep this startup issue separate from Eden's white-stage reports." }),

                Issue("eden-694-smash-mod-network", "Smash Ultimate: mod-related network crash",
                    new[] { Smash }, new[] { "Super Smash Bros. Ultimate" }, new[] { "eden" }, new[] { "windows" }, "open_report",
                    new[] { "A reported ARCropolis/Skyline session panics during a network/TLS path." },
                    "Smash 13.0.5 with mods and airplane mode off, Windows 10 and RTX 3060 Ti. A reporter supplies full good/bad Eden revisions, but no full main-build or complete mod binding.",
                    new[] { Report(694, "2026-10-13T17:34:23Z", "open", "A mod/network regression report; its supplied revision comparison is not a qualified fix or a base-game rendering diagnosis.") },
                    new[]
                    {
                        Action("smash-mod-inventory", "Review the exact active mod set", "mod_conflict_review", "unverified",
                            "Inventory mod versions and compare a separately preserved original session. Do not conflate this failure with white-stage rendering or bypass content and network entitlement checks.",
                            new[] { EdenIssue(694) }, new[] { "Reproduce the documented mod/network transition with exact revisions; verify save continuity and an original-settings comparison." })
                    },
                    new[] { "A pair of source revisions is insufficient without exact executable, mod and hardware evidence." }),

                Issue("eden-685-kart-async-astc", "Mario Kart 8 Deluxe: CPU-async ASTC/RADV crash",
                    new[] { Kart }, new[] { "Mario Kart 8 Deluxe" }, new[] { "eden" }, new[] { "linux" }, "open_report",
                    new[] { "A reported CPU-async texture-decoding configuration crashes shortly after startup." },
                    "Bazzite/Fedora 44, Ryzen Z2 Extreme, Radeon 890M and RADV 26.2.2; September nightly short revisions. One GPU-decoding comparison lasted four minutes, which does not establish sustained stability.",
                    new[]
                    {
                        Report(685, "2026-09-29T00:01:02Z", "open", "Repeated CPU-async configuration failures; the reporter's inferred image-barrier cause lacks a Vulkan-validation confirmation."),
                        IdentityReference(EdenIssue(706), "Mario Kart title ID mapping only; the save/user report is separate.")
                    },
                    new[]
                    {
                        Action("kart-astc-native-trace", "Investigate the native texture-decoding failure", "native_fix_investigation", "unverified",
                            "Obtain a native validation trace or an authored image/barrier regression before adopting the proposed cause. This report prevents treating CPU ASTC as a universal safe graphics fix.",
                            new[] { EdenIssue(685), EdenIssue(492) }, new[] { "Compare exact decoder settings and consumer readback, then validate sustained races, graphics, speed and saves." })
                    },
                    new[] { "A four-minute non-crashing comparison and stripped-disassembly inference do not qualify a fix." })
            });
        }

        /// <summary>
        /// Positional factory for one issue record. Every list argument is frozen into a read-only
        /// copy. The issue-specific validation steps are appended after the three
        /// RequiredValidation entries, so a record passing one step ends up with four. Every record
        /// gets the shared CheckedUtc stamp.
        /// </summary>
        private static CompatibilityIssue Issue(
            string id, string title, string[] titleIds, string[] gameNames, string[] backendIds, string[] platforms,
            string status, string[] symptoms, string environment, CompatibilityEvidence[] evidence,
            CompatibilityAction[] actions, string[] validation)
        {
            // RequiredValidation must already be initialized when this runs. It is, because its
            // static initializer is declared above Issues and static initializers run in textual
            // order.
            return new CompatibilityIssue
            {
                Id = id,
                Title = title,
                TitleIds = Freeze(titleIds),
                GameNames = Freeze(gameNames),
                BackendIds = Freeze(backendIds),
                ReportedPlatforms = Freeze(platforms),
                Status = status,
                Symptoms = Freeze(symptoms),
                ReportedEnvironment = environment,
                Evidence = Freeze(evidence),
                Actions = Freeze(actions),
                ValidationNeeded = Freeze(RequiredValidation.Concat(validation)),
                CheckedUtc = CheckedUtc
            };
        }

        /// <summary>
        /// Factory for one action. The three optional arguments are passed by name in CreateIssues
        /// and stay null when omitted. A null auditId makes AssessAction skip the source-audit
        /// lookup, and a null capability skips the capability note.
        /// </summary>
        private static CompatibilityAction Action(
            string id, string label, string kind, string status, string explanation, string[] urls,
            string[] validation, string? settingId = null, string? capability = null, string? auditId = null)
        {
            return new CompatibilityAction
            {
                Id = id,
                Label = label,
                Kind = kind,
                Status = status,
                Explanation = explanation,
                SettingId = settingId,
                RequiredCapability = capability,
                SourceAuditId = auditId,
                EvidenceUrls = Freeze(urls),
                ValidationNeeded = Freeze(validation)
            };
        }

        /// <summary>
        /// Builds an open or closed issue-report entry from an issue number on the first tracker.
        /// The update time is parsed as a UTC instant. A malformed timestamp throws here, during
        /// type initialization.
        /// </summary>
        private static CompatibilityEvidence Report(int number, string updated, string state, string summary)
        {
            return new CompatibilityEvidence(EdenIssue(number), "upstream_issue", summary, state, ParseDate(updated));
        }

        /// <summary>
        /// Same shape as Report, but the number refers to an issue on the second tracker through
        /// CitronIssue.
        /// </summary>
        private static CompatibilityEvidence CitronReport(int number, string updated, string state, string summary)
        {
            return new CompatibilityEvidence(CitronIssue(number), "upstream_issue", summary, state, ParseDate(updated));
        }

        /// <summary>
        /// Comment entries carry no timestamp and a fixed reporter_observation state. The URL is
        /// always built from EdenIssue, so the issue number refers to that tracker.
        /// </summary>
        private static CompatibilityEvidence Comment(int issue, string comment, string summary)
        {
            return new CompatibilityEvidence(CommentUrl(issue, comment), "upstream_comment", summary, "reporter_observation", null);
        }

        /// <summary>
        /// Marks evidence that is used only to tie a title ID to a game name, with no bearing on
        /// the failure itself.
        /// </summary>
        private static CompatibilityEvidence IdentityReference(string url, string summary)
        {
            return new CompatibilityEvidence(url, "title_identity_reference", summary, "identity_label_only", null);
        }

        /// <summary>
        /// Marks evidence that shows only that code exists at the pinned revision, with no
        /// timestamp.
        /// </summary>
        private static CompatibilityEvidence SourceReference(string url, string summary)
        {
            return new CompatibilityEvidence(url, "pinned_upstream_source", summary, "source_presence_only", null);
        }

        /// <summary>
        /// Issue-number helpers. The number is interpolated with no validation, so any integer
        /// yields a URL.
        /// </summary>
        private static string EdenIssue(int issue) => $"https://github.com/eden-emulator/Issue-Reports/issues/{issue}";
        private static string CitronIssue(int issue) => $"https://github.com/citron-neo/emulator/issues/{issue}";
        /// <summary>
        /// Appends the comment ID as a fragment anchor on the issue URL, so the link opens at that
        /// comment within the issue page.
        /// </summary>
        private static string CommentUrl(int issue, string comment) => EdenIssue(issue) + "#issuecomment-" + comment;

        /// <summary>
        /// The path is relative to the source root, and the anchor is a line-range fragment. The
        /// embedded revision ties the link to the exact tree the audits describe.
        /// </summary>
        private static string EdenSource(string path, string anchor)
        {
            return $"https://github.com/eden-emulator/mirror/blob/{EdenRevision}/src/{path}#{anchor}";
        }

        private static string CitronSource(string path, string anchor)
        {
            return $"https://github.com/citron-neo/emulator/blob/{CitronRevision}/src/{path}#{anchor}";
        }

        /// <summary>
        /// AssumeUniversal treats an input with no offset as UTC, and AdjustToUniversal normalizes
        /// the result to a zero offset. For the "Z"-suffixed literals used here, the parsed instant
        /// is the same either way. The invariant culture makes parsing independent of the machine's
        /// regional settings.
        /// </summary>
        private static DateTimeOffset ParseDate(string value)
        {
            // Issue activity is a provenance hint, not an installed-build or
            // complete-scene qualification.
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// ToArray takes a copy first, so later changes to the source sequence are not visible. The
        /// AsReadOnly wrapper stops callers from casting back to an array and mutating it.
        /// </summary>
        private static IReadOnlyList<T> Freeze<T>(IEnumerable<T> values) => Array.AsReadOnly(values.ToArray());

        /// <summary>
        /// Shared validation steps prefixed to every issue's ValidationNeeded list. They must stay
        /// declared above Issues, because Issue reads them while CreateIssues runs.
        /// </summary>
        private static readonly IReadOnlyList<string> RequiredValidation = Freeze(new[]
        {
            "Bind the full 16-hex title ID and 64-hex main build ID, complete update/DLC and patch set, full backend revision, NX adapter and worker identity, active GPU and driver.",
            "Compare the same reproducible scene with original behavior; verify rendering, gameplay speed against wall time, animation, physics, input, audio, saves and loading.",
            "Measure actual present intervals and sustained performance beyond the reported failure window. Preserve originals and verify rollback before qualifying any change."
        });

        /// <summary>
        /// Each audit ties a claim about source behavior to one backend ID and one full revision.
        /// AssessAction compares those two fields against the query, and the audit ID is the key
        /// that actions reference. The audit IDs must stay unique for Single to succeed.
        /// </summary>
        public static IReadOnlyList<CompatibilitySourceAudit> SourceAudits { get; } = Freeze(new[]
        {
            new CompatibilitySourceAudit("eden-async-shader-default", "eden", EdenRevision,
                "The pinned source defaults asynchronous shader compilation to false. Its optional unfinished-pipeline path can skip draws; NX preserves the default and exposes no asynchronous-shader control. This is an existing default, with no advertised consumer readback or title-fix qualification.",
                Freeze(new[] {
                    EdenSource("common/settings.h", "L658"),
                    EdenSource("video_core/renderer_vulkan/vk_pipeline_cache.cpp", "L783-L801"),
                    EdenSource("video_core/renderer_vulkan/vk_rasterizer.cpp", "L245-L247")
                }), CheckedUtc),
            new CompatibilitySourceAudit("citron-async-shader-default", "citron", CitronRevision,
                "The pinned source defaults asynchronous shader compilation to false. Its optional unfinished-pipeline path can skip draws; NX preserves the default and exposes no asynchronous-shader control. This is source behavior, not proof that any reported missing geometry is fixed.",
                Freeze(new[] {
                    CitronSource("common/settings.h", "L497"),
                    CitronSource("video_core/renderer_vulkan/vk_pipeline_cache.cpp", "L779-L796"),
                    CitronSource("video_core/renderer_vulkan/vk_rasterizer.cpp", "L338-L340")
                }), CheckedUtc),
            new CompatibilitySourceAudit("eden-conditional-readback-flush", "eden", EdenRevision,
                "The exact Eden pin already contains a High-accuracy conditional FlushRegion before invalidation and a GPU-thread flush/wait path. The missing rasterizer flush proposed in issue #425 is not missing at this pin; reapplying that fragment would not establish a game fix.",
                Freeze(new[] {
                    EdenSource("video_core/renderer_vulkan/vk_rasterizer.cpp", "L845-L851"),
                    EdenSource("video_core/gpu_thread.cpp", "L84-L95")
                }), CheckedUtc),
            new CompatibilitySourceAudit("citron-conditional-readback-flush", "citron", CitronRevision,
                "The exact Citron pin contains an Extreme-accuracy conditional rasterizer flush, while its GPU-thread path only invalidates. The two cores therefore have different source paths and accuracy semantics; an Eden observation cannot qualify Citron.",
                Freeze(new[] {
                    CitronSource("video_core/renderer_vulkan/vk_rasterizer.cpp", "L1043-L1049"),
                    CitronSource("video_core/gpu_thread.cpp", "L161-L164")
                }), CheckedUtc)
        });

        /// <summary>
        /// Declared after SourceAudits and RequiredValidation, so both exist when CreateIssues
        /// runs. The same read-only list is returned on every access.
        /// </summary>
        public static IReadOnlyList<CompatibilityIssue> Issues { get; } = CreateIssues();

        /// <summary>
        /// Accepts the lengths of full SHA-1 and SHA-256 hex digests, so any shorter or truncated
        /// commit fails.
        /// </summary>
        private static bool FullRevision(string? value) => FullHex(value, 40) || FullHex(value, 64);
        /// <summary>
        /// True only when the value has exactly the given length, contains at least one character
        /// other than '0', and consists only of hex digits in either case. For example, a
        /// 16-character string of zeros fails, while a 16-character string mixing letters a–f and
        /// digits passes. Null fails via the null-conditional length test.
        /// </summary>
        private static bool FullHex(string? value, int length)
        {
            return value?.Length == length && value.Any(c => c != '0') && value.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Accepts a non-blank value of at most 128 characters with no control characters. The
        /// null-forgiving operator is justified because IsNullOrWhiteSpace has already excluded
        /// null.
        /// </summary>
        private static bool HasText(string? value)
        {
            return !string.IsNullOrWhiteSpace(value) && value!.Length <= 128 &&
                !value.Any(char.IsControl);
        }
    }
}
