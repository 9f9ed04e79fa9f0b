using System.Text.Json;

namespace LorneLio.Runtime.Services;

/// <summary>
/// Represents a setting identifier and its JSON value.
/// </summary>
/// <param name="SettingId">The setting identifier.</param>
/// <param name="Value">The JSON value of the setting.</param>
public sealed record EnhancementSettingChange(string SettingId, JsonElement Value);
