/*
 * Tests for EnhancementStore's receipt ledger, profile evaluation rules and catalogue integrity,
 * along with SaveIdentity canonicalization and library-import tallies. Store tests write to real
 * temp directories and sometimes edit the stored JSON directly. This shows that both receipts and
 * profiles are checked when read back and are refused as corrupt after an outside edit.
 */
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime.Tests;

public class ServicesTests
{
    [Fact]
    public void ReceiptLedgerKeepsHistoryAndRefusesAnEditedReceipt()
    {
        var root = Samples.TempDirectory();
        var store = new EnhancementStore(root);
        store.ImportProfile(Samples.Profile("quality", Samples.Setting("accuracy", "eden.graphics.gpu_accuracy", "\"high\"")));
        var plan = store.Evaluate("quality", "1", Samples.Context, null, false);
        var original = new EnhancementOriginalSetting("eden.graphics.gpu_accuracy", Samples.Value("\"normal\""), null);

        // A prepared receipt starts as ApplyUnknown before anything is applied, so an interrupted
        // apply is not recorded as Applied.
        var prepared = store.Prepare(plan, "session-a", [original], []);
        Assert.Equal(EnhancementReceiptStatus.ApplyUnknown, prepared.Status);
        store.RecordNativePatches(prepared.ReceiptId, [new GamePatchAcknowledgement("fps-60", true)]);
        store.RecordOutcome(prepared.ReceiptId, EnhancementReceiptStatus.Applied, "applied");
        // A second receipt in session-a and one in session-b, used to check that listing filters
        // by session and keeps preparation order.
        var later = store.Prepare(plan, "session-a", [original], null);
        store.Prepare(plan, "session-b", [original], null);

        var receipt = store.GetReceipt(prepared.ReceiptId);
        Assert.Equal(EnhancementReceiptStatus.Applied, receipt.Status);
        // Each recorded status is appended to the history rather than overwriting it.
        Assert.Equal([EnhancementReceiptStatus.ApplyUnknown, EnhancementReceiptStatus.Applied], receipt.History.Select(x => x.Status));
        Assert.True(Assert.Single(receipt.NativePatches!).Applied);
        Assert.Equal("\"normal\"", Assert.Single(receipt.OriginalSettings).Effective.GetRawText());
        Assert.Equal([prepared.ReceiptId, later.ReceiptId], store.ListReceipts("session-a").Select(x => x.ReceiptId));

        var path = Path.Combine(root, "receipts", prepared.ReceiptId + ".json");
        // Rewriting the status text on disk makes GetReceipt throw enhancement_receipt_corrupt
        // instead of returning the edited status.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"applied\"", "\"rolled_back\""));
        Assert.Equal("enhancement_receipt_corrupt", Assert.Throws<NxException>(() => store.GetReceipt(prepared.ReceiptId)).Code);
        Assert.Equal("enhancement_receipt_not_found", Assert.Throws<NxException>(() => store.GetReceipt("missing")).Code);
    }

    [Fact]
    public void MatchingQualifiedProfileGivesAnApplicablePlan()
    {
        var store = new EnhancementStore(Samples.TempDirectory());
        store.ImportProfile(Samples.Profile("quality", Samples.Setting("accuracy", "eden.graphics.gpu_accuracy", "\"high\""),
            Samples.Setting("docked", "eden.system.docked", "true")));

        // A lowercase title id still matches, and the ["docked"] selection reduces the plan to
        // that one change.
        var plan = store.Evaluate("quality", "1", Samples.Context with { TitleId = Samples.TitleId.ToLowerInvariant() }, ["docked"], false);

        Assert.True(plan.Applicable);
        Assert.Equal("docked", Assert.Single(plan.Changes).ChangeId);
        // The length, 64 characters, is that of a hex-encoded SHA-256.
        Assert.Equal(64, plan.ProfileSha256.Length);
    }

    /// <summary>
    /// Each row lists the expected code, a profile mutation, a context mutation, the selected
    /// change ids and the experimental opt-in. The unsupported and research rows pass true, so
    /// opt-in does not lift them. The experimental row passes false. An empty selection, unlike
    /// null, selects nothing, and "missing" is not a change id in the profile.
    /// </summary>
    public static TheoryData<string, Func<EnhancementProfile, EnhancementProfile>, Func<EnhancementContext, EnhancementContext>, string[]?, bool> BlockingRules => new()
    {
        { "profile_unsupported", p => p with { Status = EnhancementStatus.Unsupported }, c => c, null, true },
        { "research_only", p => p with { Status = EnhancementStatus.ResearchCandidate }, c => c, null, true },
        { "experimental_opt_in_required", p => p with { Status = EnhancementStatus.Experimental }, c => c, null, false },
        { "identity_unverified", p => p, c => c with { IdentityVerified = false }, null, false },
        { "build_mismatch", p => p with { BuildId = new string('A', 64) }, c => c, null, false },
        { "backend_mismatch", p => p, c => c with { BackendId = "other" }, null, false },
        { "unknown_change", p => p, c => c, ["accuracy", "missing"], false },
        { "no_changes_selected", p => p, c => c, [], false },
        { "unsupported_platform", p => p with { Changes = [new("arm", EnhancementChangeKind.UnsupportedPlatform)] }, c => c, null, false },
        { "separately_supplied_content", p => p with { Changes = [new("pack", EnhancementChangeKind.SeparatelySuppliedContent)] }, c => c, null, false },
        { "game_patch_adapter_unavailable", p => p with { Changes = [new("fps", EnhancementChangeKind.GamePatch, GamePatch: new("fps-60", 60, []))] }, c => c with { GamePatchAdapters = [] }, null, false },
        { "profile_already_active", p => p, c => c with { ActiveProfileIds = ["quality"] }, null, false },
    };

