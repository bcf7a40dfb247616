// Stand-in of the Unity 4 engine: legacy animation with clips, states and curves; it moves no bones.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
  public struct Keyframe
  {
    public float time { get; set; }
    public float value { get; set; }
  }

  public class AnimationCurve
  {
    readonly List<float> times = new List<float>();
    readonly List<float> values = new List<float>();

    public int length { get { return times.Count; } }

    public Keyframe this[int index] { get { return new Keyframe { time = times[index], value = values[index] }; } }

    public int AddKey(float time, float value)
    {
      if (times.Contains(time)) return -1;
      int index = times.FindIndex(t => t > time);
      if (index < 0) index = times.Count;
      times.Insert(index, time);
      values.Insert(index, value);
      return index;
    }

    public void RemoveKey(int index)
    {
      if (index < 0 || index >= times.Count) throw new ArgumentOutOfRangeException("index");
      times.RemoveAt(index);
      values.RemoveAt(index);
    }

    internal float lastTime { get { return times.Count > 0 ? times[times.Count - 1] : 0; } }
  }

  public class AnimationClip : Object
  {
    // curves by "path:property", for the host to read
    public readonly Dictionary<string, AnimationCurve> curves = new Dictionary<string, AnimationCurve>();

    public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
    {
      string key = relativePath + ":" + propertyName;
      if (curve == null) curves.Remove(key); else curves[key] = curve;
    }

    public float length
    {
      get
      {
        float end = 0;
        foreach (AnimationCurve curve in curves.Values) end = Math.Max(end, curve.lastTime);
        return end;
      }
    }
  }

  public class AnimationState : Object
  {
    public AnimationClip clip { get; internal set; }
    public bool enabled;
    public float weight;
    public int layer;
    public float speed = 1;
    public float time;
    public float length { get { return clip.length; } }
  }

  public class Animation : Component, IEnumerable
  {
    readonly List<AnimationState> states = new List<AnimationState>();

    public AnimationClip clip;
    public bool isPlaying { get; private set; }

    public AnimationState this[string name]
    {
      get { return states.Find(s => s.name == name); }
    }

    public void AddClip(AnimationClip clip, string newName)
    {
      RemoveClip(newName);
      states.Add(new AnimationState { name = newName, clip = clip });
    }

    public void RemoveClip(string clipName)
    {
      states.RemoveAll(s => s.name == clipName);
    }

    public bool Play()
    {
      if (clip == null) return false;
      isPlaying = true;
      return true;
    }

    /// <summary>
    /// Unlike Unity, whose Play stops the other states on the same layer by default, this leaves
    /// them enabled, and isPlaying stays true until Stop because no time passes.
    /// </summary>
    public bool Play(string animation)
    {
      AnimationState state = this[animation];
      if (state == null) return false;
      state.enabled = true;
      isPlaying = true;
      return true;
    }

    /// <summary>
    /// fadeLength is ignored: the weight jumps to targetWeight at once, where Unity fades it over
    /// that many seconds.
    /// </summary>
    public void Blend(string animation, float targetWeight, float fadeLength)
    {
      AnimationState state = this[animation];
      if (state == null) return;
      state.enabled = true;
      state.weight = targetWeight;
      isPlaying = true;
    }

    public void Stop()
    {
      foreach (AnimationState state in states) state.enabled = false;
      isPlaying = false;
    }

    public IEnumerator GetEnumerator()
    {
      return new List<AnimationState>(states).GetEnumerator();
    }
  }
}
