using System.Text.Json;

namespace FileHub.Hub;

/// <summary>Reads and writes <see cref="HubState"/> as one JSON file.</summary>
public sealed class HubStateStore
{
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;

    public HubStateStore(string path)
    {
        _path = path;
    }

    /// <summary>A missing file is a hub with nothing registered yet.</summary>
    public HubState Load() => File.Exists(_path)
        ? JsonSerializer.Deserialize<HubState>(File.ReadAllText(_path), s_json) ?? new HubState()
        : new HubState();

    public void Save(HubState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Written beside the target and moved over it, so a crash never leaves a half-written hub.json.
        string temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, s_json));
        File.Move(temp, _path, overwrite: true);
    }
}