    [Theory]
    [MemberData(nameof(BlockingRules))]
    public void EachEvaluationRuleBlocksWithItsCode(string code, Func<EnhancementProfile, EnhancementProfile> profile,
        Func<EnhancementContext, EnhancementContext> context, string[]? selected, bool allowExperimental)
    {
        var store = new EnhancementStore(Samples.TempDirectory());
        store.ImportProfile(profile(Samples.Profile("quality", Samples.Setting("accuracy", "eden.graphics.gpu_accuracy", "\"high\""))));

        var plan = store.Evaluate("quality", "1", context(Samples.Context), selected, allowExperimental);

        Assert.False(plan.Applicable);
        // Each row produces exactly one issue, so the other rules stay quiet for these inputs.
        Assert.Equal(code, Assert.Single(plan.Issues).Code);
    }

    [Fact]
    public void MissingAndCorruptCatalogueRecordsAreRefused()
    {
        var root = Samples.TempDirectory();
        var store = new EnhancementStore(root);
        // A missing profile is reported as a plan issue, while a corrupt one throws.
        Assert.Equal("profile_not_found", Assert.Single(store.Evaluate("quality", "1", Samples.Context, null, false).Issues).Code);

        store.ImportProfile(Samples.Profile("quality", Samples.Setting("accuracy", "eden.graphics.gpu_accuracy", "\"high\"")));
        var path = Assert.Single(Directory.GetFiles(Path.Combine(root, "profiles")));
        // Editing the stored profile's value makes the next Evaluate throw
        // enhancement_catalog_corrupt.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"high\"", "\"extreme\""));

        Assert.Equal("enhancement_catalog_corrupt",
            Assert.Throws<NxException>(() => store.Evaluate("quality", "1", Samples.Context, null, false)).Code);
    }

    [Fact]
    public void SaveIdentitiesDifferingInCaseOrSpacingAreEqualOnceCanonical()
    {
        // Differences between these values include outer spaces, letter case, underscores and
        // single versus double spaces. After canonicalizing, the backend becomes "eden-core" for
        // both.
        var a = new SaveIdentity(" 0100abcd12340000 ", "0123456789abcdef0123456789abcdef", "Eden Core", "Save_Format", "V 2");
        var b = new SaveIdentity("0100ABCD12340000", "0123456789ABCDEF0123456789ABCDEF", "eden  core", "save-format", "v-2");

        Assert.Equal(b.Canonical(), a.Canonical());
        Assert.Equal("eden-core", a.Canonical().BackendId);
        // "eden" and "Eden." canonicalize alike, so a trailing dot does not make a different
        // backend.
        Assert.Equal((a with { BackendId = "eden" }).Canonical(), (a with { BackendId = "Eden." }).Canonical());
        // A four-character user ID is rejected with a message naming the User ID field. A format
        // id that is blank or only punctuation is rejected too.
        Assert.Contains("User ID", Assert.Throws<ArgumentException>(() => (a with { UserId = "0123" }).Canonical()).Message);
        Assert.Throws<ArgumentException>(() => (a with { FormatId = "  " }).Canonical());
        Assert.Throws<ArgumentException>(() => (a with { FormatId = "!!" }).Canonical());
    }

    [Fact]
    public void LibraryImportCountsFoldDuplicatesIntoUnchanged()
    {
        // Of the six outcomes, the two "added" count as Added. "unchanged" and "duplicate" count
        // as Unchanged, and "failed" as Failed. The capitalized "Added" is counted nowhere, which
        // gives (2, 2, 1) and shows that outcomes are matched case-sensitively.
        var result = new LibraryFolderImportResult(
            new[] { "added", "added", "unchanged", "duplicate", "failed", "Added" }.Select(o => new LibraryFolderImportItem("/g", "e", o)).ToArray(),
            [], false, false);

        Assert.Equal((2, 2, 1), (result.Added, result.Unchanged, result.Failed));
    }
}
