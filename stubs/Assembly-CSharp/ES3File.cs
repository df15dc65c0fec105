// Stand-in for Easy Save 3's ES3File (bundled in the game's Assembly-CSharp): one save file held
// in memory, keys -> values, written to disk as JSON (Newtonsoft.Json) by Sync.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public partial class ES3File
{
    // Files already opened, by the name they were opened with (e.g. "LCSaveFile1"). ES3 reads and
    // writes through these objects; a mod that defers writes (LethalPerformance) looks them up here.
    public static Dictionary<string, ES3File> cachedFiles = new Dictionary<string, ES3File>();

    private readonly string _name;
    private JObject _data;

    public ES3File(string filePath)
    {
        _name = filePath;
        _data = Read(FullPath(filePath));
    }

    public void Save<T>(string key, T value)
    {
        _data[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
    }

    public T Load<T>(string key)
    {
        if (!_data.TryGetValue(key, out JToken token))
            throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + _name + "\".");
        return token.ToObject<T>();
    }

    public T Load<T>(string key, T defaultValue)
    {
        return _data.TryGetValue(key, out JToken token) ? token.ToObject<T>() : defaultValue;
    }

    public bool KeyExists(string key)
    {
        return _data.ContainsKey(key);
    }

    public void DeleteKey(string key)
    {
        _data.Remove(key);
    }

    // Writes the keys held in memory to the file on disk.
    public void Sync()
    {
        string path = FullPath(_name);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, _data.ToString(Formatting.Indented));
    }

    // The cached file of that name, read from disk the first time.
    internal static ES3File Get(string filePath)
    {
        if (!cachedFiles.TryGetValue(filePath, out ES3File file) || file == null)
        {
            file = new ES3File(filePath);
            cachedFiles[filePath] = file;
        }
        return file;
    }

    // A relative name is a file under Application.persistentDataPath, as with ES3's default location.
    internal static string FullPath(string filePath)
    {
        return Path.IsPathRooted(filePath) ? filePath : Path.Combine(Application.persistentDataPath, filePath);
    }

    private static JObject Read(string path)
    {
        if (!File.Exists(path)) return new JObject();
        string text = File.ReadAllText(path);
        return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
    }
}
