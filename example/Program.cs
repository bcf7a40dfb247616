// The start: Laura's scene in real time. Settings: LAURA_WS_URL (the bot service), LAURA_DATA
// (persistentDataPath), LAURA_LOCATION ("lat,long" when the device has a position).
// Reads the user's actions, one a line, from standard input; prints the screen each time it changes.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
  public static void Main()
  {
    string wsUrl = Environment.GetEnvironmentVariable("LAURA_WS_URL") ?? "http://127.0.0.1:5080/";
    string data = Environment.GetEnvironmentVariable("LAURA_DATA") ??
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".laura");
    string place = Environment.GetEnvironmentVariable("LAURA_LOCATION");
    LocationInfo? location = null;
    // The value is parsed with '.' decimals, as in "56.95,24.1". A value without a comma, or with
    // a part that is not a number, throws at start.
    if (!string.IsNullOrEmpty(place))
    {
      string[] parts = place.Split(',');
      location = new LocationInfo { latitude = float.Parse(parts[0], CultureInfo.InvariantCulture), longitude = float.Parse(parts[1], CultureInfo.InvariantCulture) };
    }

    ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    bool ended = false;
    // Standard input is read on a background thread so that the frame loop keeps running while
    // ReadLine waits. The flag ended marks end of input, and as a background thread it does not
    // keep the process alive.
    new Thread(() =>
    {
      string line;
      while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
      ended = true;
    }) { IsBackground = true }.Start();

    Host host = new Host(wsUrl, data, location);
    host.Begin();
    string shown = null;
    Stopwatch clock = Stopwatch.StartNew();
    double last = 0;
    // The loop stops when the app quits, or when input has ended, every line has been handed over
    // and the host has no action or wait left.
    while (!Application.isQuitting)
    {
      string line;
      while (lines.TryDequeue(out line)) host.Do(line);
      if (ended && lines.IsEmpty && host.Idle) break;
      // Each frame gets the real seconds since the previous one, so game time follows the wall
      // clock. The first frame gets the time since the stopwatch started.
      double now = clock.Elapsed.TotalSeconds;
      host.Frame((float)(now - last));
      last = now;
      string screen = host.ScreenText();
      if (screen != shown)
      {
        Console.WriteLine("--- screen at " + Time.time.ToString("0.0", CultureInfo.InvariantCulture) + " s ---");
        Console.WriteLine(screen);
        shown = screen;
      }
      // This sleeps for the rest of the frame's share: at 24 frames a second that is about 0.0417
      // s minus what this frame took. A slow frame skips the sleep.
      double left = 1.0 / Application.targetFrameRate - (clock.Elapsed.TotalSeconds - now);
      if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
    }
  }
}
