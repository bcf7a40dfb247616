using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class LaunchTests
{
  static string LastChat()
  {
    return Harness.Server.Requests.Last();
  }

  [Fact]
  public void UserIdIsKeptAndSentLaterAlsoAfterARestartWithTheLocation()
  {
    Harness first = new Harness();
    Assert.True(first.RunUntil(() => first.Shows("Ask me anything.")));
    // The id is kept in PlayerPrefs, and the second harness must send the same value.
    string user = PlayerPrefs.GetString("ChatUserID");
    Assert.StartsWith("user-", user);
    first.Do("hello");
    Assert.True(first.RunUntil(() => LastChat().Contains("question=hello")));
    Assert.Contains("user=" + user, LastChat());
    // Without a location the request carries zero coordinates.
    Assert.Contains("lat=0.0", LastChat());

    // Reusing first.data acts as a restart of the same install, now with a location fix.
    Harness second = new Harness(null, first.data, new LocationInfo { latitude = 56.95f, longitude = 24.1f });
    Assert.True(second.RunUntil(() => LastChat().Contains("question=intro")));
    Assert.Contains("user=" + user, LastChat());
    Assert.Contains("lat=56.95&long=24.1", LastChat());
  }

  // the example as a child process, with the user's actions on standard input; its exit code
  static int Launch(string data, string versionCode)
  {
    ProcessStartInfo start = new ProcessStartInfo("dotnet", "Example.dll")
    {
      WorkingDirectory = AppContext.BaseDirectory,
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
    };
    start.Environment["LAURA_WS_URL"] = Harness.Server.Url;
    start.Environment["LAURA_DATA"] = data;
    start.Environment["LAURA_VERSION_CODE"] = versionCode;
    using (Process example = Process.Start(start))
    {
      // Both output streams are drained asynchronously so the child cannot block on a full pipe.
      example.OutputDataReceived += (s, e) => { };
      example.ErrorDataReceived += (s, e) => { };
      example.BeginOutputReadLine();
      example.BeginErrorReadLine();
      // The script on standard input runs 5 s, pauses, then runs 1 s more; closing the stream ends
      // the input.
      example.StandardInput.WriteLine(":wait 5");
      example.StandardInput.WriteLine(":pause");
      example.StandardInput.WriteLine(":wait 1");
      example.StandardInput.Close();
      Assert.True(example.WaitForExit(60000));
      return example.ExitCode;
    }
  }

  [Fact]
  public void PauseEndsTheAppOnTheFirstRunAndAfterANewVersionOnly()
  {
    string data = Path.Combine(Path.GetTempPath(), "laura-" + Guid.NewGuid());
    // With the same folder each time, the first launch gives a nonzero code, a repeat of version
    // 42 gives zero, and a change to 43 gives nonzero again.
    Assert.NotEqual(0, Launch(data, "42"));
    Assert.Equal(0, Launch(data, "42"));
    Assert.NotEqual(0, Launch(data, "43"));
  }
}
