// Replacement of UnityScript's growing, JavaScript-like Array (no registry serves UnityScript.Lang),
// with the members the scripts call.
using System.Collections;
using System.Collections.Generic;

namespace UnityScript.Lang
{
  public class Array : ArrayList
  {
    public Array() { }

    public Array(IEnumerable items)
    {
      foreach (object item in items) base.Add(item);
    }

    // setting past the end grows the array, as in JavaScript
    public new object this[int index]
    {
      get { return base[index]; }
      set
      {
        while (Count <= index) base.Add(null);
        base[index] = value;
      }
    }

    public int length { get { return Count; } }

    public int Push(object value)
    {
      base.Add(value);
      return Count;
    }

    public int push(object value)
    {
      return Push(value);
    }

    public int Unshift(object value)
    {
      Insert(0, value);
      return Count;
    }

    public object Shift()
    {
      object first = base[0];
      RemoveAt(0);
      return first;
    }

    public Array Concat(ICollection items)
    {
      Array joined = new Array(this);
      joined.AddRange(items);
      return joined;
    }

    public static implicit operator Array(System.Array items)
    {
      return new Array(items);
    }

    public override string ToString()
    {
      List<string> parts = new List<string>();
      foreach (object item in this) parts.Add(item == null ? string.Empty : item.ToString());
      return string.Join(",", parts);
    }
  }
}
