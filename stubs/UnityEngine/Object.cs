// Stand-in of the Unity 4 engine: objects, components, game objects and transforms.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
  public class Object
  {
    public string name { get; set; }

    public static implicit operator bool(Object o)
    {
      // Only a null reference is false here, unlike Unity, where a destroyed object also tests
      // false.
      return !ReferenceEquals(o, null);
    }

    public override string ToString()
    {
      return name + " (" + GetType().FullName + ")";
    }
  }

  [AttributeUsage(AttributeTargets.Field)]
  public class SerializeField : Attribute { }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class RequireComponent : Attribute
  {
    public RequireComponent(Type type) { }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform { get { return gameObject.transform; } }
    public AudioSource audio { get { return GetComponent<AudioSource>(); } }
    public Animation animation { get { return GetComponent<Animation>(); } }
    public Renderer renderer { get { return GetComponent<Renderer>(); } }

    public T GetComponent<T>() where T : Component
    {
      return gameObject.GetComponent<T>();
    }

    public Component GetComponent(string type)
    {
      return gameObject.components.Find(c => c.GetType().Name == type);
    }
  }

  public class MonoBehaviour : Component
  {
    public Coroutine StartCoroutine(IEnumerator routine)
    {
      return PlayerLoop.Start(this, routine);
    }

    public void StopCoroutine(string methodName)
    {
      PlayerLoop.Stop(this, methodName);
    }

    public static void print(object message)
    {
      Debug.Log(message);
    }
  }

  public class GameObject : Object
  {
    internal static readonly List<GameObject> scene = new List<GameObject>();
    internal readonly List<Component> components = new List<Component>();

    public GameObject(string name)
    {
      this.name = name;
      activeSelf = true;
      AddComponent<Transform>();
      scene.Add(this);
    }

    public bool activeSelf { get; private set; }
    public GameObject gameObject { get { return this; } }
    public Transform transform { get { return (Transform)components[0]; } }
    public Renderer renderer { get { return GetComponent<Renderer>(); } }

    public static GameObject Find(string name)
    {
      // Inactive objects are found too, unlike Unity, which finds only active ones.
      return scene.Find(g => g.name == name);
    }

    public void SetActive(bool value)
    {
      activeSelf = value;
    }

    public T GetComponent<T>() where T : Component
    {
      return (T)components.Find(c => c is T);
    }

    public T AddComponent<T>() where T : Component, new()
    {
      T component = new T();
      component.name = name;
      component.gameObject = this;
      components.Add(component);
      return component;
    }
  }

  public class Transform : Component, IEnumerable
  {
    private Transform parentTransform;
    private readonly List<Transform> children = new List<Transform>();

    public Vector3 localPosition = Vector3.zero;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = new Vector3(1, 1, 1);

    public Transform parent
    {
      get { return parentTransform; }
      set
      {
        if (parentTransform != null) parentTransform.children.Remove(this);
        // Local values stay as they were, unlike Unity, which keeps the world position when the
        // parent changes.
        parentTransform = value;
        if (value != null) value.children.Add(this);
      }
    }

    public Vector3 position
    {
      // Parents' scale is not applied here, unlike Unity, where a scaled parent scales its
      // children's offsets.
      get { return parent == null ? localPosition : parent.position + parent.rotation * localPosition; }
      set { localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position); }
    }

    public Quaternion rotation
    {
      get { return parent == null ? localRotation : parent.rotation * localRotation; }
      set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
    }

    public void Rotate(float x, float y, float z)
    {
      localRotation = localRotation * Quaternion.Euler(x, y, z);
    }

    public IEnumerator GetEnumerator()
    {
      return new List<Transform>(children).GetEnumerator();
    }
  }
}
