/*
 * Exercises the lip sync parts. SpeecherRT guesses a phoneme from live audio. Speecher loads visem
 * data, reports error codes and keeps a stack of queued prerecorded speeches with their sp_speak,
 * sp_mimic and sp_bones tracks. Resource writes a WAV and an optional visem file into a fresh temp
 * folder registered with Resources, Vowel synthesizes voiced audio, and Visem builds the binary
 * visem layout.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ScriptArray = UnityScript.Lang.Array;

public class SpeechTests
{
  // a folder of test resources: NAME.wav from the samples, NAME.visem.bytes from the visem data
  static string Resource(string name, float[] samples, byte[] visem)
  {
    string folder = Path.Combine(Path.GetTempPath(), "laura-res-" + Guid.NewGuid());
    Directory.CreateDirectory(folder);
    using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(folder, name + ".wav"))))
    {
      // A 44-byte RIFF header for 16-bit mono PCM at 22050 Hz: byte rate 44100 = 22050 × 2, block
      // align 2, and a RIFF size of 36 plus the data bytes.
      w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
      w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
      w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
      // Samples in the range -1..1 map to the signed 16-bit range.
      foreach (float s in samples) w.Write((short)(s * 32767));
    }
    if (visem != null) File.WriteAllBytes(Path.Combine(folder, name + ".visem.bytes"), visem);
    // Registering the folder lets Resources.Load find NAME by its bare name.
    Resources.folders.Add(folder);
    return folder;
  }

  // a vowel: 120 Hz voice with the formants of "a" (700, 1200, 2600 Hz)
  static float[] Vowel(float seconds)
  {
    float[] s = new float[(int)(22050 * seconds)];
    // Harmonics run from 120 Hz up to 4920 Hz (h = 41).
    for (int h = 1; h * 120 < 5000; h++)
    {
      double f = h * 120;
      // The gain sums three bell curves, 120 Hz wide, around the formants and divides by h; at h =
      // 6 (720 Hz) the 700 Hz term is 1/(1+(20/120)^2) ≈ 0.973 and the other two add about 0.063,
      // so gain ≈ 1.036 / 6 ≈ 0.173 and amplitude ≈ 0.052.
      double gain = new[] { 700.0, 1200, 2600 }.Sum(formant => 1 / (1 + Math.Pow((f - formant) / 120, 2))) / h;
      for (int i = 0; i < s.Length; i++) s[i] += (float)(0.3 * gain * Math.Sin(2 * Math.PI * f * i / 22050));
    }
    return s;
  }

  // visem data: version 2, no ext animation, 7 bones, lip keys (frame, phoneme), face keys, head keys
  static byte[] Visem(params int[][] sections)
  {
    MemoryStream data = new MemoryStream();
    BinaryWriter w = new BinaryWriter(data);
    w.Write(2f); w.Write(0); w.Write(7);
    foreach (int[] section in sections)
    {
      foreach (int v in section) w.Write(v);
      // Each section ends with two 255255 words.
      w.Write(255255); w.Write(255255);
    }
    return data.ToArray();
  }


  [Fact]
  public void PhonemeOfAVowelIsAMouthShapeAndOfSilenceNoSignal()
  {
    Harness play = new Harness();
    SpeecherRT rt = play.host.laura.GetComponent<SpeecherRT>();
    Resource("vowel", Vowel(1), null);
    play.audio.clip = (AudioClip)Resources.Load("vowel", typeof(AudioClip));
    play.audio.Play();
    // Setting the time reads the middle of the 1 s clip rather than its start.
    play.audio.time = 0.5f;
    ScriptArray vowel = rt.GetPhonemeAtPosition(15);
    // The first item of the result is the phoneme, here 3 for the vowel.
    Assert.Equal(3, Convert.ToInt32(vowel[0]));

    Resource("quiet", new float[22050], null);
    play.audio.clip = (AudioClip)Resources.Load("quiet", typeof(AudioClip));
    play.audio.Play();
    play.audio.time = 0.5f;
    // Pure silence gives -2.
    Assert.Equal(-2, Convert.ToInt32(rt.GetPhonemeAtPosition(15)[0]));

    // one strong peak above the band of a hummed M: no mouth shape
    float[] tone = new float[22050];
    for (int i = 0; i < tone.Length; i++) tone[i] = (float)(0.5 * Math.Sin(2 * Math.PI * 1000 * i / 22050));
    Resource("tone", tone, null);
    play.audio.clip = (AudioClip)Resources.Load("tone", typeof(AudioClip));
    play.audio.Play();
    play.audio.time = 0.5f;
    // A sound with no fitting mouth shape gives -1.
    Assert.Equal(-1, Convert.ToInt32(rt.GetPhonemeAtPosition(15)[0]));
  }

  [Fact]
  public void LoadVisemOfAGoodFileFillsTheStackAndOfAnEmptyFileIsAnError()
  {
    Harness play = new Harness();
    Speecher speecher = play.host.laura.GetComponent<Speecher>();
    int position = speecher.NewSpeechStack("x");
    Assert.True(speecher.LoadVisem(Visem(new[] { 3, 1, 9, 6 }, new[] { 3, 2 }, new[] { 3, 4, 0 }), position));
    Assert.Equal(0, speecher.Error());

    // The file load runs as a coroutine, so its error shows only after frames pass.
    speecher.StartCoroutine(speecher.LoadVisemFile("missing.visem", position));
    play.Run(0.1f);
    Assert.Equal(2, speecher.Error());

    // An empty array fails like a missing file, with code 2 and its message, and leaves the
    // speecher not ready.
    Assert.False(speecher.LoadVisem(new byte[0], position));
    Assert.Equal(2, speecher.Error());
    Assert.Equal("Visem file not found", speecher.ErrorString());
    Assert.False(speecher.Ready());

    // A missing structure file gives code 1, apart from the visem errors.
    speecher.StartCoroutine(speecher.LoadBoneFile(speecher.GetDataPath() + "Nobody.structure"));
    play.Run(0.1f);
    Assert.Equal(1, speecher.Error());
    Assert.Equal("Structure file not found", speecher.ErrorString());
  }

  [Fact]
  public void PrerecordedSpeechLoadsFromResourcesAndPlaysQueued()
  {
    Harness play = new Harness();
    Speecher speecher = play.host.laura.GetComponent<Speecher>();
    play.WaitReady();
    Resource("hello", Vowel(2), Visem(new[] { 3, 1, 9, 6 }, new[] { 3, 2 }, new[] { 3, 4, 0 }));
    Resource("bye", Vowel(1), Visem(new[] { 3, 1 }, new[] { 3, 2 }, new[] { 3, 4, 0 }));
    speecher.StartCoroutine(speecher.Load("hello", "wav"));
    // The load finishes asynchronously; position 0 in the stack means the speech is in place.
    Assert.True(play.RunUntil(() => speecher.GetAnimationPositionInStack("hello") == 0));
    Assert.True(speecher.PlayQueued("hello"));
    Assert.False(speecher.PlayQueued("unknown"));

    Assert.True(play.RunUntil(() => play.audio.isPlaying && play.audio.clip.name == "hello"));
    // Status is 2 while speaking and 1 after Stop.
    Assert.Equal(2, speecher.Status());
    // Each of the two lip keys makes 3 × 7 curve keys, so deleting one leaves 21.
    Assert.Equal(3 * 7 * 2, play.Keys("sp_speak"));
    Assert.Equal(5 * 7, play.Keys("sp_mimic"));
    Assert.Equal(2 * 7, play.Keys("sp_bones"));
    speecher.DeleteKey(0, 0, 0);
    Assert.Equal(3 * 7, play.Keys("sp_speak"));
    // MoveKey(9, 12, 0) keeps the count and puts the first key of every sp_speak curve at frame
    // 12, which is 12/30 = 0.4 s.
    speecher.MoveKey(9, 12, 0);
    Assert.Equal(3 * 7, play.Keys("sp_speak"));
    Assert.All(play.host.laura.GetComponent<Animation>()["sp_speak"].clip.curves.Values, c => Assert.Equal(12 / 30f, c[0].time));

    speecher.SpeechPause();
    Assert.False(play.audio.isPlaying);
    speecher.SpeechResume();
    Assert.True(play.audio.isPlaying);
    speecher.Stop();
    Assert.False(play.audio.isPlaying);
    Assert.Equal(1, speecher.Status());

    // queued after a speech that is not loaded yet, a second one plays after it (the app's own stop
    // of the finished speech, 0.3 s later, passes first)
    speecher.StartCoroutine(speecher.Load("bye", "wav"));
    // Position 1 puts bye after hello, and status 1 means nothing is speaking.
    Assert.True(play.RunUntil(() => speecher.GetAnimationPositionInStack("bye") == 1 && speecher.Status() == 1));
    play.Run(0.5f);
    speecher.Stop();
    speecher.PlayQueued("bye");
    speecher.PlayQueued("hello");
    Assert.True(play.RunUntil(() => play.audio.isPlaying && play.audio.clip.name == "bye"));
    Assert.True(play.RunUntil(() => play.audio.isPlaying && play.audio.clip.name == "hello"));

    // the speech played last is removed: the one left is loaded before it plays
    speecher.Stop();
    speecher.RemoveSpeechStack(0);
    speecher.StartCoroutine(speecher.Play("bye"));
    Assert.True(play.RunUntil(() => play.audio.isPlaying && play.audio.clip.name == "bye"));
  }
}
