// Stand-in of the Unity 4 engine: WWW does real HTTP (the http_proxy setting applies) and reads file:// paths.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
  public class WWWForm
  {
    internal readonly MultipartFormDataContent content = new MultipartFormDataContent();
    public Hashtable headers = new Hashtable();

    public void AddField(string fieldName, int i)
    {
      content.Add(new StringContent(i.ToString()), fieldName);
    }

    public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
    {
      ByteArrayContent part = new ByteArrayContent(contents);
      part.Headers.TryAddWithoutValidation("Content-Type", mimeType);
      content.Add(part, fieldName, fileName);
    }
  }

  public class WWW : IDisposable
  {
    readonly Task task;
    readonly CancellationTokenSource cancel = new CancellationTokenSource();
    byte[] data;
    string failure;

    public WWW(string url) : this(url, null, null, null) { }
    public WWW(string url, WWWForm form) : this(url, null, form.headers, form.content) { }
    public WWW(string url, byte[] postData, Hashtable headers) : this(url, postData, headers, null) { }

    WWW(string url, byte[] postData, Hashtable headers, HttpContent content)
    {
      this.url = url;
      if (url.StartsWith("file://"))
      {
        string path = "/" + url.Substring("file://".Length).TrimStart('/');
        try { data = File.ReadAllBytes(path); }
        catch (Exception e) { failure = "Couldn't open file " + path + ": " + e.Message; }
        task = Task.CompletedTask;
        return;
      }
      if (postData != null) content = new ByteArrayContent(postData);
      task = Task.Run(async () =>
      {
        try
        {
          HttpClientHandler handler = new HttpClientHandler();
          string proxy = Environment.GetEnvironmentVariable("http_proxy");
          handler.UseProxy = !string.IsNullOrEmpty(proxy);
          if (handler.UseProxy) handler.Proxy = new WebProxy(proxy, true);
          using (HttpClient client = new HttpClient(handler))
          {
            HttpRequestMessage request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, url);
            request.Content = content;
            // Content headers such as Content-Type are refused by request headers and silently
            // dropped here, whereas Unity's WWW sends every entry.
            if (headers != null)
              foreach (DictionaryEntry header in headers) request.Headers.TryAddWithoutValidation(header.Key.ToString(), header.Value.ToString());
            HttpResponseMessage response = await client.SendAsync(request, cancel.Token);
            data = await response.Content.ReadAsByteArrayAsync();
            if (!response.IsSuccessStatusCode) failure = (int)response.StatusCode + " " + response.ReasonPhrase;
          }
        }
        catch (Exception e)
        {
          failure = e.InnerException != null ? e.InnerException.Message : e.Message;
        }
      });
    }

    public string url { get; private set; }
    public bool isDone { get { return task.IsCompleted; } }
    public string error { get { return isDone ? failure : null; } }
    /// <summary>
    /// Before the request completes this gives an empty array, where Unity's WWW throws that it is
    /// not ready yet.
    /// </summary>
    public byte[] bytes { get { return isDone && data != null ? data : new byte[0]; } }
    public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }

    public AudioClip GetAudioClip(bool threeD, bool stream)
    {
      return GetAudioClip(threeD, stream, url.EndsWith(".mp3") ? AudioType.MPEG : AudioType.WAV);
    }

    public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType)
    {
      try
      {
        AudioClip clip = AudioClip.Decode(bytes, audioType);
        clip.name = Path.GetFileName(url);
        return clip;
      }
      catch (Exception e)
      {
        Debug.LogError("WWW.GetAudioClip " + url + ": " + e.Message);
        return null;
      }
    }

    public void LoadImageIntoTexture(Texture2D tex)
    {
      tex.LoadImage(bytes);
    }

    public static string EscapeURL(string s)
    {
      return WebUtility.UrlEncode(s);
    }

    public void Dispose()
    {
      cancel.Cancel();
    }
  }
}
