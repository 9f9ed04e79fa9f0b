/*
 * Shared fixtures for the runtime and enhancement tests. All profiles, contexts and content files
 * use the same title, build and backend ids, so they match each other by default, and each test
 * changes one field to provoke a refusal. LoadedRuntimeAsync is the usual entry point: it launches
 * the worker, initializes it in a temp directory and loads a game.json carrying the main-module
 * bytes.
 */
using System.Text.Json;
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime.Tests;

internal static class Samples
{
    public const string TitleId = "0100ABCD12340000";
    public const string BuildId = "3F1C2B7A9D0E4F5A6B7C8D9E0F1A2B3C4D5E6F708192A3B4C5D6E7F809A1B2C3";
    public const string BackendId = "stand-in";
    public const string Revision = "5d41402abc4b2a76b9719d911017c592aa8b0c3e";
    /// <summary>
    /// Index 4 holds 0x1E, the original byte that FrameRatePatch checks before writing.
    /// </summary>
    public static readonly byte[] Module = [0x10, 0x20, 0x30, 0x40, 0x1E, 0x00, 0x00, 0x00];
    /// <summary>
    /// A single write at offset 4 that expects 0x1E and replaces it with 0x3C. The 60 must equal
    /// the runtime's frame-rate policy for the policy check to pass.
    /// </summary>
    public static readonly GamePatch FrameRatePatch = new("fps-60", 60, [new GamePatchWrite(4, [0x1E], [0x3C])]);

    /// <summary>
    /// Each call creates a new uniquely named subdirectory under the system temp path. Nothing here
    /// deletes it.
    /// </summary>
    public static string TempDirectory() => Directory.CreateTempSubdirectory("lornelio-").FullName;

    /// <summary>
    /// A launch of the stand-in worker from stubs/, with a manifest file in the given folder.
    /// </summary>
    public static BackendLaunch Launch(string directory, bool gamePatch = true)
    {
        var manifest = Path.Combine(directory, "manifest.json");
        // Fixed contents, so the connect test can compare the runtime's manifest hash against this
        // file's SHA-256.
        File.WriteAllText(manifest, "{\"artifacts\":[\"worker\"]}");
        // The worker assembly is resolved next to the test binaries. The collection spread appends
        // --game-patch only when gamePatch is true.
        string[] arguments = [Path.Combine(AppContext.BaseDirectory, "NxWorker.dll"), "--backend-id", BackendId,
            "--revision", Revision, "--adapter-version", "1.0.0", .. gamePatch ? new[] { "--game-patch" } : []];
        return new("dotnet", arguments, manifest);
    }

    public static string Content(string directory, byte[]? module = null)
    {
        var path = Path.Combine(directory, "game.json");
        // Convert.ToHexString writes the module as uppercase hex. Passing null uses the default
        // Module, whose offset 4 matches the patch.
        File.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["title_id"] = TitleId, ["build_id"] = BuildId, ["display_version"] = "1.0.0",
            ["main_module"] = Convert.ToHexString(module ?? Module)
        }));
        return path;
    }

    public static async Task<NxRuntime> LoadedRuntimeAsync(string directory, bool gamePatch = true, byte[]? module = null)
    {
        // Connect, initialize and load must run in this order. The options and content both point
        // at the same directory, so a settings.json written there beforehand is picked up.
        var runtime = await NxRuntime.ConnectAsync(Launch(directory, gamePatch), default);
        await runtime.InitializeAsync(new RuntimeOptions(directory), default);
        await runtime.LoadAsync(Content(directory, module), default);
        return runtime;
    }

    /// <summary>
    /// Clone gives an element that stays usable independently of the parsed JsonDocument.
    /// </summary>
    public static JsonElement Value(string json) => JsonDocument.Parse(json).RootElement.Clone();

    public static EnhancementChange Setting(string changeId, string settingId, string json) =>
        new(changeId, EnhancementChangeKind.Settings, new EnhancementSettingChange(settingId, Value(json)));

    /// <summary>
    /// The version is always "1" and the status Qualified, so only the id and the changes vary
    /// unless a test uses with.
    /// </summary>
    public static EnhancementProfile Profile(string profileId, params EnhancementChange[] changes) => new()
    {
        ProfileId = profileId,
        Version = "1",
        Status = EnhancementStatus.Qualified,
        TitleId = TitleId,
        BuildId = BuildId,
        BackendId = BackendId,
        Changes = changes
    };

    /// <summary>
    /// A property rather than a field, so each access returns a new context that with expressions
    /// can alter without affecting other tests. The module_bytes_v1 adapter is what lets game-patch
    /// changes evaluate as applicable.
    /// </summary>
    public static EnhancementContext Context => new()
    {
        TitleId = TitleId,
        BuildId = BuildId,
        BackendId = BackendId,
        IdentityVerified = true,
        GamePatchAdapters = ["module_bytes_v1"]
    };
}
