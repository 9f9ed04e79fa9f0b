/*
 * Checks the static compatibility, frame-rate and timing catalogues against expected entries for a
 * few title IDs. Compatibility queries are tried with and without filters, including a lower-case
 * title ID and a source-audit revision comparison. Frame-rate queries are graded by how a build ID
 * matches each source, and timing recipes are selected by title, full build and display version.
 */
using LorneLio.Runtime.Enhancements;

namespace LorneLio.Runtime.Tests;

public class CatalogTests
{
    /// <summary>
    /// Title IDs used as query keys; some tests lower-case them to show that matching ignores case.
    /// </summary>
    private const string Smash = "01006A800016E000";
    private const string PaperMario = "0100ECD018EBE000";
    private const string Kirby = "01004D300C5AE000";
    private const string Tears = "0100F2C0115B6000";

    [Fact]
    public void CompatibilityOverviewListsEveryIssueWithoutContextNotes()
    {
        var overview = CompatibilityCatalog.Query();

        // Assert.Equal on the two sequences also checks that the overview keeps catalogue order.
        Assert.Equal(CompatibilityCatalog.Issues.Select(x => x.Id), overview.Select(x => x.Issue.Id));
        Assert.All(overview, x => Assert.Equal("catalog_overview", x.Relevance));
        Assert.All(overview, x => Assert.Equal(CompatibilityCatalog.QualificationNotice, x.ContextNotes[0]));
        Assert.DoesNotContain(overview.SelectMany(x => x.ContextNotes), note => note.StartsWith("No current backend ID"));
    }

    [Fact]
    public void CompatibilityQueryFiltersByTitleAndBackendAndAssessesActions()
    {
        // A lower-case title ID still matches, and the backend filter leaves one issue.
        var results = CompatibilityCatalog.Query(new CompatibilityQuery { TitleId = Smash.ToLowerInvariant(), BackendId = "citron" });

        var result = Assert.Single(results);
        Assert.Equal("citron-56-smash-wayland", result.Issue.Id);
        // With neither build nor revision given, the relevance and two context notes report the
        // missing identity, and no action can be applied.
        Assert.Equal("title_identity_unknown", result.Relevance);
        Assert.Contains(result.ContextNotes, note => note.StartsWith("The title ID is a query hint"));
        Assert.Contains(result.ContextNotes, note => note.StartsWith("A full backend source revision is unavailable"));
        Assert.All(result.ActionAssessments, action => Assert.Equal("research_only", action.Status));
        Assert.All(result.ActionAssessments, action => Assert.False(action.CanApply));
    }

    [Theory]
    [InlineData("eden", true, true)]
    [InlineData("eden", false, false)]
    [InlineData(null, true, null)]
    public void SourceAuditIsComparedOnlyForAFullRevisionAndBackend(string? backend, bool auditedRevision, bool? matches)
    {
        // Forty a's form a full-length revision that differs from the audited one.
        var revision = auditedRevision
            ? CompatibilityCatalog.SourceAudits.Single(a => a.Id == "eden-conditional-readback-flush").BackendRevision
            : new string('a', 40);

        var result = Assert.Single(CompatibilityCatalog.Query(new CompatibilityQuery { TitleId = PaperMario, BackendId = backend, BackendRevision = revision }));

        var action = Assert.Single(result.ActionAssessments, x => x.Action.SourceAuditId == "eden-conditional-readback-flush");
        // The audited revision gives true, a different full revision gives false, and no backend
        // gives null because nothing is compared.
        Assert.Equal(matches, action.SourceRevisionMatchesAudit);
    }

    [Fact]
    public void FrameRateQueryGradesExactPrefixMismatchAndUnevaluatedBuilds()
    {
        // totk-100-observed matches its own build exactly, while totk-121-warehouse mismatches and
        // carries a block reason.
        var tears = FrameRateCompatibilityCatalog.Query(Tears, FrameRateCompatibilityCatalog.ObservedTotk100BuildId);
        Assert.Equal(FrameRateIdentityMatch.VerifiedExact, tears.Single(x => x.Entry.Id == "totk-100-observed").IdentityMatch);
        Assert.Equal(FrameRateIdentityMatch.Mismatch, tears.Single(x => x.Entry.Id == "totk-121-warehouse").IdentityMatch);
        Assert.StartsWith("This source targets a different executable build.", tears.Single(x => x.Entry.Id == "totk-121-warehouse").ApplyBlockReason);

        // Only the first sixteen hex digits agree with the source; the dynamic entry grades this
        // SourcePrefixOnly and the static one Mismatch.
        var kirby = FrameRateCompatibilityCatalog.Query(Kirby, "D9BA7DB72FFAFECD" + new string('1', 48));
        Assert.Equal(FrameRateIdentityMatch.SourcePrefixOnly, kirby.Single(x => x.Entry.Id == "kirby-100-dynamic").IdentityMatch);
        Assert.Equal(FrameRateIdentityMatch.Mismatch, kirby.Single(x => x.Entry.Id == "kirby-100-static").IdentityMatch);

        Assert.All(FrameRateCompatibilityCatalog.Query(Kirby, new string('0', 64)), x => Assert.Equal(FrameRateIdentityMatch.NotEvaluated, x.IdentityMatch));
        // Without a build nothing can be applied, and an unknown title yields no rows.
        Assert.All(FrameRateCompatibilityCatalog.Query(Kirby), x => Assert.False(x.CanApply));
        Assert.Empty(FrameRateCompatibilityCatalog.Query("not-a-title"));
    }

    [Fact]
    public void TimingRecipesLoadSelectOneMatchAndAssessAsBlocked()
    {
        Assert.NotEmpty(TimingEnhancementCatalog.Entries);
        var build = FrameRateCompatibilityCatalog.ObservedTotk100BuildId;

        var recipe = TimingEnhancementCatalog.Select(Tears.ToLowerInvariant(), build, "1.0.0");

        Assert.NotNull(recipe);
        Assert.Null(TimingEnhancementCatalog.Select(Tears, build, "1.1.0"));
        // A 40-digit prefix of the build, like a different display version, selects nothing.
        Assert.Null(TimingEnhancementCatalog.Select(Tears, build[..40], "1.0.0"));
        Assert.True(TimingEnhancementCatalog.IsOwnedId(recipe.Id));
        Assert.True(TimingEnhancementCatalog.IsOwnedId("builtin-totk-dfps-100"));
        Assert.False(TimingEnhancementCatalog.IsOwnedId("totk-121-warehouse"));

        // An exact build match still leaves the recipe blocked, and its caution text ends the
        // block reason.
        var assessment = recipe.Assessment(build, "1.0.0");
        Assert.False(assessment.CanApply);
        Assert.Equal(FrameRateIdentityMatch.ExactBuild, assessment.IdentityMatch);
        Assert.EndsWith(recipe.Caution, assessment.ApplyBlockReason);
    }
}
