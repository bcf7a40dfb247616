/*
 * Drives the emotion animation code of the chat component through the harness. CSV rows written
 * into the data folder become blend shape weights and a jaw angle, and a single emotion sets one
 * shape. Images and missing emotion files are downloaded into the same folder. Each test first
 * waits for the app to go quiet, so its own coroutines do not overlap the intro.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class EmotionTests
{
  [Fact]
  public void EmotionSequenceSetsBlendShapesScaledByVolumeAndMovesTheJaw()
  {
    Harness play = new Harness();
    play.WaitReady();
    // Each row is a time, eleven weights of 40, then 10 and five zeros; the second row repeats it
    // at twice the time.
    string row = "0.041667;" + string.Join(";", Enumerable.Repeat("40", 11)) + ";10;0;0;0;0;0";
    File.WriteAllText(Path.Combine(play.data, "Smile.csv"), "header\n" + row + "\n" + row.Replace("0.041667", "0.083333") + "\n");
    SkinnedMeshRenderer skin = play.host.laura.GetComponent<SkinnedMeshRenderer>();

    CultureInfo culture = CultureInfo.CurrentCulture;
    // Under ru-RU the decimal separator is a comma, so "0.041667" and "-1.0" parse correctly only
    // if the parsing ignores the current culture; the coroutine's first step runs inside
    // StartCoroutine, before the finally restores the culture.
    CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
    try
    {
      play.chat.StartCoroutine(play.chat.playEmoSeq0("Smile", "50", "-1.0"));
    }
    finally
    {
      CultureInfo.CurrentCulture = culture;
    }
    // Volume 50 halves the values: each 40 becomes 20, and the twelfth value, 10, shows as a jaw
    // rotation of 5 degrees.
    Assert.Equal(20, skin.GetBlendShapeWeight(0));
    Assert.Equal(20, skin.GetBlendShapeWeight(10));
    Assert.Equal(5, GameObject.Find("Jaw").transform.rotation.eulerAngles.x, 1);

    // playEmo sets shape 3 to 70 and clears the shape that the sequence left at 20.
    play.chat.StartCoroutine(play.chat.playEmo(3, 70));
    Assert.Equal(70, skin.GetBlendShapeWeight(3));
    Assert.Equal(0, skin.GetBlendShapeWeight(0));

    play.chat.DownloadImage("rome.jpg");
    Assert.True(play.RunUntil(() => File.Exists(Path.Combine(play.data, "rome.jpg"))));

    // two calls for a missing animation at once: one download, one whole file kept
    play.chat.readEmosCSV("Frown", 200);
    play.chat.readEmosCSV("Frown", 200);
    Assert.Single(Directory.GetFiles(play.data, "Frown.csv_temp*"));
    Assert.True(play.RunUntil(() => File.Exists(Path.Combine(play.data, "Frown.csv"))));
    // One more second gives any late work on the temp file time to show up in the log.
    play.Run(1);
    Assert.False(play.Logged("Frown.csv_temp"));
    Assert.Equal(3000, play.chat.readEmosCSV("Frown", 200).Count);
  }

  [Fact]
  public void IdleAnimationStartsWithinItsRowsAndStartedAgainRunsOnce()
  {
    Harness play = new Harness();
    play.WaitReady();
    // 48 rows of 1/24 s: row k sets the first blend shape to k
    File.WriteAllLines(Path.Combine(play.data, "Idle.csv"), new[] { "header" }.Concat(Enumerable.Range(1, 48).Select(k =>
      (k / 24f).ToString(CultureInfo.InvariantCulture) + ";" + k + string.Concat(Enumerable.Repeat(";0", 16)))));
    SkinnedMeshRenderer skin = play.host.laura.GetComponent<SkinnedMeshRenderer>();
    // Every restart must begin again at the first row rather than add another running copy.
    for (int i = 0; i < 12; i++)
    {
      play.chat.StartCoroutine(play.chat.playEmoSeq("Idle"));
      Assert.Equal(1, skin.GetBlendShapeWeight(0));
    }
    // After one 1/24 s frame the weight is 2, so the sequence advanced exactly one row.
    play.host.Frame(1f / 24);
    Assert.Equal(2, skin.GetBlendShapeWeight(0));
  }
}
