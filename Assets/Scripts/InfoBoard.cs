/*
 * Keeps one message and, while showIT is on and the message is not empty, draws it on every GUI
 * pass, centred in a full-width band just below mid-screen.
 */
using UnityEngine;

public class InfoBoard : MonoBehaviour {

  public bool showIT = true;
  private string message = string.Empty;

  public void ShowMessage(string text)
  {
    message = text;
  }

  public void HideMessage()
  {
    message = string.Empty;
  }

  void OnGUI()
  {
    if (showIT && message != string.Empty)
    {
      GUIStyle style = new GUIStyle(GUI.skin.label);
      // A 1080-high screen gives a font size of 30 (integer division) and a 90-high band starting
      // near y 491.
      style.fontSize = Screen.height / 35;
      style.alignment = TextAnchor.MiddleCenter;
      GUI.Label(new Rect(0, Screen.height / 2.2f, Screen.width, Screen.height / 12f), message, style);
    }
  }
}
