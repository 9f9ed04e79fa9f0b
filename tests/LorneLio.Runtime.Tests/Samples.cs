using System.Text.Json;
using LorneLio.Runtime.Services;

namespace LorneLio.Runtime.Tests;

internal static class Samples
{
    public const string TitleId = "0100ABCD12340000";
    public const string BuildId = "3F1C2B7A9D0E4F5A6B7C8D9E0F1A2B3C4D5E6F708192A3B4C5D6E7F809A1B2C3";
    public const string BackendId = "stand-in";

    public static string TempDirectory() => Directory.CreateTempSubdirectory("lornelio-").FullName;

    public static JsonElement Value(string json) => JsonDocument.Parse(json).RootElement.Clone();

    public static EnhancementChange Setting(string changeId, string settingId, string json) =>
        new(changeId, EnhancementChangeKind.Settings, new EnhancementSettingChange(settingId, Value(json)));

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

    public static EnhancementContext Context => new()
    {
        TitleId = TitleId,
        BuildId = BuildId,
        BackendId = BackendId,
        IdentityVerified = true,
        GamePatchAdapters = ["module_bytes_v1"]
    };
}
