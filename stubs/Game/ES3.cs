// Stand-in for the game's save store (ES3): keys per save file, kept on disk as JSON.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

public static class ES3
{
    /// <summary>Folder of the save files; a run may point it elsewhere.</summary>
    public static string Folder = Path.Combine(Path.GetTempPath(), "es3-saves");

    /// <summary>The store writes the engine's vectors as their three numbers.</summary>
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Converters = { new Vector3Json() } };

    private sealed class Vector3Json : JsonConverter<Vector3>
    {
        public override Vector3 Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            float[] xyz = JsonSerializer.Deserialize<float[]>(ref reader);
            return new Vector3(xyz[0], xyz[1], xyz[2]);
        }

        public override void Write(Utf8JsonWriter writer, Vector3 value, JsonSerializerOptions options) => JsonSerializer.Serialize(writer, new[] { value.x, value.y, value.z });
    }

    private static string PathOf(string filePath) => Path.Combine(Folder, filePath);

    private static Dictionary<string, string> Read(string filePath)
    {
        string path = PathOf(filePath);
        return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> keys = Read(filePath);
        keys[key] = JsonSerializer.Serialize(value, Options);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(PathOf(filePath), JsonSerializer.Serialize(keys));
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        return Read(filePath).TryGetValue(key, out string json) ? JsonSerializer.Deserialize<T>(json, Options) : defaultValue;
    }

    /// <summary>
    /// In this stub a missing key or file gives default(T), whereas ES3's Load without a default
    /// value throws.
    /// </summary>
    public static T Load<T>(string key, string filePath) => Load(key, filePath, default(T));

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        Dictionary<string, string> keys = Read(filePath);
        if (keys.Remove(key)) File.WriteAllText(PathOf(filePath), JsonSerializer.Serialize(keys));
    }

    public static void DeleteFile(string filePath)
    {
        if (File.Exists(PathOf(filePath))) File.Delete(PathOf(filePath));
    }
}
