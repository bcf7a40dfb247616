// Replacement of Boo's runtime conversions (no registry serves Boo.Lang), with the members the scripts call.
using System;
using System.Collections;

namespace Boo.Lang.Runtime
{
  public static class RuntimeServices
  {
    public static int UnboxInt32(object value)
    {
      return Convert.ToInt32(value);
    }

    public static float UnboxSingle(object value)
    {
      return Convert.ToSingle(value);
    }

    public static bool ToBool(object value)
    {
      if (value == null) return false;
      if (value is bool) return (bool)value;
      if (value is string) return ((string)value).Length > 0;
      if (value is IConvertible) return Convert.ToDouble(value) != 0;
      return true;
    }

    public static object Coerce(object value, Type toType)
    {
      if (value == null || toType.IsInstanceOfType(value)) return value;
      if (toType == typeof(UnityScript.Lang.Array) && value is IEnumerable) return new UnityScript.Lang.Array((IEnumerable)value);
      return Convert.ChangeType(value, toType);
    }
  }
}
