// Stand-in of the device's speech recogniser plug-in com.tilde.laura.SpeechRecognitionActivity.
// startGoogleASR("1") listens for up to 5 s for the next utterance the host says the microphone heard
// (Hear), then hands out <startofspeech/>, <endofspeech/> and the text through getstr(), one string a call.
using System.Collections.Generic;
using UnityEngine;

namespace com.tilde.laura
{
  public class SpeechRecognitionActivity
  {
    static readonly SpeechRecognitionActivity one = new SpeechRecognitionActivity();
    static readonly Queue<string> heard = new Queue<string>();
    readonly Queue<string> results = new Queue<string>();
    object context;
    bool listening;
    float listenUntil;

    public static SpeechRecognitionActivity instance() { return one; }

    // the host: what the microphone will hear
    public static void Hear(string utterance)
    {
      heard.Enqueue(utterance);
    }

    public void setContext(object context) { this.context = context; }

    public void initSpeech()
    {
      results.Clear();
    }

    public void startGoogleASR(string start)
    {
      listening = start == "1";
      listenUntil = Time.time + 5;
      if (!listening) results.Enqueue("<error=\"cancelled by user\"");
    }

    public string getstr()
    {
      if (listening && heard.Count > 0)
      {
        listening = false;
        results.Enqueue("<startofspeech/>");
        results.Enqueue("<endofspeech/>");
        results.Enqueue(heard.Dequeue());
      }
      else if (listening && Time.time > listenUntil)
      {
        listening = false;
        results.Enqueue("<error=\"no match\">");
      }
      return results.Count > 0 ? results.Dequeue() : string.Empty;
    }
  }
}
