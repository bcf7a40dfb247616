// Stand-in of the Unity 4 engine: immediate mode GUI. What each frame draws is recorded (that list is
// the screen); a tap that the host sets for the frame makes the first button whose rect holds it return true
// (only the modal window's buttons while one is shown); as in Unity, an area or window clips what is laid out in it,
// so a control takes no tap outside its area's rect.
using System.Collections.Generic;

namespace UnityEngine
{
  public enum FontStyle { Normal, Italic }
  public enum TextAnchor { MiddleCenter }

  public class GUIStyleState
  {
    public Texture2D background;
  }

  public class GUIStyle
  {
    public string name = string.Empty;
    public GUIStyleState normal = new GUIStyleState();
    public GUIStyleState active = new GUIStyleState();
    public RectOffset border = new RectOffset();
    public RectOffset margin = new RectOffset();
    public int fontSize;
    public FontStyle fontStyle;
    public float fixedWidth;
    public TextAnchor alignment;

    public GUIStyle() { }

    /// <summary>
    /// Copies only the name, both backgrounds and the font size; Unity's copy constructor also
    /// copies alignment, margins, border, font style and fixed width.
    /// </summary>
    public GUIStyle(GUIStyle other)
    {
      name = other.name;
      normal.background = other.normal.background;
      active.background = other.active.background;
      fontSize = other.fontSize;
    }

    public static implicit operator GUIStyle(string styleName)
    {
      return new GUIStyle { name = styleName };
    }
  }

  public class GUISkin
  {
    public GUIStyle label = "label";
    public GUIStyle button = "button";
  }

  // the stand-in's layout stacks controls and does not size them
  public class GUILayoutOption { }

  public static class GUI
  {
    public delegate void WindowFunction(int id);

    // one thing drawn in a frame
    public class Control
    {
      public string kind, text, style;
      public Rect rect;

      public override string ToString()
      {
        return "[" + kind + (style == string.Empty ? string.Empty : " " + style) + "] " + text;
      }
    }

    static GUISkin current = new GUISkin();
    static bool modalShown, inModal;
    static List<System.Action> windows = new List<System.Action>();
    static readonly Stack<Rect> origins = new Stack<Rect>();

    public static List<Control> drawn = new List<Control>();
    public static Vector2? tap;

    public static GUISkin skin
    {
      get { return current; }
      set { current = value ?? new GUISkin(); }
    }

    internal static void BeginFrame()
    {
      modalShown = drawn.Exists(c => c.kind == "window");
      drawn = new List<Control>();
      origins.Clear();
      origins.Push(new Rect(0, 0, Screen.width, Screen.height));
    }

    internal static bool Draw(string kind, Rect rect, string text, Texture image, GUIStyle style)
    {
      rect.x += origins.Peek().x;
      rect.y += origins.Peek().y;
      if (string.IsNullOrEmpty(text))
        text = image != null ? image.name : style.normal.background != null ? style.normal.background.name : string.Empty;
      drawn.Add(new Control { kind = kind, rect = rect, text = text, style = style.name });
      if (kind != "button" || !tap.HasValue || !rect.Contains(tap.Value) || !origins.Peek().Contains(tap.Value) || modalShown && !inModal) return false;
      tap = null;
      return true;
    }

    internal static void PushOrigin(Rect rect)
    {
      origins.Push(new Rect(origins.Peek().x + rect.x, origins.Peek().y + rect.y, rect.width, rect.height));
    }

    internal static void PopOrigin()
    {
      origins.Pop();
    }

    public static void Label(Rect position, Texture image) { Draw("label", position, null, image, new GUIStyle()); }
    public static void Label(Rect position, string text, GUIStyle style) { Draw("label", position, text, null, style); }
    public static bool Button(Rect position, string text, GUIStyle style) { return Draw("button", position, text, null, style); }
    public static bool Button(Rect position, Texture image, GUIStyle style) { return Draw("button", position, null, image, style); }

    // as in Unity, the window's function is called after the scripts' OnGUI
    public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text)
    {
      windows.Add(() =>
      {
        Draw("window", clientRect, text, null, new GUIStyle());
        PushOrigin(clientRect);
        inModal = true;
        func(id);
        inModal = false;
        PopOrigin();
      });
      return clientRect;
    }

    internal static void EndFrame()
    {
      List<System.Action> pending = windows;
      windows = new List<System.Action>();
      foreach (System.Action window in pending) window();
    }
  }

  public static class GUILayout
  {
    static Rect area;
    static float cursor;

    public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
    public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

    public static void BeginArea(Rect screenRect)
    {
      area = screenRect;
      cursor = 0;
      GUI.PushOrigin(screenRect);
    }

    public static void EndArea()
    {
      GUI.PopOrigin();
    }

    /// <summary>
    /// No scrolling happens: the position comes back as passed, and the controls inside are neither
    /// clipped nor offset, unlike in Unity.
    /// </summary>
    public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar,
      params GUILayoutOption[] options)
    {
      return scrollPosition;
    }

    public static void EndScrollView() { }

    public static bool Button(string text, GUIStyle style)
    {
      // The height is fontSize*2+8 whatever the text, so 20 gives 48; Unity sizes a layout button
      // from its content and applies Width and Height options, which are dropped here.
      float height = style.fontSize * 2 + 8;
      Rect rect = new Rect(style.margin.left, cursor, style.fixedWidth > 0 ? style.fixedWidth : area.width, height);
      cursor += height;
      return GUI.Draw("button", rect, text, null, style);
    }
  }
}
