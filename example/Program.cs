// Plays the caller's part: an enhanced session on the stand-in worker from stubs/, then what the
// compatibility and 60 FPS catalogues hold for the same title.
using System.Text.Json;
using LorneLio.Runtime;
using LorneLio.Runtime.Enhancements;
using LorneLio.Runtime.Services;

// Same title and build as the tests' Tears case, whose totk-100-observed entry grades
// VerifiedExact.
const string TitleId = "0100F2C0115B6000";
var buildId = FrameRateCompatibilityCatalog.ObservedTotk100BuildId;
var folder = Directory.CreateTempSubdirectory("lornelio-example-").FullName;

var store = new EnhancementStore(Path.Combine(folder, "store"));
store.ImportProfile(new EnhancementProfile
{
    ProfileId = "example-60fps",
    Version = "1",
    Status = EnhancementStatus.Qualified,
    TitleId = TitleId,
    BuildId = buildId,
    BackendId = "stand-in",
    Changes =
    [
        new("accuracy", EnhancementChangeKind.Settings,
            new EnhancementSettingChange("eden.graphics.gpu_accuracy", JsonSerializer.SerializeToElement("high"))),
        new("timing", EnhancementChangeKind.GamePatch,
            GamePatch: new GamePatch("example-timing", 60, [new GamePatchWrite(4, [0x1E], [0x3C])]))
    ]
});
var content = Path.Combine(folder, "game.json");
// The worker reads this file on load; main_module is the hex of the bytes that patches are checked
// against.
File.WriteAllText(content, JsonSerializer.Serialize(new Dictionary<string, string>
{
    ["title_id"] = TitleId, ["build_id"] = buildId, ["display_version"] = "1.0.0", ["main_module"] = "102030401E000000"
}));
var manifest = Path.Combine(folder, "manifest.json");
// NxRuntime only hashes this file, so any fixed content gives a stable manifest digest.
File.WriteAllText(manifest, "{\"artifacts\":[\"NxWorker.dll\"]}");
var launch = new BackendLaunch("dotnet",
    [Path.Combine(AppContext.BaseDirectory, "NxWorker.dll"), "--backend-id", "stand-in",
     "--revision", "5d41402abc4b2a76b9719d911017c592aa8b0c3e", "--adapter-version", "1.0.0", "--game-patch"],
    manifest);

// The session is disposed at the end of this block, before the catalogue queries run.
await using (var session = await EnhancementSession.OpenAsync(launch, new RuntimeOptions(Path.Combine(folder, "data")),
    content, store, new EnhancementSelection("example-60fps", "1")))
{
    var receipt = session.Receipt;
    Console.WriteLine($"Receipt {receipt.ReceiptId}: {receipt.Status}, patches {string.Join(", ", receipt.NativePatches!.Select(p => $"{p.RecipeId} applied={p.Applied}"))}");
    foreach (var setting in session.Application.EffectiveSettings)
        Console.WriteLine($"  {setting.Id} = {setting.Effective}");
    await session.RestartOriginalAsync();
    Console.WriteLine($"Original restarted: receipt {session.Receipt.Status}, effective {string.Join(", ", session.Application.EffectiveSettings.Select(s => $"{s.Id} = {s.Effective}"))}");
}
Console.WriteLine("Session closed.");

Console.WriteLine($"Compatibility reports for {TitleId}:");
// The catalogues are static and need no worker; this query names the eden backend, not the
// session's backend.
foreach (var assessment in CompatibilityCatalog.Query(new CompatibilityQuery { TitleId = TitleId, BuildId = buildId, BackendId = "eden" }))
    Console.WriteLine($"  {assessment.Issue.Id} ({assessment.Relevance}): {string.Join(", ", assessment.ActionAssessments.Select(a => a.Action.Id))}");
Console.WriteLine($"60 FPS sources for {TitleId}:");
foreach (var assessment in FrameRateCompatibilityCatalog.Query(TitleId, buildId))
    Console.WriteLine($"  {assessment.Entry.Id}: {assessment.IdentityMatch}, can apply {assessment.CanApply}");
