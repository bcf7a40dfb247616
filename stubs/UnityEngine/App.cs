// Stand-in of the Unity 4 engine: application, screen, time, log, resources and player prefs.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
  public enum RuntimePlatform { Android }
  public enum UserAuthorization { Microphone }
  public enum AndroidActivityIndicatorStyle { Small }

  public static class Application
  {
    static bool microphoneAllowed;

    public static int targetFrameRate = 24;
    public static string persistentDataPath { get; set; }
    public static string dataPath { get; set; }
    public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
    public static bool isQuitting { get; internal set; }

    public static void Quit()
    {
      // This stub only logs and sets isQuitting, which ends Program's loop, unlike Unity, which
      // exits the player.
      Debug.Log("Application.Quit");
      isQuitting = true;
    }

    public static void OpenURL(string url)
    {
      // This stub only logs the address, unlike Unity, which opens it in the browser.
      Debug.Log("Application.OpenURL " + url);
    }

    public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
    {
      microphoneAllowed = true;
      return new AsyncOperation();
    }

    public static bool HasUserAuthorization(UserAuthorization mode)
    {
      return microphoneAllowed;
    }

    internal static void Reset()
    {
      isQuitting = false;
      microphoneAllowed = false;
    }
  }

  public static class Screen
  {
    public static int width = 480;
    public static int height = 800;
    public static int sleepTimeout;
  }

  public static class SleepTimeout
  {
    public const int NeverSleep = -1;
  }

  public static class Time
  {
    public static float deltaTime { get; internal set; }
    public static float time { get; internal set; }
  }

  public static class Debug
  {
    public static Action<string> onLog = line => Console.Error.WriteLine(line);

    public static void Log(object message) { onLog("[log] " + message); }
    public static void LogWarning(object message) { onLog("[warning] " + message); }
    public static void LogError(object message) { onLog("[error] " + message); }
  }

  public static class Handheld
  {
    public static bool activityIndicator { get; private set; }
    public static AndroidActivityIndicatorStyle style;

    public static void StartActivityIndicator() { activityIndicator = true; }
    public static void StopActivityIndicator() { activityIndicator = false; }
    public static void SetActivityIndicatorStyle(AndroidActivityIndicatorStyle value) { style = value; }
  }

  public class WaitForSeconds
  {
    internal readonly float seconds;
    public WaitForSeconds(float seconds) { this.seconds = seconds; }
  }

  public class AsyncOperation
  {
    public virtual bool isDone { get { return true; } }
  }

  public class TextAsset : Object
  {
    public byte[] bytes { get; internal set; }
    public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }
  }

  public static class Resources
  {
    // the game's Assets/Resources folders, set by the host
    public static readonly List<string> folders = new List<string>();

    public static Object Load(string path)
    {
      return Load(path, typeof(Object));
    }

    public static Object Load(string path, Type type)
    {
      foreach (string folder in folders)
      {
        // Only these file types load here, tried in this order, so any other asset gives null,
        // unlike Unity, which loads every imported asset type.
        foreach (string ext in new[] { ".bytes", ".txt", ".wav", ".png", ".jpg" })
        {
          string file = Path.Combine(folder, path + ext);
          if (!File.Exists(file)) continue;
          byte[] data = File.ReadAllBytes(file);
          Object asset;
          if (ext == ".wav") asset = AudioClip.Decode(data, AudioType.WAV);
          else if (ext == ".png" || ext == ".jpg") asset = Texture2D.FromImage(data);
          else asset = new TextAsset { bytes = data };
          if (!type.IsInstanceOfType(asset)) continue;
          asset.name = Path.GetFileName(path);
          return asset;
        }
      }
      return null;
    }
  }

  public static class PlayerPrefs
  {
    static string loadedFrom;
    static readonly Dictionary<string, string> values = new Dictionary<string, string>();

    static string File_ { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

    static Dictionary<string, string> Values
    {
      get
      {
        if (loadedFrom != File_)
        {
          loadedFrom = File_;
          values.Clear();
          if (File.Exists(File_))
          {
            foreach (string line in File.ReadAllLines(File_))
            {
              int tab = line.IndexOf('\t');
              if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
            }
          }
        }
        return values;
      }
    }

    static void Set(string key, string value)
    {
      Values[key] = value;
      // Every Set writes the whole file at once, unlike Unity, which keeps changes in memory until
      // PlayerPrefs.Save or quit.
      Directory.CreateDirectory(Application.persistentDataPath);
      List<string> lines = new List<string>();
      foreach (KeyValuePair<string, string> pair in values) lines.Add(pair.Key + "\t" + pair.Value);
      File.WriteAllLines(File_, lines);
    }

    public static bool HasKey(string key) { return Values.ContainsKey(key); }
    public static int GetInt(string key) { string v; return Values.TryGetValue(key, out v) ? int.Parse(v) : 0; }
    public static string GetString(string key) { string v; return Values.TryGetValue(key, out v) ? v : string.Empty; }
    public static void SetInt(string key, int value) { Set(key, value.ToString()); }
    public static void SetString(string key, string value) { Set(key, value); }
  }
}
