// Stand-in of the Unity 4 engine's Android bridge: a C# class with the Java class's full name
// (see stubs/Android) stands for the Java class and is called by reflection.
using System;
using System.Reflection;

namespace UnityEngine
{
  public delegate void AndroidJavaRunnable();

  public class AndroidJavaObject : IDisposable
  {
    internal object target;
    internal Type type;

    internal AndroidJavaObject(object target, Type type)
    {
      this.target = target;
      this.type = type;
    }

    public void Call(string methodName, params object[] args)
    {
      Invoke(methodName, target, args);
    }

    public T Call<T>(string methodName, params object[] args)
    {
      return Convert<T>(Invoke(methodName, target, args));
    }

    public T CallStatic<T>(string methodName, params object[] args)
    {
      return Convert<T>(Invoke(methodName, null, args));
    }

    public T Get<T>(string fieldName)
    {
      return Convert<T>(type.GetField(fieldName).GetValue(target));
    }

    public T GetStatic<T>(string fieldName)
    {
      return Convert<T>(type.GetField(fieldName).GetValue(null));
    }

    object Invoke(string methodName, object on, object[] args)
    {
      for (int i = 0; i < args.Length; i++)
        if (args[i] is AndroidJavaObject) args[i] = ((AndroidJavaObject)args[i]).target;
      // Methods are found by name alone, so an overloaded name throws AmbiguousMatchException
      // here, unlike Unity, which picks the Java overload from the argument types.
      MethodInfo method = type.GetMethod(methodName);
      if (method == null) throw new Exception("AndroidJavaException: no method " + methodName + " in " + type.FullName);
      try
      {
        return method.Invoke(on, args);
      }
      catch (TargetInvocationException e)
      {
        throw e.InnerException;
      }
    }

    static T Convert<T>(object value)
    {
      if (typeof(T) == typeof(AndroidJavaObject))
        return value == null ? default(T) : (T)(object)new AndroidJavaObject(value, value.GetType());
      return (T)value;
    }

    // there is no Java reference to release
    public void Dispose() { }
  }

  public class AndroidJavaClass : AndroidJavaObject
  {
    public AndroidJavaClass(string className) : base(null, FindClass(className)) { }

    static Type FindClass(string className)
    {
      Type type = typeof(AndroidJavaClass).Assembly.GetType(className);
      if (type == null) throw new Exception("AndroidJavaException: java.lang.ClassNotFoundException: " + className);
      return type;
    }
  }
}
