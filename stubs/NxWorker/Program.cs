// Stand-in for the emulator core's worker adapter, which is a host program and is not rebuilt here.
// It answers NxRuntime's line-delimited JSON requests on standard input and output: backend identity
// and capabilities from its arguments, a short table of settings with persisted values and transient
// overrides, content read from a small JSON file, and byte patches applied to that file's main module.
//
// Start: dotnet NxWorker.dll --backend-id ID --revision 40-HEX --adapter-version VERSION [--game-patch]
using System.Text.Json;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>();
for (var i = 0; i < args.Length; i++)
    options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
string[] capabilities = options.ContainsKey("--game-patch")
    ? ["game_patch.module_bytes_v1", "game_patch.prepare", "game_patch.apply", "game_patch.get", "game_patch.rollback"]
    : [];
var defaults = new Dictionary<string, JsonNode?>
{
    ["eden.graphics.gpu_accuracy"] = "normal",
    ["eden.system.docked"] = true,
    ["eden.graphics.resolution_scale"] = 1
};
var persisted = new Dictionary<string, JsonNode?>();
var overrides = new Dictionary<string, JsonNode?>();
var patches = new Dictionary<string, Write[]>();
byte[]? module = null;

string? line;
while ((line = Console.ReadLine()) is not null)
{
    var request = JsonNode.Parse(line)!.AsObject();
    var name = (string)request["request"]!;
    JsonObject answer;
    try { answer = new() { ["result"] = Handle(name, request["args"] as JsonObject ?? []) }; }
    catch (WorkerError error) { answer = new() { ["error"] = new JsonObject { ["code"] = error.Code, ["message"] = error.Message } }; }
    Console.WriteLine(answer.ToJsonString());
    if (name == "shutdown") return 0;
}
return 0;

JsonNode Handle(string request, JsonObject args)
{
    if (request.StartsWith("game_patch.") && !capabilities.Contains(request))
        throw new WorkerError("unsupported", $"This worker does not offer {request}.");
    switch (request)
    {
        case "hello":
            return new JsonObject
            {
                ["backend"] = new JsonObject
                {
                    ["backend_id"] = options.GetValueOrDefault("--backend-id", ""),
                    ["backend_revision"] = options.GetValueOrDefault("--revision", ""),
                    ["adapter_version"] = options.GetValueOrDefault("--adapter-version", "")
                },
                ["capabilities"] = new JsonArray(capabilities.Select(c => (JsonNode)c).ToArray())
            };
        case "initialize":
            var settings = Path.Combine((string)args["data_root"]!, "settings.json");
            if (File.Exists(settings))
                foreach (var (key, value) in JsonNode.Parse(File.ReadAllText(settings))!.AsObject()) persisted[key] = value?.DeepClone();
            return new JsonObject();
        case "set_frame_rate_policy":
        case "stop":
        case "shutdown":
            return new JsonObject();
        case "load":
            var content = JsonNode.Parse(File.ReadAllText((string)args["path"]!))!;
            module = Convert.FromHexString((string)content["main_module"]!);
            return new JsonObject
            {
                ["title_id"] = (string?)content["title_id"],
                ["build_id"] = (string?)content["build_id"],
                ["display_version"] = (string?)content["display_version"]
            };
        case "setting.get":
            var id = Known((string)args["id"]!);
            var effective = overrides.TryGetValue(id, out var over) ? over : persisted.TryGetValue(id, out var saved) ? saved : defaults[id];
            return new JsonObject
            {
                ["id"] = id,
                ["effective"] = effective?.DeepClone(),
                ["persisted"] = persisted.GetValueOrDefault(id)?.DeepClone(),
                ["effective_known"] = true,
                ["applied"] = true,
                ["requires_restart"] = false
            };
        case "setting.set_override":
            overrides[Known((string)args["id"]!)] = args["value"]?.DeepClone();
            return new JsonObject();
        case "game_patch.prepare":
            var writes = args["writes"]!.AsArray().Select(w => new Write((long)w!["offset"]!,
                Convert.FromBase64String((string)w["original"]!), Convert.FromBase64String((string)w["replacement"]!))).ToArray();
            foreach (var write in writes) Require(write, write.Original);
            patches[(string)args["recipe_id"]!] = writes;
            return Acknowledge(args, false);
        case "game_patch.apply":
            foreach (var write in Patch(args)) { Require(write, write.Original); write.Replacement.CopyTo(module!, write.Offset); }
            return Acknowledge(args, true);
        case "game_patch.rollback":
            foreach (var write in Patch(args).Reverse()) write.Original.CopyTo(module!, write.Offset);
            return Acknowledge(args, false);
        case "game_patch.get":
            return new JsonObject
            {
                ["bytes"] = new JsonArray(Patch(args).Select(w => (JsonNode)Convert.ToBase64String(module!, (int)w.Offset, w.Original.Length)).ToArray())
            };
        default:
            throw new WorkerError("unknown_request", $"Unknown request {request}.");
    }
}

string Known(string id) => defaults.ContainsKey(id) ? id : throw new WorkerError("unknown_setting", $"Unknown setting {id}.");

Write[] Patch(JsonObject args) =>
    patches.GetValueOrDefault((string)args["recipe_id"]!) ?? throw new WorkerError("game_patch_unknown", "No patch with this recipe id was prepared.");

JsonObject Acknowledge(JsonObject args, bool applied) => new() { ["recipe_id"] = (string)args["recipe_id"]!, ["applied"] = applied };

void Require(Write write, byte[] expected)
{
    if (module is null) throw new WorkerError("not_loaded", "No content is loaded.");
    if (write.Offset < 0 || write.Offset + expected.Length > module.Length || !module.AsSpan((int)write.Offset, expected.Length).SequenceEqual(expected))
        throw new WorkerError("game_patch_original_mismatch", $"The module does not hold the expected original bytes at offset {write.Offset}.");
}

record Write(long Offset, byte[] Original, byte[] Replacement);

class WorkerError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
