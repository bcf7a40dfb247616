using UnityEngine;

public class Global : MonoBehaviour {

  // address of the bot web service, set in the scene
  public string wsUrl = string.Empty;

  /// <summary>
  /// Logs every message unconditionally; unlike SpeecherRT.DebugLog there is no flag to silence it.
  /// </summary>
  public void DebugLog(string message)
  {
    Debug.Log(message);
  }
}
