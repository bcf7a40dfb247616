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
    string row = "0.041667;" + string.Join(";", Enumerable.Repeat("40", 11)) + ";10;0;0;0;0;0";
    File.WriteAllText(Path.Combine(play.data, "Smile.csv"), "header\n" + row + "\n" + row.Replace("0.041667", "0.083333") + "\n");
    SkinnedMeshRenderer skin = play.host.laura.GetComponent<SkinnedMeshRenderer>();

    play.chat.StartCoroutine(play.chat.playEmoSeq0("Smile", "50", "-1.0"));
    Assert.Equal(20, skin.GetBlendShapeWeight(0));
    Assert.Equal(20, skin.GetBlendShapeWeight(10));
    Assert.Equal(5, GameObject.Find("Jaw").transform.rotation.eulerAngles.x, 1);

    play.chat.StartCoroutine(play.chat.playEmo(3, 70));
    Assert.Equal(70, skin.GetBlendShapeWeight(3));
    Assert.Equal(0, skin.GetBlendShapeWeight(0));

    play.chat.DownloadImage("rome.jpg");
    Assert.True(play.RunUntil(() => File.Exists(Path.Combine(play.data, "rome.jpg"))));
  }
}
