/*
 * Reads and writes JSON files with one shared set of serializer options: web defaults, indented
 * output and enums as camelCase strings. Load falls back to caller-supplied defaults when a file
 * is missing, holds null or cannot be parsed as JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CustomizationApp.Core.Storage;

public static class JsonStore
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };

        return options;
    }

    public static T Load<T>(string path, Func<T> defaults)
    {
        if (!File.Exists(path))
        {
            return defaults();
        }

        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, Options) ?? defaults();
        }
        catch (JsonException)
        {
            // A file that fails to parse is moved aside with a local-time suffix, so the next save
            // does not destroy it; other I/O errors are not caught here.
            var backup = $"{path}.corrupt-{DateTime.Now:yyyyMMddHHmmss}";
            File.Move(path, backup, overwrite: true);
            return defaults();
        }
    }

    public static void Save<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);

        // Writing to a temporary file first and then moving it over the target leaves the previous
        // file intact if the write is interrupted.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, path, overwrite: true);
    }
}
