using System;
using System.Collections;
using System.IO;

using UnityEngine;

namespace Caldelor.MobileApp
{
  // WWW with request headers, a time-out and the time it has taken
  public class AdvWWW : IDisposable
  {
    private WWW www;
    private DateTime started;
    private float timeOut;

    public AdvWWW(string url, Hashtable headers, float timeOut = 10f)
    {
      www = new WWW(url, null, headers);
      started = DateTime.Now;
      this.timeOut = timeOut;
    }

    /// <summary>
    /// A failed request is done but never finished, so callers must also check GetError or they
    /// will wait on it forever.
    /// </summary>
    public bool IsFinished
    {
      get { return www.isDone && www.error == null; }
    }

    /// <summary>
    /// Only a request that is still running can time out. The clock starts in the constructor, so
    /// the 10 s default means 10 wall-clock seconds from creation.
    /// </summary>
    public bool IsTimeOut
    {
      get { return !www.isDone && getPassedTime() > timeOut; }
    }

    public string GetError()
    {
      return www.error;
    }

    // seconds since the request started
    public double getPassedTime()
    {
      return (DateTime.Now - started).TotalSeconds;
    }

    // "G" is the online TTS, which answers MPEG; the others answer WAV
    public AudioClip GetAudio(string voice)
    {
      return www.GetAudioClip(false, false, voice == "G" ? AudioType.MPEG : AudioType.WAV);
    }

    public void Dispose()
    {
      www.Dispose();
    }
  }

  // a file downloaded to a local path
  public class RemoteFile
  {
    private string url;
    private string path;

    public RemoteFile(string url, string path)
    {
      this.url = url;
      this.path = path;
    }

    public IEnumerator Download()
    {
      WWW www = new WWW(url);
      yield return www;
      if (www.error == null)
      {
        File.WriteAllBytes(path, www.bytes);
      }
      else
      {
        Debug.LogError(www.error);
      }
      www.Dispose();
    }
  }
}
