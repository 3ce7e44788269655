using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace RocketWelder.SDK.Devices.Motion.Delta;

/// <summary>Keeps each axis's captured zero across restarts.</summary>
public interface IAxisStateStore
{
    /// <summary>The encoder count captured as each axis's zero, by axis name.</summary>
    IReadOnlyDictionary<string, int> Load();
}

/// <summary>The captured zeros in a JSON file: an object of axis name to encoder count. A missing file holds no zero.</summary>
public sealed class JsonAxisStateStore(string path, ILogger? logger) : IAxisStateStore
{
    public IReadOnlyDictionary<string, int> Load()
    {
        if (File.Exists(path))
            return JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path))!;

        logger?.LogInformation("No captured-zero file at {Path}: no axis has a zero", path);
        return new Dictionary<string, int>();
    }
}
