// The host's part: builds Laura's scene in code, feeds the user's actions to the player loop a frame at a
// time and reads the screen (what GUI drew).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public class Host
{
  readonly Queue<string> actions = new Queue<string>();
  float waitUntil;

  public GameObject laura;

  /// <summary>
  /// The constructor resets the player loop and the engine's statics, points persistentDataPath and
  /// Resources at the given folder and the program's directory, then builds the scene. The named
  /// objects are not kept in fields: the GameObject constructor adds each one to the scene list
  /// that GameObject.Find searches.
  /// </summary>
  public Host(string wsUrl, string dataPath, LocationInfo? location)
  {
    PlayerLoop.Reset();
    Application.persistentDataPath = dataPath;
    Application.dataPath = AppContext.BaseDirectory;
    Directory.CreateDirectory(dataPath);
    // The list is cleared first so that a second Host does not also search an earlier one's
    // folders, because Resources.Load tries folders in list order.
    Resources.folders.Clear();
    Resources.folders.Add(Path.Combine(AppContext.BaseDirectory, "Resources"));
    // A null location makes isEnabledByUser false, and makes LocationService.Start set the status
    // to Failed.
    Input.location = new LocationService { device = location };

    new GameObject("Main Camera");
    new GameObject("Background").AddComponent<MeshRenderer>();
    new GameObject("Foreground");
    new GameObject("Recording Plane");
    new GameObject("Recording Level");
    new GameObject("Record Sending");

    laura = new GameObject("Laura");
    laura.AddComponent<AudioSource>();
    laura.AddComponent<Animation>();
    SkinnedMeshRenderer skin = laura.AddComponent<SkinnedMeshRenderer>();
    // The bones form a chain Hips, Spine, Neck, Head 1. The jaw, upper lip and brows hang under
    // the head and the lower lip hangs under the jaw, so moving the jaw carries the lower lip with
    // it.
    GameObject hips = Bone("Hips", laura), spine = Bone("Spine", hips), neck = Bone("Neck", spine);
    GameObject head = Bone("Head 1", neck), jaw = Bone("Jaw", head);
    GameObject lipUpper = Bone("Lip Upper", head), lipLower = Bone("Lip Lower", jaw);
    GameObject browLeft = Bone("Brow Left", head), browRight = Bone("Brow Right", head);
    skin.sharedMesh = new Mesh { name = "Laura" };
    skin.bones = new[] { hips, spine, neck, head, jaw, lipUpper, lipLower, browLeft, browRight }.Select(b => b.transform).ToArray();

    Speecher speecher = laura.AddComponent<Speecher>();
    speecher.Lips = new[] { jaw, lipUpper, lipLower };
    speecher.Face = new[] { browLeft, browRight };
    speecher.Bones = new[] { head, neck };
    laura.AddComponent<SpeecherRT>();
    laura.AddComponent<Global>().wsUrl = wsUrl;
    laura.AddComponent<InfoBoard>();
    laura.AddComponent<SpeechRecognition>();
    laura.AddComponent<ChatMessages>();
    laura.AddComponent<GoogleAnalytics>();
  }

  /// <summary>
  /// Each bone sits 0.1 above its parent in the parent's local space. With identity rotations, Head
  /// 1, four links below Laura at the origin, ends at y = 0.4.
  /// </summary>
  static GameObject Bone(string name, GameObject parent)
  {
    GameObject bone = new GameObject(name);
    bone.transform.parent = parent.transform;
    bone.transform.localPosition = new Vector3(0, 0.1f, 0);
    return bone;
  }

  /// <summary>
  /// Program calls this once, after the constructor has built every object and before the first
  /// Frame.
  /// </summary>
  public void Begin()
  {
    PlayerLoop.Begin();
  }

  // no action waiting and no :wait running
  public bool Idle { get { return actions.Count == 0 && Time.time >= waitUntil; } }

  // a plain line is typed on the on-screen keyboard: tap the input field, type, done
  public void Do(string action)
  {
    // A line starting with ':' is queued as it is. A plain line such as "hello" becomes ":field"
    // then ":type hello"; since Frame applies one per frame, the field is tapped a frame before
    // the text goes in.
    if (action.StartsWith(":"))
    {
      actions.Enqueue(action);
      return;
    }
    actions.Enqueue(":field");
    actions.Enqueue(":type " + action);
  }

  /// <summary>
  /// At most one queued action runs per frame, and none while a :wait is running. It is applied
  /// before the loop's frame, so the touches and keys it adds are in Input during that frame.
  /// </summary>
  public void Frame(float deltaTime)
  {
    if (actions.Count > 0 && Time.time >= waitUntil) Apply(actions.Dequeue());
    PlayerLoop.Frame(deltaTime);
  }

  void Apply(string action)
  {
    // The first word is the command and the rest after that single space is its argument. ":tap
    // Send now" gives ":tap" and "Send now"; ":back" gives an empty rest.
    string word = action.Split(' ')[0];
    string rest = action.Length > word.Length ? action.Substring(word.Length + 1) : string.Empty;
    switch (word)
    {
      case ":field": Tap(GUI.drawn.FirstOrDefault(c => c.style == "msgsend"), "the input field"); break;
      case ":type":
        // This fills the last keyboard opened and marks it done, which also makes
        // TouchScreenKeyboard.visible false. With no keyboard opened yet, it only prints a note.
        TouchScreenKeyboard keyboard = TouchScreenKeyboard.opened;
        if (keyboard == null) { Console.WriteLine("(no keyboard is open)"); break; }
        keyboard.text = rest;
        keyboard.done = true;
        break;
      // The button is matched by exact text, and the first one drawn wins if several share it.
      case ":tap": Tap(GUI.drawn.FirstOrDefault(c => c.kind == "button" && c.text == rest), rest); break;
      case ":hear": com.tilde.laura.SpeechRecognitionActivity.Hear(rest); break;
      case ":back": Input.frameKeys.Add(KeyCode.Escape); break;
      // This touches the screen centre, which is (240, 400) on the 480 by 800 screen.
      case ":touch": Input.frameTouches.Add(new Touch { phase = TouchPhase.Began, position = new Vector2(Screen.width / 2, Screen.height / 2) }); break;
      case ":pause":
        // This sends a pause and a resume within the same frame.
        PlayerLoop.Pause(true);
        PlayerLoop.Pause(false);
        break;
      // The wait counts in game time: ":wait 2.5" at Time.time 10 holds the queue until 12.5. The
      // invariant culture keeps '.' as the decimal point, and a non-number throws.
      case ":wait": waitUntil = Time.time + float.Parse(rest, CultureInfo.InvariantCulture); break;
      default: Console.WriteLine("(unknown action " + action + ")"); break;
    }
  }

  /// <summary>
  /// This taps the centre of the control's rect: GUI.tap gets it with y counted from the top, and
  /// the touch gets y flipped to count from the bottom. A rect at (10, 700, 100, 40) gives (60,
  /// 720) for GUI and (60, 80) for the touch.
  /// </summary>
  void Tap(GUI.Control control, string what)
  {
    if (control == null)
    {
      Console.WriteLine("(nothing to tap: " + what + " is not on the screen)");
      return;
    }
    Vector2 at = new Vector2(control.rect.x + control.rect.width / 2, control.rect.y + control.rect.height / 2);
    GUI.tap = at;
    Input.frameTouches.Add(new Touch { phase = TouchPhase.Began, position = new Vector2(at.x, Screen.height - at.y) });
  }

  /// <summary>
  /// The result has one line per control, in drawing order. Program compares this text between
  /// frames to decide when to print.
  /// </summary>
  public string ScreenText()
  {
    return string.Join("\n", GUI.drawn.Select(c => c.ToString()));
  }
}
