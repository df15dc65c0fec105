// Stand-in for Easy Save 3's ES3 static API (bundled in the game's Assembly-CSharp): each save name
// is a JSON file (keys -> values) under Application.persistentDataPath; every Save or DeleteKey is
// written to disk at once.
using System.Collections.Generic;
using System.IO;

public static partial class ES3
{
    // Used by the overloads without a file name.
    public const string DefaultFile = "SaveFile.es3";

    public static void Save<T>(string key, T value, string filePath)
    {
        ES3File file = ES3File.Get(filePath);
        file.Save(key, value);
        file.Sync();
    }

    // Throws KeyNotFoundException when the key is missing, as ES3 does.
    public static T Load<T>(string key, string filePath)
    {
        return ES3File.Get(filePath).Load<T>(key);
    }

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        return ES3File.Get(filePath).Load(key, defaultValue);
    }

    public static bool KeyExists(string key, string filePath)
    {
        return ES3File.Get(filePath).KeyExists(key);
    }

    public static void DeleteKey(string key)
    {
        DeleteKey(key, DefaultFile);
    }

    public static void DeleteKey(string key, string filePath)
    {
        ES3File file = ES3File.Get(filePath);
        if (!file.KeyExists(key)) return;
        file.DeleteKey(key);
        file.Sync();
    }

    public static bool FileExists(string filePath)
    {
        return File.Exists(ES3File.FullPath(filePath));
    }

    public static void DeleteFile()
    {
        DeleteFile(DefaultFile);
    }

    public static void DeleteFile(string filePath)
    {
        ES3File.cachedFiles.Remove(filePath);
        string path = ES3File.FullPath(filePath);
        if (File.Exists(path)) File.Delete(path);
    }

    public static void DeleteDirectory(string directoryPath)
    {
        string path = ES3File.FullPath(directoryPath);
        // Cached files that lived in that directory are dropped with it.
        foreach (string name in new List<string>(ES3File.cachedFiles.Keys))
            if (ES3File.FullPath(name).StartsWith(path)) ES3File.cachedFiles.Remove(name);
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }
}
