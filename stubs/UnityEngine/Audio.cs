// Stand-in of the Unity 4 engine: audio clips (WAV and MP3 decoding), an audio source that plays by
// game time with a real spectrum, and a device with one microphone.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
  public enum AudioType { WAV, MPEG }
  public enum FFTWindow { Blackman }

  public class AudioClip : Object
  {
    internal float[] data = new float[0];
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public int samples { get { return data.Length / channels; } }
    public float length { get { return (float)samples / frequency; } }

    public bool GetData(float[] buffer, int offsetSamples)
    {
      for (int i = 0; i < buffer.Length; i++)
      {
        int at = offsetSamples * channels + i;
        buffer[i] = at >= 0 && at < data.Length ? data[at] : 0;
      }
      return true;
    }

    internal static AudioClip Decode(byte[] bytes, AudioType type)
    {
      return type == AudioType.MPEG ? FromMpeg(bytes) : FromWav(bytes);
    }

    static AudioClip FromMpeg(byte[] bytes)
    {
      NLayer.MpegFile mpeg = new NLayer.MpegFile(new MemoryStream(bytes));
      MemoryStream pcm = new MemoryStream();
      float[] buffer = new float[4096];
      int read;
      while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
      {
        byte[] chunk = new byte[read * 4];
        Buffer.BlockCopy(buffer, 0, chunk, 0, chunk.Length);
        pcm.Write(chunk, 0, chunk.Length);
      }
      float[] samples = new float[pcm.Length / 4];
      Buffer.BlockCopy(pcm.ToArray(), 0, samples, 0, (int)pcm.Length);
      return new AudioClip { data = samples, channels = mpeg.Channels, frequency = mpeg.SampleRate };
    }

    // RIFF/WAVE with PCM 8 or 16 bit samples
    static AudioClip FromWav(byte[] bytes)
    {
      if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
        throw new InvalidDataException("not a WAV file");
      AudioClip clip = new AudioClip();
      int bits = 16;
      int at = 12;
      while (at + 8 <= bytes.Length)
      {
        string id = Encoding.ASCII.GetString(bytes, at, 4);
        int size = BitConverter.ToInt32(bytes, at + 4);
        int body = at + 8;
        if (size < 0 || body + size > bytes.Length) size = bytes.Length - body;
        if (id == "fmt ")
        {
          clip.channels = BitConverter.ToInt16(bytes, body + 2);
          clip.frequency = BitConverter.ToInt32(bytes, body + 4);
          bits = BitConverter.ToInt16(bytes, body + 14);
        }
        else if (id == "data")
        {
          int count = size / (bits / 8);
          clip.data = new float[count];
          for (int i = 0; i < count; i++)
            clip.data[i] = bits == 8 ? (bytes[body + i] - 128) / 128f : BitConverter.ToInt16(bytes, body + i * 2) / 32768f;
        }
        at = body + size + (size & 1);
      }
      if (clip.channels == 0) throw new InvalidDataException("WAV file without format");
      return clip;
    }
  }

  public class AudioSource : Component
  {
    bool paused;
    public AudioClip clip;
    public float pitch = 1;
    public float volume = 1;
    public float time;
    public bool isPlaying { get; private set; }

    public void Play()
    {
      if (clip == null) return;
      if (!paused) time = 0;
      paused = false;
      isPlaying = true;
    }

    public void Stop()
    {
      paused = false;
      isPlaying = false;
      time = 0;
    }

    public void Pause()
    {
      paused = isPlaying;
      isPlaying = false;
    }

    /// <summary>
    /// The play position moves with the game time the host gives each frame, scaled by pitch,
    /// unlike Unity, where a real audio device drives playback.
    /// </summary>
    internal void Advance(float deltaTime)
    {
      if (!isPlaying) return;
      time += deltaTime * pitch;
      if (clip == null || time >= clip.length) Stop();
    }

    // Magnitudes of a windowed FFT over the last 2 * samples.Length samples of the mixer's output at the play position.
    public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
    {
      // The window argument is ignored and Blackman is always applied, and a length that is not a
      // power of two is not rejected. Unity applies the chosen window and requires a power of two
      // from 64 to 8192.
      Array.Clear(samples, 0, samples.Length);
      if (!isPlaying || clip == null) return;
      int n = samples.Length * 2;
      double[] re = new double[n];
      double[] im = new double[n];
      for (int i = 0; i < n; i++)
      {
        // the clip as the mixer plays it, at its output rate
        double position = (time - (double)(n - i) / OutputSampleRate) * clip.frequency;
        int first = (int)Math.Floor(position);
        double v = Sample(first, channel) + (position - first) * (Sample(first + 1, channel) - Sample(first, channel));
        double blackman = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (n - 1));
        re[i] = v * blackman;
      }
      Fft(re, im);
      for (int k = 0; k < samples.Length; k++)
        samples[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / samples.Length);
    }

    const int OutputSampleRate = 44100;

    float Sample(int index, int channel)
    {
      int at = index * clip.channels + Math.Min(channel, clip.channels - 1);
      return at >= 0 && at < clip.data.Length ? clip.data[at] : 0;
    }

    static void Fft(double[] re, double[] im)
    {
      int n = re.Length;
      for (int i = 1, j = 0; i < n; i++)
      {
        int bit = n >> 1;
        for (; (j & bit) != 0; bit >>= 1) j ^= bit;
        j ^= bit;
        if (i < j)
        {
          double t = re[i]; re[i] = re[j]; re[j] = t;
          t = im[i]; im[i] = im[j]; im[j] = t;
        }
      }
      for (int len = 2; len <= n; len <<= 1)
      {
        double angle = -2 * Math.PI / len;
        for (int i = 0; i < n; i += len)
        {
          for (int k = 0; k < len / 2; k++)
          {
            double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
            int a = i + k, b = i + k + len / 2;
            double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
            re[b] = re[a] - xr; im[b] = im[a] - xi;
            re[a] += xr; im[a] += xi;
          }
        }
      }
    }
  }

  public static class Microphone
  {
    public static string[] devices { get { return new[] { "Built-in Microphone" }; } }
    /// <summary>
    /// No recording ever starts here: IsRecording is always false and GetPosition always 0, unlike
    /// Unity, where both follow Microphone.Start.
    /// </summary>
    public static bool IsRecording(string deviceName) { return false; }
    public static int GetPosition(string deviceName) { return 0; }
  }
}
