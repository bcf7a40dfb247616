using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class VoiceTests
{

  [Fact]
  public void OtherLanguageIsFetchedFromTheOnlineTtsAndPlayed()
  {
    Harness play = new Harness();
    play.Do("speak french");
    // The clip is named after the TTS request, here with tl=fr.
    Assert.True(play.RunUntil(() => play.audio.isPlaying && play.audio.clip.name.StartsWith("translate_tts?tl=fr")));
    Assert.True(play.Shows("Bonjour, je suis Laura."));

    // with another engine on the device English goes online too: a long answer in chunks, then its emotion
    Environment.SetEnvironmentVariable("LAURA_TTS_PROVIDER", "com.svox.pico");
    try
    {
      play.Do("tell me a story");
      Assert.True(play.RunUntil(() => File.Exists(Path.Combine(play.data, "Smile.csv"))));
    }
    finally
    {
      // Cleared in finally so later tests get the default engine.
      Environment.SetEnvironmentVariable("LAURA_TTS_PROVIDER", null);
    }
  }

  [Fact]
  public void UnreachableOnlineTtsLosesTheVoice()
  {
    Harness play = new Harness();
    play.WaitReady();
    // Set after WaitReady so startup still reaches the server, and each new Harness resets
    // http_proxy; host.Do skips a second WaitReady.
    Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:1");
    play.host.Do("speak french");
    Assert.True(play.RunUntil(() => play.Screen.Contains("I lost my voice")));
  }

  [Fact]
  public void LipSyncAddsKeysFromTheSpokenAudio()
  {
    Harness play = new Harness();
    int speak = 0, bones = 0;
    Assert.True(play.RunUntil(() =>
    {
      if (play.audio.isPlaying && play.audio.clip.name.StartsWith("test"))
      {
        speak = Math.Max(speak, play.Keys("sp_speak"));
        bones = Math.Max(bones, play.Keys("sp_bones"));
      }
      // Passes once the tracks held more than 42 sp_speak keys and more than 28 sp_bones keys.
      return speak > 7 * 3 * 2 && bones > 7 * 2 * 2;
    }), "sp_speak keys " + speak + ", sp_bones keys " + bones);
  }
}
