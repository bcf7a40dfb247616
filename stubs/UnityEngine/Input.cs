// Stand-in of the Unity 4 engine: touches, keys, the on-screen keyboard and the location service,
// all fed by the host one frame at a time.
using System.Collections.Generic;

namespace UnityEngine
{
  public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
  public enum KeyCode { Escape }
  public enum TouchScreenKeyboardType { Default }
  public enum LocationServiceStatus { Stopped, Initializing, Running, Failed }

  public struct Touch
  {
    public TouchPhase phase { get; set; }
    public Vector2 position { get; set; }
    public Vector2 deltaPosition { get; set; }
  }

  public struct LocationInfo
  {
    public float latitude { get; set; }
    public float longitude { get; set; }
  }

  public class LocationService
  {
    // the device's position, set by the host; null when the device has none
    public LocationInfo? device;

    public bool isEnabledByUser { get { return device.HasValue; } }
    public LocationServiceStatus status { get; private set; }
    public LocationInfo lastData { get; private set; }

    public void Start(float desiredAccuracyInMeters, float updateDistanceInMeters)
    {
      status = device.HasValue ? LocationServiceStatus.Running : LocationServiceStatus.Failed;
      if (device.HasValue) lastData = device.Value;
    }

    public void Stop()
    {
      status = LocationServiceStatus.Stopped;
    }
  }

  public static class Input
  {
    // what the host feeds for the next frame
    public static readonly List<Touch> frameTouches = new List<Touch>();
    public static readonly List<KeyCode> frameKeys = new List<KeyCode>();

    public static bool multiTouchEnabled;
    public static LocationService location = new LocationService();

    public static int touchCount { get { return frameTouches.Count; } }
    public static Touch[] touches { get { return frameTouches.ToArray(); } }

    public static bool GetKeyDown(KeyCode key)
    {
      return frameKeys.Contains(key);
    }

    internal static void EndFrame()
    {
      frameTouches.Clear();
      frameKeys.Clear();
    }
  }

  public class TouchScreenKeyboard
  {
    // the keyboard that is open, for the host to type into
    public static TouchScreenKeyboard opened { get; private set; }

    public string text;
    public bool done;

    public static bool visible { get { return opened != null && !opened.done; } }

    public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection,
      bool multiline, bool secure, bool alert, string textPlaceholder)
    {
      opened = new TouchScreenKeyboard { text = text };
      return opened;
    }

    internal static void Reset()
    {
      opened = null;
    }
  }
}
