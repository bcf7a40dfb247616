// Stand-in of the Unity 4 engine: the player loop. Awake and Start of every script, then per frame:
// the host's input, coroutines, Update, LateUpdate, OnGUI (then GUI windows). An exception is logged and ends only that call
// or coroutine. Callbacks posted to the main thread (as WebClient's events) run at the start of a frame.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
  public class Coroutine
  {
    internal MonoBehaviour owner;
    internal IEnumerator body;
    internal object wait;
    internal float resumeAt;
    internal bool done;
  }

  public static class PlayerLoop
  {
    class MainThread : SynchronizationContext
    {
      internal readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> posted =
        new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();

      public override void Post(SendOrPostCallback d, object state)
      {
        posted.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
      }
    }

    static readonly MainThread mainThread = new MainThread();
    static readonly List<Coroutine> routines = new List<Coroutine>();

    // A new scene: no objects, no coroutines, time zero.
    public static void Reset()
    {
      GameObject.scene.Clear();
      routines.Clear();
      Time.time = 0;
      Time.deltaTime = 0;
      Application.Reset();
      Input.EndFrame();
      TouchScreenKeyboard.Reset();
      GUI.tap = null;
      GUI.BeginFrame();
    }

    public static void Begin()
    {
      SynchronizationContext.SetSynchronizationContext(mainThread);
      Send("Awake");
      Send("Start");
    }

    public static void Frame(float deltaTime)
    {
      Time.deltaTime = deltaTime;
      Time.time += deltaTime;
      foreach (AudioSource source in Components<AudioSource>()) source.Advance(deltaTime);
      KeyValuePair<SendOrPostCallback, object> callback;
      while (mainThread.posted.TryDequeue(out callback)) Guard(() => callback.Key(callback.Value));
      // Coroutines resume here, before Update; Unity resumes those waiting on null, WaitForSeconds
      // or WWW only after every Update has run.
      foreach (Coroutine routine in routines.ToArray())
        if (!routine.done && Ready(routine)) Step(routine);
      routines.RemoveAll(r => r.done);
      Send("Update");
      Send("LateUpdate");
      GUI.BeginFrame();
      Send("OnGUI");
      Guard(GUI.EndFrame);
      Input.EndFrame();
      GUI.tap = null;
    }

    public static void Pause(bool paused)
    {
      Send("OnApplicationPause", paused);
    }

    public static List<T> Components<T>() where T : Component
    {
      List<T> found = new List<T>();
      foreach (GameObject go in GameObject.scene.ToArray())
        foreach (Component c in go.components.ToArray())
          if (c is T) found.Add((T)c);
      return found;
    }

    static void Send(string message, params object[] args)
    {
      // Every behaviour found gets the message, with no check of enabled or active state; Unity
      // skips Update, LateUpdate and OnGUI on disabled behaviours.
      foreach (MonoBehaviour behaviour in Components<MonoBehaviour>())
      {
        MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (method == null || method.GetParameters().Length != args.Length) continue;
        Guard(() =>
        {
          try
          {
            IEnumerator routine = method.Invoke(behaviour, args) as IEnumerator;
            if (routine != null) Start(behaviour, routine);
          }
          catch (TargetInvocationException e)
          {
            throw e.InnerException;
          }
        });
      }
    }

    static void Guard(Action action)
    {
      try
      {
        action();
      }
      catch (Exception e)
      {
        string where = e.StackTrace == null ? string.Empty : e.StackTrace.Split('\n')[0].Trim();
        Debug.LogError(e.GetType().Name + ": " + e.Message + " " + where);
      }
    }

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator body)
    {
      Coroutine routine = new Coroutine { owner = owner, body = body };
      Step(routine);
      if (!routine.done) routines.Add(routine);
      return routine;
    }

    internal static void Stop(MonoBehaviour owner, string methodName)
    {
      foreach (Coroutine routine in routines)
        if (routine.owner == owner && routine.body.GetType().Name.StartsWith("<" + methodName + ">")) routine.done = true;
    }

    static bool Ready(Coroutine routine)
    {
      object wait = routine.wait;
      if (wait is WaitForSeconds) return Time.time >= routine.resumeAt;
      if (wait is WWW) return ((WWW)wait).isDone;
      if (wait is AsyncOperation) return ((AsyncOperation)wait).isDone;
      if (wait is Coroutine) return ((Coroutine)wait).done;
      // Any other yielded value, WaitForEndOfFrame included, resumes in the next frame's coroutine
      // pass; Unity resumes WaitForEndOfFrame at the end of the current frame.
      return true;
    }

    static void Step(Coroutine routine)
    {
      routine.done = true;
      Guard(() =>
      {
        if (!routine.body.MoveNext()) return;
        routine.wait = routine.body.Current;
        if (routine.wait is WaitForSeconds) routine.resumeAt = Time.time + ((WaitForSeconds)routine.wait).seconds;
        routine.done = false;
      });
    }
  }
}
