using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ChatTests
{
  /// <summary>
  /// GUI.drawn is replaced at each BeginFrame, so this counts only the last frame's controls drawn
  /// in the botmessage style, the bot's lines on screen.
  /// </summary>
  static int BotMessages()
  {
    return GUI.drawn.Count(c => c.style == "botmessage");
  }

  [Fact]
  public void StartAsksIntroShowsAndSpeaksItAndStartsIdle()
  {
    Harness play = new Harness();
    // Once the intro answer arrives, the same frame shows both this prompt and the greeting.
    Assert.True(play.RunUntil(() => play.Shows("Ask me anything.")));
    Assert.True(play.Shows("Hi! I am Laura."));
    Assert.True(play.RunUntil(() => play.audio.isPlaying));
    // WWW names a clip after the last segment of its URL, so this checks the speech came from a
    // file whose name begins with test, not from the online translate_tts.
    Assert.StartsWith("test", play.audio.clip.name);
    // Idle.csv appearing in the data folder shows that the idle animation was fetched from the
    // emos route.
    Assert.True(play.RunUntil(() => File.Exists(Path.Combine(play.data, "Idle.csv"))));
  }

  [Fact]
  public void TypedQuestionSendsOperatorsAsWordsAndSpeaksTheAnswer()
  {
    Harness play = new Harness();
    play.Do("");
    play.Do("what is 2*3-1");
    // The echo shows the service got * and - as the words multiply and minus, while the user's own
    // chat line keeps the symbols and gains a capital first letter.
    Assert.True(play.RunUntil(() => play.Shows("You said what is 2 multiply 3 minus 1. Tell me more.")));
    Assert.True(play.Shows("What is 2*3-1"));
    Assert.True(play.RunUntil(() => play.audio.isPlaying && play.audio.clip.name.StartsWith("test")));
  }

  [Fact]
  public void OpeningTheKeyboardWhileSpeakingStopsTheWholeAnswer()
  {
    Harness play = new Harness();
    play.Do("tell me a story");
    Assert.True(play.RunUntil(() => play.audio.isPlaying && play.audio.clip.name.StartsWith("test")));
    play.host.Do(":field");
    play.host.Do(":touch");
    // Half a second after the keyboard opens, the speech must have stopped, and the next 5 s check
    // that no later part of the answer starts playing.
    play.Run(0.5f);
    Assert.False(play.audio.isPlaying);
    float end = UnityEngine.Time.time + 5;
    play.RunUntil(() => play.audio.isPlaying || UnityEngine.Time.time >= end);
    Assert.False(play.audio.isPlaying);
  }

  [Fact]
  public void AnswerThatIsNoBotXmlAsksForAnotherQuestion()
  {
    // With img/ as the service address, the chat request matches the /img/{name} route, which
    // answers the blank JPEG instead of bot XML.
    Harness play = new Harness(Harness.Server.Url + "img/");
    Assert.True(play.RunUntil(() => play.Shows("Ask me another question, please.")));
  }

  [Fact]
  public void FailedRequestSaysSomethingWentWrong()
  {
    // No server in this document listens on port 1, so the chat request ends with an error.
    Harness play = new Harness("http://127.0.0.1:1/");
    Assert.True(play.RunUntil(() => play.Shows("Something went wrong...")));
  }

  [Fact]
  public void SpokenQuestionGoesToTheChatAndTheBot()
  {
    Harness play = new Harness();
    play.Do(":hear tell me a joke");
    play.host.Do(":tap mic");
    Assert.True(play.RunUntil(() => play.Shows("You said tell me a joke. Tell me more.")));
    // The heard text must appear both in the bot's echo and, capitalised, as the user's chat line.
    Assert.True(play.Shows("Tell me a joke"));
  }

  [Fact]
  public void NothingHeardShowsTheBoardAndTappingAgainCancels()
  {
    Harness play = new Harness();
    play.Do(":tap mic");
    // With nothing to hear, the recogniser stub reports no match once its 5 s listening window has
    // passed, and that should bring up this board text.
    Assert.True(play.RunUntil(() => play.Shows("I didn't hear it clearly...")));

    play.Do(":tap mic");
    play.Run(1);
    Assert.True(GameObject.Find("Recording Plane").activeSelf);
    play.host.Do(":tap mic");
    // Seven seconds runs past the stub's 5 s listening window, so after the cancelling tap neither
    // the recording plane nor the board message may be left.
    play.Run(7);
    Assert.False(GameObject.Find("Recording Plane").activeSelf);
    Assert.False(play.Shows("I didn't hear it clearly..."));
  }

  [Fact]
  public void BackgroundAndEmotionTagsLoadTheImageAndTheAnimation()
  {
    Harness play = new Harness();
    play.Do("show me paris");
    Assert.True(play.RunUntil(() => File.Exists(Path.Combine(play.data, "paris.jpg"))));
    // The width confirms that the downloaded image became the background's texture.
    Assert.Equal(16, GameObject.Find("Background").renderer.material.mainTexture.width);
    Assert.True(play.RunUntil(() => File.Exists(Path.Combine(play.data, "Wink.csv"))));
    Assert.True(play.Shows("This is Paris."));
  }

  [Fact]
  public void WaitingTagAsksWakeupLater()
  {
    Harness play = new Harness();
    play.Do("wait for me");
    Assert.True(play.RunUntil(() => play.Shows("Take your time.")));
    float answered = UnityEngine.Time.time;
    Assert.True(play.RunUntil(() => play.Logged("WAKEUP")));
    // The WAKEUP request must follow the answer by about 2 s, with half a second of slack either
    // way.
    Assert.InRange(UnityEngine.Time.time - answered, 1.5f, 2.5f);
    Assert.True(play.RunUntil(() => play.Shows("Welcome back! Did you miss me?")));
  }

  [Fact]
  public void ExitTagQuitsAfterTheSpeech()
  {
    Harness play = new Harness();
    play.Do("goodbye");
    bool spoke = false;
    play.RunUntil(() =>
    {
      // spoke is ORed across frames, so it records that the goodbye was shown and spoken at some
      // point before the app quit, even if not in the final frame.
      spoke |= play.Shows("Goodbye!") && play.audio.isPlaying && play.audio.clip.name.StartsWith("test");
      return Application.isQuitting;
    });
    Assert.True(spoke);
    Assert.True(Application.isQuitting);
  }

  [Fact]
  public void HideAnswerTagHidesTheNextSpokenLine()
  {
    Harness play = new Harness();
    play.Do("tell you a secret");
    Assert.True(play.RunUntil(() => play.Shows("Whisper it, I will not show it.")));
    play.Do(":hear my secret");
    play.host.Do(":tap mic");
    Assert.True(play.RunUntil(() => play.Shows("You said my secret. Tell me more.")));
    // The line heard after the hide tag must not appear as the user's chat line, though the
    // service's echo of it still does.
    Assert.False(play.Shows("My secret"));
  }

  [Fact]
  public void InfoButtonSaysAnAboutSaying()
  {
    Harness play = new Harness();
    play.WaitReady();
    int before = BotMessages();
    play.host.Do(":tap info");
    // The info tap must add exactly one bot line to the count taken before it.
    Assert.True(play.RunUntil(() => BotMessages() == before + 1));
    Assert.True(play.RunUntil(() => play.audio.isPlaying && play.audio.clip.name.StartsWith("test")));
  }

  [Fact]
  public void LogoOpensTheCompanyPage()
  {
    Harness play = new Harness();
    foreach (string question in new[] { "hello", "how are you", "what is your name" })
    {
      play.Do(question);
      Assert.True(play.RunUntil(() => play.Shows("You said " + question + ". Tell me more.")));
    }
    play.Do(":tap caldelor");
    Assert.True(play.RunUntil(() => play.Logged("Application.OpenURL http://www.caldelor.example/")));
  }

  [Fact]
  public void BackKeyAsksBeforeQuitting()
  {
    Harness play = new Harness();
    play.Do(":back");
    Assert.True(play.RunUntil(() => play.Shows("Are you sure you want to quit?")));
    // The quit prompt is spoken through the online translate_tts route, unlike the answers, whose
    // clips come from files named test.
    Assert.True(play.RunUntil(() => play.audio.isPlaying && play.audio.clip.name.StartsWith("translate_tts")));
    play.Do(":tap No");
    Assert.True(play.RunUntil(() => !play.Shows("Are you sure you want to quit?")));

    play.Do(":back");
    play.Do(":tap Yes");
    play.RunUntil(() => play.Logged("quit application"));
    float asked = UnityEngine.Time.time;
    Assert.True(play.RunUntil(() => Application.isQuitting));
    // Quitting must follow the logged confirmation by roughly a second, from 0.9 to 1.5 s.
    Assert.InRange(UnityEngine.Time.time - asked, 0.9f, 1.5f);
  }

  [Fact]
  public void IdleAsksAPickupLineHidesTheChatAndATouchBringsItBack()
  {
    Harness play = new Harness();
    Assert.True(play.RunUntil(() => play.Logged("RANDOM PICKUP LINE"), 200));
    // The last argument compares to two decimals; z 54.79 while idle and 85.79 after the touch, 31
    // apart, mark the chat view being left and restored.
    Assert.Equal(54.79f, GameObject.Find("Main Camera").transform.position.z, 2);
    play.Run(1);
    // No bot lines one second after the pickup line shows that the chat was hidden.
    Assert.Equal(0, BotMessages());
    play.host.Do(":touch");
    play.Run(1);
    Assert.Equal(85.79f, GameObject.Find("Main Camera").transform.position.z, 2);
    Assert.True(play.RunUntil(() => play.Shows("Do you believe in love at first sight?")));
  }
}
