using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Laura's scene from the example, driven by the player loop faster than real time, against the bot
// service stand-in (one for the whole run; the app reaches its online TTS through http_proxy).
public sealed class Harness
{
  static BotServer server;
  public static BotServer Server
  {
    get
    {
      if (server == null)
      {
        // Port 0 lets the system pick a free port; Url then holds the one that was bound.
        server = BotServer.Start(0);
        Environment.SetEnvironmentVariable("http_proxy", server.Url);
      }
      return server;
    }
  }

  public readonly Host host;
  public readonly string data;
  public readonly List<string> log = new List<string>();

  public Harness(string wsUrl = null, string data = null, LocationInfo? location = null)
  {
    Environment.SetEnvironmentVariable("http_proxy", Server.Url);
    // Each harness gets a fresh data folder unless one is given, so a second harness can reuse the
    // first one's as after a restart.
    this.data = data ?? Path.Combine(Path.GetTempPath(), "laura-" + Guid.NewGuid());
    // Only the newest harness receives log lines; the lock guards against lines logged from other
    // threads.
    Debug.onLog = line => { lock (log) log.Add(line); };
    host = new Host(wsUrl ?? Server.Url, this.data, location);
    host.Begin();
  }

  public ChatMessages chat { get { return host.laura.GetComponent<ChatMessages>(); } }
  public AudioSource audio { get { return host.laura.GetComponent<AudioSource>(); } }
  public string Screen { get { return host.ScreenText(); } }
  public bool Logged(string text) { lock (log) return log.Any(l => l.Contains(text)); }

  // keys on all curves of one of Speecher's tracks (sp_speak, sp_mimic, sp_bones)
  public int Keys(string track)
  {
    AnimationState state = host.laura.GetComponent<Animation>()[track];
    // A track that does not exist counts as 0 keys.
    return state == null ? 0 : state.clip.curves.Values.Sum(c => c.length);
  }

  public bool Shows(string text)
  {
    return GUI.drawn.Any(c => c.text == text);
  }

  // steps 1/24 s frames until done, or until both the game time and 15 s of real time are out
  public bool RunUntil(Func<bool> done, float seconds = 60)
  {
    float end = UnityEngine.Time.time + seconds;
    DateTime realEnd = DateTime.Now.AddSeconds(15);
    while (!done())
    {
      // && binds before ||, so a quit stops at once; otherwise both the game time and the real
      // time must be out before giving up.
      if (UnityEngine.Time.time > end && DateTime.Now > realEnd || Application.isQuitting) return done();
      host.Frame(1f / 24);
      Thread.Sleep(2);
    }
    return true;
  }

  public void Run(float seconds)
  {
    float end = UnityEngine.Time.time + seconds;
    RunUntil(() => UnityEngine.Time.time >= end);
  }

  // waits until the app has been quiet for a second: the intro asked, the mic enabled, nothing sent,
  // spoken or being written by the TTS
  public void WaitReady()
  {
    float quietSince = -1;
    Assert.True(RunUntil(() =>
    {
      bool quiet = Logged("ask bot") && Shows("mic") && !audio.isPlaying && !chat.SendingToBotService() &&
        com.caldelor.laura.TTSActivity.instance().getStatus() == "done";
      // Any busy frame resets the start, so one unbroken second of game time in the quiet state is
      // needed.
      if (!quiet) quietSince = -1; else if (quietSince < 0) quietSince = UnityEngine.Time.time;
      return quiet && UnityEngine.Time.time - quietSince >= 1;
    }), "the app stays busy:\n" + Screen);
  }

  public void Do(string action)
  {
    // Actions through Do never land while the app is busy; host.Do is for acting at once.
    WaitReady();
    host.Do(action);
  }
}
