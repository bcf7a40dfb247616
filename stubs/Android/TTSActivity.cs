// Stand-in of the device's text-to-speech plug-in com.caldelor.laura.TTSActivity: talkToFile hands on to
// Debian's espeak-ng, which writes the WAV; the engine name comes from the setting LAURA_TTS_PROVIDER.
using System;
using System.Diagnostics;

namespace com.caldelor.laura
{
  public class TTSActivity
  {
    static readonly TTSActivity one = new TTSActivity();
    object context;
    Process speaking;

    public static TTSActivity instance() { return one; }

    public void setContext(object context) { this.context = context; }

    public string getProvider()
    {
      string provider = Environment.GetEnvironmentVariable("LAURA_TTS_PROVIDER");
      return string.IsNullOrEmpty(provider) ? "com.google.android.tts" : provider;
    }

    public void talkToFile(string text, string file, float rate)
    {
      ProcessStartInfo start = new ProcessStartInfo("espeak-ng") { UseShellExecute = false, RedirectStandardError = true };
      start.ArgumentList.Add("-s");
      start.ArgumentList.Add(((int)(175 * rate)).ToString());
      start.ArgumentList.Add("-w");
      start.ArgumentList.Add(file);
      start.ArgumentList.Add(text);
      try
      {
        speaking = Process.Start(start);
      }
      catch (Exception e)
      {
        UnityEngine.Debug.LogError("TTS: " + e.Message);
        speaking = null;
      }
    }

    public string getStatus()
    {
      return speaking == null || speaking.HasExited ? "done" : "speaking";
    }
  }
}
