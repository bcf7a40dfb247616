// Replacement of the SavWav script: writes a clip as a 16-bit PCM WAV file into persistentDataPath.
using System;
using System.IO;
using System.Text;
using UnityEngine;

public static class SavWav
{
  public static bool Save(string filename, AudioClip clip)
  {
    float[] samples = new float[clip.samples * clip.channels];
    clip.GetData(samples, 0);
    // The name is used as given: unlike the SavWav script, this adds no .wav ending and creates no
    // folder first.
    using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(Application.persistentDataPath, filename))))
    {
      w.Write(Encoding.ASCII.GetBytes("RIFF"));
      w.Write(36 + samples.Length * 2);
      w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
      w.Write(16);
      w.Write((short)1);
      w.Write((short)clip.channels);
      w.Write(clip.frequency);
      w.Write(clip.frequency * clip.channels * 2);
      w.Write((short)(clip.channels * 2));
      w.Write((short)16);
      w.Write(Encoding.ASCII.GetBytes("data"));
      w.Write(samples.Length * 2);
      foreach (float s in samples) w.Write((short)(Math.Max(-1f, Math.Min(1f, s)) * 32767));
    }
    return true;
  }
}
