// Stand-in of the Google Analytics plug-in: the screens it would report go to the log.
using UnityEngine;

public class GoogleAnalytics : MonoBehaviour
{
  public static GoogleAnalytics instance;

  void Awake()
  {
    instance = this;
  }

  public void LogScreen(string title)
  {
    Debug.Log("GoogleAnalytics screen " + title);
  }
}
