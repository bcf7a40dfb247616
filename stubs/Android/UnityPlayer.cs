// Stand-in of the Android side's com.unity3d.player.UnityPlayer: the current activity, its package
// manager (versionCode from the setting LAURA_VERSION_CODE, default 42) and its UI thread.
using System;
using UnityEngine;

namespace com.unity3d.player
{
  public class UnityPlayer
  {
    public static Activity currentActivity = new Activity();

    public class Activity
    {
      public PackageManager getPackageManager() { return new PackageManager(); }
      public void runOnUiThread(AndroidJavaRunnable runnable) { runnable(); }
    }

    public class PackageManager
    {
      public PackageInfo getPackageInfo(string packageName, int flags)
      {
        string code = Environment.GetEnvironmentVariable("LAURA_VERSION_CODE");
        return new PackageInfo { versionCode = string.IsNullOrEmpty(code) ? 42 : int.Parse(code) };
      }
    }

    public class PackageInfo
    {
      public int versionCode;
    }
  }
}
