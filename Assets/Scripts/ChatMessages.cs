/*
 * Runs a speaking chat avatar on Android: it takes typed or recognised text, sends it to a web
 * chat service, turns the XML reply into chat bubbles, spoken audio and facial expressions, and
 * plays them back in order. Input reaches AskBot from the IMGUI footer in guiStuff, from
 * SpeechRecognitionReceived, or from timed prompts in Update. AskBot rewrites the reply's <bg>,
 * <waiting>, <emo>, <tts> and <exit> elements into bracket markers, then splits them into parallel
 * text and language lists. Those lists go to PlaySoundFromFileArray, which uses the device TTS
 * plugin through files, or to PlaySoundArray, which uses a remote TTS URL. Expressions come from
 * CSV rows of blend-shape weights and jaw/head angles; readEmosCSV loads them into the shared
 * animationList, and playEmoSeq0 (one-shot) or playEmoSeq (cancellable Idle loop) plays them. The
 * flags sendingToBotService, stopAudioArray and EmotionFinished, together with the playEmoSeqRun
 * counter, are how these coroutines coordinate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using UnityEngine;

using Caldelor.MobileApp;

public class ChatMessages : MonoBehaviour {

	/// <summary>
	/// When false, Update sends neither the INTRO request nor the pickup line that follows 120
	/// seconds without a touch.
	/// </summary>
	public bool autoMessages = true;
	public GUISkin mySkin;
	 
	private string inputString = string.Empty;
	/// <summary>
	/// Loaded from PlayerPrefs "ChatUserID" in Start and replaced by the &lt;user&gt; text of every
	/// parsed reply. OnApplicationPause and _startLocation both test whether it contains "user".
	/// </summary>
	private string chatUserId = string.Empty;
	private string inputTip = "Say in microphone or type text here";
	private bool showFooter = true;
  
	/// <summary>
	/// Kept as strings because they are pasted straight into the query. "0.0" marks "no fix yet",
	/// and AskBot also accepts "0,0" because float.ToString follows the current culture.
	/// </summary>
	private string longitude = "0.0";
	private string latitude = "0.0";

	private SpeecherRT speecherRTScript;
	private Speecher speecherScript;
	private Global globalScript;
	private InfoBoard boardScript;
	private SpeechRecognition recognScript;

	private bool keyboardIsActive = false;
	private bool introPlayed = false;
	private bool showAbout = false;
	private bool showQuit = false;
	private bool quitMsgPlayed = false;
	/// <summary>
	/// True while a request or TTS fetch is in progress. Update clears it when the user interrupts
	/// speech, and SendingToBotService exposes it to other components.
	/// </summary>
	private bool sendingToBotService = false;
	private bool audioStarted = false;
	private bool userExit = false;
	
	/// <summary>
	/// Set by Update when a touch interrupts speech. Each playback loop checks it before every
	/// part, so the remaining parts of an answer are dropped.
	/// </summary>
	private bool stopAudioArray = false;
	private bool MicPressed = false;
	private bool ShowCaldelorHP = false;

	/// <summary>
	/// Cap on chatArray. AddChatMessage removes the oldest entry as soon as the count exceeds this
	/// value.
	/// </summary>
	private int maxChatLog = 100;
	/// <summary>
	/// Seconds since the last touch or other activity. It drives the INTRO at 0.5 s and the pickup
	/// line with idle mode at 120 s, and input handlers reset it to 0.
	/// </summary>
	private float timer = 0f;
	public bool idleStatus = false;
	public bool comingFromASR = false;
	public Texture2D BGRtexture;

  /// <summary>
  /// Countdown in seconds set from a reply's &lt;waiting vol="N" /&gt;. A negative value disables
  /// it: AskBot writes -5 when there is no tag, and Update writes -50 after the WAKEUP request
  /// fires.
  /// </summary>
  float welcomeBackTimer = -1;
  bool showUserInput = true;
  bool speakingToFile = false;
  Touch touch = new Touch();
  Rect windowRect = new Rect();
  Vector2 scrollPosition = new Vector2();
  Texture aboutTexture;
  Texture infoTexture;
  Texture infoDownTexture;
  Texture cornerTexture;

  GameObject mainCamera;
  GameObject backGround;
  GameObject foreGround;
  MeshRenderer meshRenderer;

  /// <summary>
  /// Value of "savedFirstRun" before Start overwrites it with 1, so it is 0 only on the first
  /// launch after install. It gates the pause kill and location lookup.
  /// </summary>
  int firstRun = 0;

  public bool turnToIdleMode = false;
  int speechStatement = 0;
  bool stopSpeecher = false;
  List<ChatMessage> chatArray;
  TrackedBundleVersion version;
  int blendShapeCount = 0;
  public SkinnedMeshRenderer skinnedMeshRenderer;
  Mesh skinnedMesh;
  public Transform rootBone;
  public Transform headBone;
  bool boneToZero = false;
  /// <summary>
  /// Countdown consumed by LateUpdate after setAnimation arms it. MiddleFrames splits the count
  /// into two phases.
  /// </summary>
  int frames = 0;
  int MiddleFrames = 0;
  string bone;
  float xspeed;
  float yspeed;
  float zspeed;

  bool stopCurrentSpeech = false;
  internal Transform[] bones;
  public Quaternion baseRotation;

  /// <summary>
  /// Divisor used by moveBones2Zero: each step moves an angle 1/24 of the way toward zero. It also
  /// seeds moveToZeroIterator.
  /// </summary>
  float moveToZeroLength = 24;
  int moveToZeroIterator = 24;
  bool bonefinished = true;

  Transform playerBoneToMove;
  Transform camera1st;
  Transform mySpineBone;
  Transform myCamera;
  bool VersionConsistent = true;

  [SerializeField]
  private SkinnedMeshRenderer reference;
  bool EmotionFinished = true;
  bool listeningEmotion = false;
  /// <summary>
  /// First frame index the current sequence starts from; only nonzero for "Idle", which begins at a
  /// random offset.
  /// </summary>
  int playEmoSeqStartVal = 0;

  IList<Transform> sortedSourceBones;
  IList<Transform> sortedTargetBones;
  List<List<float>> animationList;
  /// <summary>
  /// Frame position of the running playEmoSeq loop. It advances only while that loop is the latest
  /// run.
  /// </summary>
  int playEmoSeqIterator = 0;
  /// <summary>
  /// Generation counter. Each playEmoSeq call increments it and keeps its own copy, so an older
  /// loop sees a mismatch, stops, and does not restart Idle itself.
  /// </summary>
  int playEmoSeqRun = 0;
  /// <summary>
  /// Snapshot taken by saveFaceState and keyed by the source bone's ToString(). Each value is
  /// [world euler rotation, world position], and setBonesRotation2Zero reads it back.
  /// </summary>
  Dictionary<string, List<Vector3>> savedFaceState;
  Dictionary<string, List<List<float>>> AllEmosFiles;
  /// <summary>
  /// Download in progress for each emotion name. readEmosCSV uses it so that repeated requests for
  /// a missing CSV do not start a second download while the first is busy.
  /// </summary>
  Dictionary<string, WebClient> emosDownloads = new Dictionary<string, WebClient>();
  TouchScreenKeyboard keyboard;
  /// <summary>
  /// Instance of the Android TTS plugin, created once in Start. It is used for getProvider,
  /// talkToFile and getStatus.
  /// </summary>
  AndroidJavaObject TTSObject;
  AndroidJavaObject TTSactivityContext;
  bool TTSStatus = false;

  string AudioPath = string.Empty;
  bool stopAnim = false;

  public SkinnedMeshRenderer Reference
  {
    get { return reference; }
    set { reference = value; }
  }

  /// <summary>
  /// Runs the one-second "silence-1sec" resource through SpeecherRT's buffer and play steps, then
  /// waits 0.1 s. Every playback path starts it when it finishes.
  /// </summary>
  IEnumerator PlaySilence()
  {
    AudioClip silence = Resources.Load("silence-1sec", typeof(AudioClip)) as AudioClip; 
    audio.clip = silence;

    yield return StartCoroutine(speecherRTScript.SetSourceAndBuffering(audio));
    if (speecherRTScript.BufferReady)
    {
      yield return StartCoroutine(speecherRTScript.Play());
      yield return new WaitForSeconds(0.1f);
    }
  }

  /// <summary>
  /// Speaks a reply in two phases. First, each non-"emo" entry is synthesised by the plugin into a
  /// temporary WAV, loaded into a clip, and deleted, all before anything plays. Second, the entries
  /// are walked in order: clips play to the end, and "emo" entries start playEmoSeq0 without
  /// waiting, so an expression overlaps the next clip. files and types are parallel lists.
  /// </summary>
  IEnumerator PlaySoundFromFileArray(List<string> files, List<string> types)
  {
    stopAudioArray = false;
    Handheld.StartActivityIndicator();
    int emCount = 0;
    List<AudioClip> audioClips = new List<AudioClip>();
    int clipIndex = 0;

    for (var i = 0; i < files.Count; i++)
    {

      if (types[i] != "emo")
      {
        // Random.Range with int bounds excludes the upper bound, so the file name number is 0 to
        // 4999. The file is deleted once loaded.
        int fileNumber = UnityEngine.Random.Range(0, 5000);
        string fname = Application.persistentDataPath + "/test" + fileNumber.ToString() + ".wav";
        TTSObject.Call("talkToFile", files[i], fname, 0.9f);

        speakingToFile = true;

        string status = "default";

        // Polls the plugin every 0.1 s. The loop exits only once the status string contains "done"
        // in any letter case.
        while (true)
        {
          if (TTSObject != null)
          {
            status = TTSObject.Call<string>("getStatus");
            if (status.ToLower().Contains("done"))
              break;
          }
          yield return new WaitForSeconds(0.1f);
        }
        TTSStatus = false;

        WWW www = new WWW("file:///" + fname);
        yield return www;

        // A load error shows a message, adds the error text to the chat, and abandons the whole
        // answer. Clips already synthesised are never played.
        if (www.error != null)
        {

          boardScript.ShowMessage("Oops.. I lost my voice..");
          www.Dispose();
          AddChatMessage(www.error, "laura");
          yield break;
        }
        audioClips.Add(www.GetAudioClip(false, false, AudioType.WAV));
        File.Delete(fname);
        www.Dispose();
        clipIndex++;
      }
      

    }
    // Clips are stored densely, with no slot for "emo" entries. For example, types [en, emo, en]
    // give clips 0 and 1, and the emo entry consumes no index.
    clipIndex = 0;

    Handheld.StopActivityIndicator();
    for (var i = 0; i < files.Count; i++)
    {
      if (stopAudioArray) yield break;
      if (types[i] != "emo")
      {
        if (audioClips[clipIndex])
        {
          audio.clip = audioClips[clipIndex];
          yield return StartCoroutine(speecherRTScript.SetSourceAndBuffering(audio));
          // Waits half a second after buffering before checking BufferReady. A clip that is still
          // not ready is skipped.
          yield return new WaitForSeconds(0.5f);
          if (speecherRTScript.BufferReady && !audio.isPlaying)
          {
            yield return StartCoroutine(speecherRTScript.Play());
            while (audio.isPlaying) yield return null;
          }
          clipIndex++;
        }
      }
      else
      {
        emCount++;
        XmlDocument emotion = new XmlDocument();
        // Wraps a marker such as emo type="Wink" duration="" vol="" into a self-closing element so
        // its attributes can be read. AskBot always writes all three attributes, with "" for any
        // that were missing.
        emotion.LoadXml(String.Format("<{0}/>", files[i]));
        XmlElement root = emotion.DocumentElement;
        string emoType = String.Empty;
        string emoVol = String.Empty;
        string duration = String.Empty;
        if (root.Attributes["type"] != null)
        {
          emoType = root.Attributes["type"].Value;
        }
        if (root.Attributes["vol"] != null)
        {
          emoVol = root.Attributes["vol"].Value;
        }
        if (root.Attributes["duration"] != null)
        {
          duration = root.Attributes["duration"].Value;
        }
        // Both empty plays at volume 100 with natural timing, and a volume alone keeps natural
        // timing. A duration without a volume matches no branch, so no expression starts.
        if (emoVol == String.Empty && duration == String.Empty)
        {
          StartCoroutine(playEmoSeq0(emoType, "100", "-1.0"));
        }
        else if (emoVol != String.Empty && duration == String.Empty)
        {
          StartCoroutine(playEmoSeq0(emoType, emoVol, "-1.0"));
        }
        else if (emoVol != String.Empty && duration != String.Empty)
        {
          StartCoroutine(playEmoSeq0(emoType, emoVol, duration));
        }
      }
    }
    // Cleanup after the last part: play silence, empty the caller's list, and clear both flags.
    StartCoroutine(PlaySilence());
    files.Clear();
    stopAudioArray = false;
    sendingToBotService = false;
    // Idle is restarted here only when the answer had no expression, because playEmoSeq0 restarts
    // Idle itself when it ends.
    if (emCount == 0) StartCoroutine(playEmoSeq("Idle", "100", "-1.0"));
  }


  /// <summary>
  /// Single-file form of the above. The caller has already sent talkToFile for this path. This
  /// method waits for "done", loads and deletes the WAV, plays it, and clears speakingToFile only
  /// once playback has begun.
  /// </summary>
  IEnumerator PlaySoundFromFile(string file)
  {
    speakingToFile = true;
    string status = "default";
    while (true)
    {
      if (TTSObject != null)
      {
        status = TTSObject.Call<string>("getStatus");
        if (status.ToLower().Contains("done"))
          break;
      }
      yield return new WaitForSeconds(0.1f);
    }
    TTSStatus = false;
    WWW www = new WWW("file:///" + file);
    yield return www;

    if (www.error != null)
    {
      boardScript.ShowMessage("Oops.. I lost my voice..");
      www.Dispose();
    }
    else
    {
      audio.clip = www.GetAudioClip(false, false, AudioType.WAV);
      File.Delete(file);

      yield return StartCoroutine(speecherRTScript.SetSourceAndBuffering(audio));
      yield return new WaitForSeconds(0.5f);
      if (speecherRTScript.BufferReady)
      {
        yield return StartCoroutine(speecherRTScript.Play());
        speakingToFile = false;
        while (audio.isPlaying) yield return null;
      }
      www.Dispose();
    }
    StartCoroutine(PlaySilence());
    stopAudioArray = false;
    sendingToBotService = false;
  }

  /// <summary>
  /// Fetches the emos/files.txt index with a synchronous request, so the calling frame waits for
  /// it. It then starts an async download for each listed name that resolves inside
  /// persistentDataPath and is not already on disk.
  /// </summary>
  void readAllEmosFilesIntoDictionary()
  {
    Debug.Log("read all emos");
    Handheld.StartActivityIndicator();
    StreamReader reader = new StreamReader(WebRequest.Create(globalScript.wsUrl + "emos/files.txt").GetResponse().GetResponseStream());
    Handheld.StopActivityIndicator();

    string sLine = "";
    while ((sLine = reader.ReadLine()) != null)
    {
      WebClient wc = new WebClient();
      // A new WebClient is made for every line, including lines that are skipped. Downloads run
      // without completion tracking.
      if (IsInsideFolder(Application.persistentDataPath, sLine) && !File.Exists(Application.persistentDataPath + "/" + sLine))
      {
        wc.DownloadFileAsync(new System.Uri(globalScript.wsUrl + "emos/" + sLine), Application.persistentDataPath + "/" + sLine);
      }
    }
    reader.Close();
  }

  public bool SendingToBotService()
  {
    return sendingToBotService;
  }

  /// <summary>
  /// true hides the info board and moves the camera and background to one fixed pair of positions;
  /// false shows the board and restores the other pair. Update turns idle on after 120 s without a
  /// touch and off on the next touch.
  /// </summary>
  void runIdleMode(bool status)
  {
    Debug.Log("run idle mode");
    turnToIdleMode = status;
    if (turnToIdleMode)
    {
      boardScript.showIT = false;
      mainCamera.transform.position = new Vector3(1.25f, 5.15f, 54.79f);
      backGround.transform.position = new Vector3(1.04f, -4.75f, -15.61f);
    }
    else
    {
      boardScript.showIT = true;
      mainCamera.transform.position = new Vector3(1.25f, 6.4f, 85.79f);
      backGround.transform.position = new Vector3(1.04f, -3.5f, -15.61f);
    }
  }

  /// <summary>
  /// Caches scene objects and sibling components before Start runs. Start, LateUpdate and every
  /// coroutine assume these lookups succeeded.
  /// </summary>
  void Awake()
  {
    Application.targetFrameRate = 24;
    Debug.Log("awake");
    skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
    skinnedMesh = GetComponent<SkinnedMeshRenderer>().sharedMesh;
    bones = GetComponent<SkinnedMeshRenderer>().bones;
    // Replaces any serialized reference with this object's own renderer. As a result, Start builds
    // the source and target bone lists from the same bones array.
    reference = GetComponent<SkinnedMeshRenderer>();
    mainCamera = GameObject.Find("Main Camera");
    backGround = GameObject.Find("Background");
    foreGround = GameObject.Find("Foreground");
    meshRenderer = backGround.GetComponent<MeshRenderer>();

    speecherScript = GetComponent<Speecher>();
    speecherRTScript = GetComponent<SpeecherRT>();
    globalScript = GetComponent<Global>();
    boardScript = GetComponent<InfoBoard>();
    recognScript = GetComponent<SpeechRecognition>();
    aboutTexture = Resources.Load("caldelor") as Texture;
    infoTexture = Resources.Load("info") as Texture;
    infoDownTexture = Resources.Load("info_down") as Texture;

    cornerTexture = Resources.Load("corner") as Texture;

  }

  /// <summary>
  /// Starts a download of img/&lt;image&gt; into persistentDataPath, but only when the name stays
  /// inside that folder. The empty handlers mean completion and errors are not observed.
  /// </summary>
  public void DownloadImage(string image)
  {
    Debug.Log("download image");

    WebClient wc = new WebClient();
    wc.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");
    wc.DownloadFileCompleted += delegate(System.Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
    {
      return;
    };
    wc.DownloadProgressChanged += delegate(System.Object sender, System.Net.DownloadProgressChangedEventArgs e)
    {
      return;
    };
    if (IsInsideFolder(Application.persistentDataPath, image))
    {
      wc.DownloadFileAsync(new System.Uri(globalScript.wsUrl + "img/" + image), Application.persistentDataPath + "/" + image);
    }

  }

  /// <summary>
  /// Guards every path built from server or CSV names. Both paths are resolved with GetFullPath,
  /// and the root gets a trailing separator so that a sibling such as "/d/app2" does not pass as
  /// inside "/d/app". For example, folder "/d/app" with name "a/b.csv" gives "/d/app/a/b.csv"
  /// (true), while "../x.csv" resolves to "/d/x.csv" (false).
  /// </summary>
  private static bool IsInsideFolder(string folder, string name)
  {
    try
    {
      // Any exception from GetFullPath, such as invalid path characters, lands in the catch and
      // counts as outside.
      string root = Path.GetFullPath(folder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
      string full = Path.GetFullPath(folder + "/" + name);
      return full.StartsWith(root, StringComparison.Ordinal);
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Loads a background image into the shared BGRtexture. A cached copy in persistentDataPath is
  /// used when present; otherwise the image comes from the service's img/ folder.
  /// </summary>
  IEnumerator loadTexture(string url)
  {
    Debug.Log("load texture");
    Handheld.StartActivityIndicator();
    bool fileExists = false;
    bool localPath = IsInsideFolder(Application.persistentDataPath, url);

    WWW www;
    // The cache is only read for names that resolve inside persistentDataPath. Other names always
    // go to the network and are never written to disk.
    if (localPath && File.Exists(Application.persistentDataPath + "/" + url))
    {
      fileExists = true;
      www = new WWW("file:///" + Application.persistentDataPath + "/" + url);
    }
    else
    {
      www = new WWW(globalScript.wsUrl + "img/" + url);
    }

    yield return www;
    Handheld.StopActivityIndicator();
    while (!www.isDone)
      yield return null;
    if (www.error == null)
    {
      www.LoadImageIntoTexture(BGRtexture);

      // Unity leaves an 8x8 placeholder when the data cannot be decoded as an image. The texture
      // is applied and cached only when neither side is 8.
      if (BGRtexture.width != 8 && BGRtexture.height != 8)
      {
        backGround.renderer.material.mainTexture = BGRtexture;
        // Only an image that was downloaded, not one read from the cache, is written back,
        // re-encoded as JPG under its requested name.
        if (!fileExists && localPath)
        {
          byte[] bytes = BGRtexture.EncodeToJPG();
          File.WriteAllBytes(Application.persistentDataPath + "/" + url, bytes);
        }
      }
    }
    www.Dispose();
  }

  /// <summary>
  /// The order of steps matters. The sorted bone lists must exist before saveFaceState, and
  /// animationList must be created before the first playEmoSeq("Idle") calls readEmosCSV.
  /// </summary>
  void Start()
  {
    Debug.Log("start");
    Screen.sleepTimeout = SleepTimeout.NeverSleep;

    BGRtexture = new Texture2D(1600, 1395, TextureFormat.RGB24, false);

    // Builds the paired bone lists. If the counts differ, they stay null, and every bone method
    // then does nothing.
    if (reference != null)
      CreateSortedBones(reference.bones, GetComponent<SkinnedMeshRenderer>().bones);

    AndroidJavaClass playerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
    AndroidJavaObject jo = playerClass.GetStatic<AndroidJavaObject>("currentActivity");
    AndroidJavaObject pm = jo.Call<AndroidJavaObject>("getPackageManager");
    // Reads the installed package's versionCode and compares it with PlayerPrefs
    // "PrevVersionCode". On a mismatch, including a first install where GetInt returns 0,
    // VersionConsistent becomes false for this session and OnApplicationPause will end the
    // process.
    AndroidJavaObject appInfo = pm.Call<AndroidJavaObject>("getPackageInfo", "com.caldelor.laura", 0);

    int fileNumber = UnityEngine.Random.Range(0, 5000);
    string fname = Application.persistentDataPath + "/test" + fileNumber.ToString() + ".mp3";
    AudioPath = fname;

    // Creates the TTS plugin object once and gives it the current Android activity as its context.
    if (TTSObject == null)
    {
      using (AndroidJavaClass activityClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
      {
        TTSactivityContext = activityClass.GetStatic<AndroidJavaObject>("currentActivity");
      }

      using (AndroidJavaClass pluginClass = new AndroidJavaClass("com.caldelor.laura.TTSActivity"))
      {
        if (pluginClass != null)
        {
          TTSObject = pluginClass.CallStatic<AndroidJavaObject>("instance");
          TTSObject.Call("setContext", TTSactivityContext);
        }
      }
    }

    if (appInfo != null)
    {
      int versionCode = appInfo.Get<int>("versionCode");

      int prevVersionCode = PlayerPrefs.GetInt("PrevVersionCode");
      if (versionCode != prevVersionCode)
      {
        VersionConsistent = false;
        PlayerPrefs.SetInt("PrevVersionCode", versionCode);
      }
    }

    // The value is read before 1 is stored, so only the first launch sees 0.
    firstRun = PlayerPrefs.GetInt("savedFirstRun");
    PlayerPrefs.SetInt("savedFirstRun", 1);
    version = new TrackedBundleVersion();
    chatArray = new List<ChatMessage>();
    if (PlayerPrefs.HasKey("ChatUserID"))
    {
      chatUserId = PlayerPrefs.GetString("ChatUserID");
    }
    if (Input.location.isEnabledByUser)
    {
    }
    animationList = new List<List<float>>();
    AllEmosFiles = new Dictionary<string, List<List<float>>>();
    saveFaceState();
    StartCoroutine(playEmoSeq("Idle", "100", "-1.0"));
  }

  /// <summary>
  /// Pairs bones of two skeletons by hierarchy order. Bones whose parent is not in the source list
  /// are roots, and each root is paired with the target bone at the same array index. Each list is
  /// then expanded breadth-first on its own, so later index pairing holds only if both hierarchies
  /// have the same shape.
  /// </summary>
  private void CreateSortedBones(IList<Transform> sourceBones, IList<Transform> targetBones)
  {
    Debug.Log("create sorted bones");
    if (sourceBones.Count == targetBones.Count)
    {
      int count = sourceBones.Count;
      sortedSourceBones = new List<Transform>(count);
      sortedTargetBones = new List<Transform>(count);

      // first find all root bones.
      for (int i = 0; i < count; ++i)
      {
        Transform source = sourceBones[i];
        // A bone whose parent is null or lies outside the array counts as a root.
        if (!sourceBones.Contains(source.parent))
        {
          sortedSourceBones.Add(sourceBones[i]);
          sortedTargetBones.Add(targetBones[i]);

        }
      }
      ExpandBoneTree(sortedSourceBones);
      ExpandBoneTree(sortedTargetBones);
    }
  }

  /// <summary>
  /// Breadth-first expansion in place. index marks where the unvisited level starts, and count
  /// records where it ends before children are appended. For example, [R] becomes [R,A,B] after one
  /// pass and then gains the children of A and B. The loop ends when a level adds nothing. Every
  /// child transform is added, including ones not in the renderer's bones array.
  /// </summary>
  private void ExpandBoneTree(IList<Transform> bones)
  {
    Debug.Log("expand bone tree");
    int index = 0;
    while (index < bones.Count)
    {
      int count = bones.Count;
      for (int i = index; i < count; ++i)
      {
        foreach (Transform child in bones[i])
        {
          bones.Add(child);
        }
      }
      // The next pass visits only the children appended by this pass.
      index = count;
    }
  }

  /// <summary>
  /// Matching is a case-insensitive substring test on Transform.ToString(), so "Head" also matches
  /// "Head 1". Each matching source bone gets the paired target's current world angles plus the
  /// given offsets.
  /// </summary>
  public void moveBone(string bone, float xspeed, float yspeed, float zspeed)
  {
    Debug.Log("move bone");
    if (sortedSourceBones != null && sortedTargetBones != null)
    {
      for (int i = 0; i < sortedSourceBones.Count; i++)
      {
        Transform sourceBone = sortedSourceBones[i];
        Transform targetBone = sortedTargetBones[i];
        Vector3 boneRot = targetBone.transform.rotation.eulerAngles;
        if (sortedSourceBones[i].ToString().ToLower().Contains(bone.ToLower()))
        {
          sourceBone.rotation = Quaternion.Euler(boneRot.x + xspeed, boneRot.y + yspeed, boneRot.z + zspeed);
        }
      }
    }
  }
  /// <summary>
  /// Same matching as moveBone, but sets absolute world angles and ignores the current pose.
  /// </summary>
  public void moveBones0(string bone, float xspeed, float yspeed, float zspeed)
  {
    Debug.Log("move bones 0");
    if (sortedSourceBones != null && sortedTargetBones != null)
    {
      for (int i = 0; i < sortedSourceBones.Count; i++)
      {
        Transform sourceBone = sortedSourceBones[i];
        Transform targetBone = sortedTargetBones[i];
        Vector3 boneRot = targetBone.transform.rotation.eulerAngles;
        if (sortedSourceBones[i].ToString().ToLower().Contains(bone.ToLower()))
        {
          sourceBone.rotation = Quaternion.Euler(xspeed, yspeed, zspeed);
        }
      }
    }
  }

  /// <summary>
  /// Applies two bone rotations from one CSV frame; the emotion players pass "Jaw" and "Head 1". x
  /// gets 355 added, so x=10 becomes 365, which Quaternion.Euler treats the same as 5. If one bone
  /// matches both names, the second assignment wins.
  /// </summary>
  public void moveBones1(string bone, string bone2, float xspeed, float yspeed, float zspeed, float xspeed2, float yspeed2, float zspeed2)
  {
    Debug.Log("move bones 1");
    if (sortedSourceBones != null && sortedTargetBones != null)
    {
      for (int i = 0; i < sortedSourceBones.Count; i++)
      {
        Transform sourceBone = sortedSourceBones[i];
        Transform targetBone = sortedTargetBones[i];
        Vector3 boneRot = targetBone.transform.rotation.eulerAngles;
        if (sortedSourceBones[i].ToString().ToLower().Contains(bone.ToLower()))
        {
          sourceBone.rotation = Quaternion.Euler(xspeed + 355, yspeed, zspeed);
        }
        if (sortedSourceBones[i].ToString().ToLower().Contains(bone2.ToLower()))
        {
          sourceBone.rotation = Quaternion.Euler(xspeed2 + 355, yspeed2, zspeed2);
        }
      }
    }
  }

  /// <summary>
  /// Records each target bone's world rotation and position under the source bone's name.
  /// Dictionary.Add rejects a repeated key, so bone names must be unique. With null lists the
  /// dictionary stays empty.
  /// </summary>
  void saveFaceState()
  {
    Debug.Log("move bones 1");
    savedFaceState = new Dictionary<string, List<Vector3>>();
    if (sortedSourceBones != null && sortedTargetBones != null)
    {
      for (int i = 0; i < sortedSourceBones.Count; i++)
      {
        Transform sourceBone = sortedSourceBones[i];
        Transform targetBone = sortedTargetBones[i];
        Vector3 boneRot = targetBone.transform.rotation.eulerAngles;
        Vector3 bonePos = targetBone.transform.position;
        List<Vector3> v = new List<Vector3>();
        v.Add(boneRot);
        v.Add(bonePos);
        savedFaceState.Add(sortedSourceBones[i].ToString(), v);

      }
    }
  }

  /// <summary>
  /// Restores the saveFaceState snapshot onto each source bone, copies it to the paired target, and
  /// zeroes blend shapes 0 to 10. The lookup throws if the bone list changed after the snapshot. It
  /// is called whenever speech is stopped or reset.
  /// </summary>
  public void setBonesRotation2Zero()
  {
    Debug.Log("move bones 1");
    if (sortedSourceBones != null && sortedTargetBones != null)
    {
      for (int i = 0; i < sortedSourceBones.Count; i++)
      {
        Transform sourceBone = sortedSourceBones[i];
        Transform targetBone = sortedTargetBones[i];
        Vector3 boneRot = targetBone.transform.rotation.eulerAngles;
        Vector3 bonePos = targetBone.transform.position;

        List<Vector3> v = savedFaceState[sortedSourceBones[i].ToString()];

        sourceBone.rotation = Quaternion.Euler(v[0].x, v[0].y, v[0].z);
        sourceBone.position = new Vector3(v[1].x, v[1].y, v[1].z);

        // Copies the transform into the target as well, so both skeletons end in the saved pose.
        targetBone.position = sourceBone.position;
        targetBone.rotation = sourceBone.rotation;
        targetBone.localScale = sourceBone.localScale;
      }
      skinnedMeshRenderer.SetBlendShapeWeight(0, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(1, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(2, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(3, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(4, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(5, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(6, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(7, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(8, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(9, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(10, 0);

    }
  }


  /// <summary>
  /// Rate-based turn: the offset is speed times Time.deltaTime. At 24 fps, a speed of 30 adds 1.25
  /// degrees per call. Every paired bone, matched or not, then has its source transform copied onto
  /// its target.
  /// </summary>
  public void moveBones(string bone, float xspeed, float yspeed, float zspeed)
  {
    Debug.Log("move bones");
    if (sortedSourceBones != null && sortedTargetBones != null)
    {
      for (int i = 0; i < sortedSourceBones.Count; i++)
      {
        Transform sourceBone = sortedSourceBones[i];
        Transform targetBone = sortedTargetBones[i];
        Vector3 boneRot = targetBone.transform.rotation.eulerAngles;
        if (sortedSourceBones[i].ToString().ToLower().Contains(bone.ToLower()))
        {
          sourceBone.rotation = Quaternion.Euler(boneRot.x + (Time.deltaTime * xspeed), boneRot.y + (Time.deltaTime * yspeed), boneRot.z + (Time.deltaTime * zspeed));
        }
        targetBone.position = sourceBone.position;
        targetBone.rotation = sourceBone.rotation;
        targetBone.localScale = sourceBone.localScale;
      }
    }
  }

  /// <summary>
  /// Eases neck bones toward zero rotation, one bone every 0.04 s. Each axis moves
  /// 1/moveToZeroLength of the way along the shorter direction: 30 degrees steps by -1.25, and 350
  /// degrees steps by +10/24, about 0.42, toward 360. Bones whose angles are all zero are skipped.
  /// </summary>
  IEnumerator moveBones2Zero()
  {
    Debug.Log("move bones 2 zero");
    if (sortedSourceBones != null && sortedTargetBones != null)
    {
      for (int i = 0; i < sortedSourceBones.Count; i++)
      {
        Transform sourceBone = sortedSourceBones[i];
        Transform targetBone = sortedTargetBones[i];
        Vector3 rot = targetBone.transform.rotation.eulerAngles;

        if (rot.x > 0 || rot.y > 0 || rot.z > 0)
        {
          if ((sortedSourceBones[i].ToString().ToLower().Contains("neck")))
          {
            float xspeed = 0;
            float yspeed = 0;
            float zspeed = 0;
            if (rot.x > 0)
            {
              // Euler angles come back in 0 to 360. Values above 180 are treated as negative, so
              // they move up toward 360 rather than down through 180.
              if (rot.x > 180)
              {
                xspeed = (360 - rot.x) / moveToZeroLength;
              }
              else
              {
                xspeed = (rot.x / moveToZeroLength) * -1;
              }
            }
            if (rot.y > 0)
            {
              if (rot.y > 180)
              {
                yspeed = (360 - rot.y) / moveToZeroLength;
              }
              else
              {
                yspeed = (rot.y / moveToZeroLength) * -1;
              }
            }
            if (rot.z > 0)
            {
              if (rot.z > 180)
              {
                zspeed = (360 - rot.z) / moveToZeroLength;
              }
              else
              {
                zspeed = (rot.z / moveToZeroLength) * -1;
              }
            }

            if ((sortedSourceBones[i].ToString().ToLower().Contains("jaw")))
            {
              sourceBone.rotation = Quaternion.Euler(rot.x + xspeed, 0, 0);
            }
            sourceBone.rotation = Quaternion.Euler(rot.x + xspeed, rot.y + yspeed, rot.z + zspeed);
            yield return new WaitForSeconds(0.04f);//frames per second

          }
        }

      }
    }
    yield return new WaitForSeconds(0.04f);//frames per second
    // Only when LateUpdate has counted moveToZeroIterator down to 0 does this clear boneToZero and
    // bonefinished.
    if (moveToZeroIterator == 0)
    {
      boneToZero = false;
      bonefinished = false;
    }
  }

  /// <summary>
  /// Returns the current weight of blend shape index val.
  /// </summary>
  public float getMesh(int val)
  {
    return skinnedMeshRenderer.GetBlendShapeWeight(val);
  }

  /// <summary>
  /// LateUpdate runs after coroutines resume in the frame. So while audio plays, these zeros
  /// override any weights an emotion sequence set this frame.
  /// </summary>
  public void LateUpdate()
  {

    if (audio.isPlaying)
    {
      skinnedMeshRenderer.SetBlendShapeWeight(0, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(1, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(2, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(3, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(4, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(5, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(6, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(7, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(8, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(9, 0);
      skinnedMeshRenderer.SetBlendShapeWeight(10, 0);

    }
    else
    {
      // Counts moveToZeroIterator down by one per silent frame. Setting bonefinished here keeps
      // the frames countdown below from running during the return to zero.
      if (boneToZero)
      {
        if (moveToZeroIterator >= 0)
        {
          Debug.Log("move bones 2 zero");
          moveToZeroIterator--;

          bonefinished = true;
        }
      }

      // The countdown armed by setAnimation decrements once per frame in both halves, above and at
      // or below MiddleFrames. It marks the animation finished only when it reaches 0.
      if (frames > MiddleFrames && !bonefinished)
      {
        frames--;
      }
      else if (frames > 0 && frames <= MiddleFrames && !bonefinished)
      {
        frames--;
      }
      else
      {
        if (frames == 0)
          bonefinished = true;
      }
    }


  }

  /// <summary>
  /// Clears blend shapes 0 to 7, sets a single index to the given amount, and yields once.
  /// </summary>
  public IEnumerator playEmo(int emotion, int amount)
  {
    Debug.Log("playemos");
    skinnedMeshRenderer.SetBlendShapeWeight(0, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(1, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(2, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(3, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(4, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(5, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(6, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(7, 0);

    skinnedMeshRenderer.SetBlendShapeWeight(emotion, amount);
    yield return new WaitForSeconds(0);
  }

  /// <summary>
  /// Fades the face over 12 steps of 0.04 s. Step i divides every weight by i+1, so the divisors
  /// accumulate as a factorial: 100 becomes 100, 50, 16.7, 4.2, and so on, which is effectively
  /// zero well before the end. The inner test limits it to shapes 0 to 10.
  /// </summary>
  public IEnumerator playEmoSeq2Zero()
  {
    Debug.Log("playemo2Zero");
    for (int i = 0; i < 12; i++)
    {
      int emoCount = 0;
      for (int j = 1; j < 13; j++)//without first column and not process jaw\head positions
      {
        if (j <= 11)//skip columns 12 and 13 that cause eyebrows to move
        {
          float val = skinnedMeshRenderer.GetBlendShapeWeight(emoCount) / (i + 1);
          skinnedMeshRenderer.SetBlendShapeWeight(emoCount, val);
          emoCount++;
        }
      }
      yield return new WaitForSeconds(0.04f);//frames per second
    }
    yield return new WaitForSeconds(0);
  }
  /// <summary>
  /// One-shot expression player. It is not tied to playEmoSeqRun, so nothing cancels it. While it
  /// runs, EmotionFinished is false, and the Idle loop advances without applying frames. Each CSV
  /// row is laid out as: column 0 a timestamp, columns 1 to 11 blend shapes 0 to 10 scaled by
  /// vol/100, and columns 12 to 17 the Jaw and Head 1 angles.
  /// </summary>
  public IEnumerator playEmoSeq0(string anim, string vol = "100", string duration = "-1.0")
  {
    // "listening" is ignored here, so the keyboard handler in guiStuff only toggles its flag.
    if (anim == "listening")
      yield break;
    
    playEmoSeqIterator = 0;
    animationList.Clear();
    
    Debug.Log("playing emos");
    int status = 200;
    skinnedMeshRenderer.SetBlendShapeWeight(0, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(1, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(2, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(3, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(4, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(5, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(6, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(7, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(8, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(9, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(10, 0);
    List<List<float>> anims = readEmosCSV(anim, status);

    if (status == 200)
    {
      EmotionFinished = false;
      float prevTime = 0;
      playEmoSeqStartVal = 0;
      if (anim == "Idle")
      {
        int values = 500;
        int rnd = UnityEngine.Random.Range(0, 6);
        playEmoSeqStartVal = rnd * values;
        // The Idle offset is 0, 500, ..., 2500 rows. Any offset past the end falls back to 0; for
        // example, a 1800-row file with rnd 4 gives 2000, which resets to 0. prevTime starts at
        // the preceding row's timestamp, so the first wait is a single frame gap.
        if (playEmoSeqStartVal > animationList.Count) playEmoSeqStartVal = 0;
        if (playEmoSeqStartVal > 0)
        {
          prevTime = animationList[playEmoSeqStartVal-1][0];
        }
      }
      for (int it = playEmoSeqStartVal; it < anims.Count; it++)
      {
        List<float> frame = anims[it];
        int emoCount = 0;


        for (int j = 1; j < 13; j++)//without first column and not process jaw\head positions
        {
          if (j <= 11)//skip columns 12 and 13 that cause eyebrows to move
          {
            float p = (float.Parse(vol, CultureInfo.InvariantCulture) / 100);
            skinnedMeshRenderer.SetBlendShapeWeight(emoCount, frame[j] * p);
            emoCount++;
          }
          else
          {
            // Reached when j is 12. It passes columns 12 to 17 as the Jaw and Head 1 angles, so
            // every row needs at least 18 columns.
            moveBones1("Jaw", "Head 1", frame[j], frame[j + 1], frame[j + 2], frame[j + 3], frame[j + 4], frame[j + 5]);
          }
          // Once audio is playing, the remaining columns of this row are skipped. The row's wait
          // still happens.
          if (audio.isPlaying)
            break;
        }

        // "-1.0" keeps the CSV's own timing by waiting the difference between consecutive
        // timestamps.
        if (duration == "-1.0")
        {
          yield return new WaitForSeconds(frame[0] - prevTime);
          prevTime = frame[0];
        }
        else{
          // The stretched wait works out to exactly frameInterval = duration / rowCount for every
          // row, whatever the recorded gap. For example, 264 rows with duration "5" wait about
          // 0.019 s each.
          float frameInterval = (float)(1.0 / ((float)anims.Count / float.Parse(duration, CultureInfo.InvariantCulture)));           
          float ratio = frameInterval / (frame[0] - prevTime);
          yield return new WaitForSeconds((frame[0] - prevTime) * ratio);
          prevTime = frame[0];
        }
      }

      // Frees the Idle loop to apply frames again. Idle restarts only if no audio is playing.
      EmotionFinished = true;

      if (!audio.isPlaying)
        StartCoroutine(playEmoSeq("Idle","100","-1.0"));
    }
    anims.Clear();
  }
  /// <summary>
  /// Cancellable looping player used for "Idle". The value of run is compared with playEmoSeqRun on
  /// every step, so starting another playEmoSeq ends this one without it restarting Idle. When the
  /// sequence completes with no audio playing, it starts Idle again.
  /// </summary>
  public IEnumerator playEmoSeq(string anim, string vol = "100", string duration = "-1.0")
  {
    Debug.Log("playing emos");
    int run = ++playEmoSeqRun;
    int status = 200;
    skinnedMeshRenderer.SetBlendShapeWeight(0, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(1, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(2, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(3, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(4, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(5, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(6, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(7, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(8, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(9, 0);
    skinnedMeshRenderer.SetBlendShapeWeight(10, 0);
    // The return value is ignored; the loop below reads the rows that readEmosCSV also put into
    // animationList. If the CSV is not on disk yet, the list is empty and the loop body never
    // runs.
    readEmosCSV(anim, status);

    if (status == 200)
    {
      float prevTime = 0;
      playEmoSeqStartVal = 0;
      if (anim == "Idle")
      {
        int values =500;
        int rnd = UnityEngine.Random.Range(0, 6);
        playEmoSeqStartVal = rnd * values;
        if (playEmoSeqStartVal > animationList.Count) playEmoSeqStartVal = 0;
        if (playEmoSeqStartVal > 0)
        {
          prevTime = animationList[playEmoSeqStartVal - 1][0];
        }
      }
      playEmoSeqIterator = playEmoSeqStartVal;
      while (playEmoSeqIterator < animationList.Count && run == playEmoSeqRun)
      {
        List<float> frame = animationList[playEmoSeqIterator];
        int emoCount = 0;
        // While an emotion from playEmoSeq0 is running, rows are skipped without being applied or
        // waited on. The iterator still advances.
        if (EmotionFinished)
        {
          for (int j = 1; j < 13; j++)//without first column and not process jaw\head positions
          {
            if (j <= 11)//skip columns 12 and 13 that cause eyebrows to move
            {
              float p = (float.Parse(vol, CultureInfo.InvariantCulture) / 100);
              skinnedMeshRenderer.SetBlendShapeWeight(emoCount, frame[j] * p);
              emoCount++;
            }
            else
            {
              moveBones1("Jaw", "Head 1", frame[j], frame[j + 1], frame[j + 2], frame[j + 3], frame[j + 4], frame[j + 5]);
            }
            if (audio.isPlaying)
              break;
          }
          if (duration == "-1.0")
          {
            yield return new WaitForSeconds(frame[0] - prevTime);
            prevTime = frame[0];
          }
          else
          {
            // Project speech "Tell me a story" animation will play for as much seconds as you need the speech to last,
            // each second with 24 animation frames. 
            // So if you want speech to last 5 seconds instead of 11, 
            // you need animation frames not with the difference of 1/24 seconds, but with the difference of 1/24 seconds * 24 frames / 5 seconds.
            float frameInterval = (float)(1.0 / ((float)animationList.Count / float.Parse(duration, CultureInfo.InvariantCulture)));
            float ratio = frameInterval / (frame[0] - prevTime);
            yield return new WaitForSeconds((frame[0] - prevTime) * ratio);
            prevTime = frame[0];
          }
        }
        // The index advances only while this run is still the latest. A superseded loop stops and
        // leaves the shared position alone.
        if (run == playEmoSeqRun) playEmoSeqIterator++;
        
      }
      yield return new WaitForSeconds(0);
      // Restarts Idle only from the current run and only in silence, so superseded loops end
      // quietly.
      if (!audio.isPlaying && run == playEmoSeqRun)
        StartCoroutine(playEmoSeq("Idle", "100", "-1.0"));
    }
  }
  /// <summary>
  /// All calls happen within one frame before the single yield. i starts at 10000, so the first
  /// loop makes 5000 calls with the given speeds while i &gt; 5000, and the second makes the
  /// remaining 5000 with negated speeds.
  /// </summary>
  IEnumerator moveBonesForTime(string bone, float xspeed, float yspeed, float zspeed, float duration)
  {
    Debug.Log("move bones for time");
    float start = Time.deltaTime;
    int i = 10000;
    for (int half = i / 2; i > half; i--)
    {
      moveBones(bone, xspeed, yspeed, zspeed);
    }
    for (; i > 0; i--)
    {
      moveBones(bone, xspeed * -1, yspeed * -1, zspeed * -1);
    }
    yield return new WaitForSeconds(0);
  }

  /// <summary>
  /// Arms the LateUpdate countdown: frameCount frames in total, with halfFrames marking the
  /// midpoint. The bone and speeds are stored in fields.
  /// </summary>
  void setAnimation(string boneName, int frameCount = 150, int halfFrames = 75, float xps = 0f, float yps = 0f, float zps = 0f)
  {
    Debug.Log("set anim");
    bone = boneName;
    frames = frameCount;
    MiddleFrames = halfFrames;
    xspeed = xps;
    yspeed = yps;
    zspeed = zps;

    bonefinished = false;
  }

  /// <summary>
  /// Runs once per frame. It handles the timed prompts, the exit hour, speech-state changes and
  /// touch input, in that order.
  /// </summary>
  void Update()
  {
    Handheld.SetActivityIndicatorStyle(AndroidActivityIndicatorStyle.Small);
    Input.multiTouchEnabled = false;
    timer += Time.deltaTime;
    
    // Only positive values count down. The frame the timer falls between 0 and 2 sends WAKEUP once
    // and parks the timer at -50. For example, <waiting vol="30" /> fires about 28 s later.
    if (welcomeBackTimer > 0)
    {
      welcomeBackTimer -= Time.deltaTime;
    }
    if ((welcomeBackTimer < 2) && (welcomeBackTimer > 0))
    {
      Debug.Log("WAKEUP");
      StartCoroutine(AskBot("WAKEUP"));
      welcomeBackTimer = -50;
    }

    // INTRO is sent once, half a second after start.
    if (timer > 0.5f && !introPlayed && autoMessages)
    {
      Debug.Log("INTRO");
      StartCoroutine(AskBot("INTRO"));
      introPlayed = true;
    }
    // After 120 s without a touch, this asks for a pickup line and enters idle mode. Resetting
    // timer repeats it every 120 s until a touch arrives.
    if (timer > 120f && autoMessages)
    {
      Debug.Log("RANDOM PICKUP LINE");
      StartCoroutine(AskBot("RANDOM PICKUP LINE"));
      runIdleMode(true);
      idleStatus = true;
      timer = 0f;
    }
    // Quits during the first ten seconds of hour 3, minute 0, local time.
    if (DateTime.Now.Hour == 3 && DateTime.Now.Minute == 0 && DateTime.Now.Second < 10)
    {
      Application.Quit();
    }

    // A SpeechStatment of 1 triggers a single stop of the speech components, an immediate return
    // to the saved pose, and a neck ease-out. stopSpeecher blocks repeats until the state returns
    // to 0.
    speechStatement = speecherScript.SpeechStatment;
    if (speecherScript.SpeechStatment == 1 && !stopSpeecher)
    {
      Debug.Log("stopSpeecher");
      StartCoroutine(this.StopSpeecher());
      stopSpeecher = true;
      boneToZero = true;
      moveToZeroIterator = (int)moveToZeroLength;
      setBonesRotation2Zero();

    }
    else if (speecherScript.SpeechStatment == 0)
    {
      stopSpeecher = false;
    }
    // Any touch leaves idle mode and resets the idle timer.
    if (Input.touchCount > 0)
    {
      if (turnToIdleMode)
      {
        runIdleMode(false);
        idleStatus = false;
        timer = 0f;
      }
      timer = 0f;
      touch = Input.touches[0];

      if (touch.phase == TouchPhase.Moved)
      {
        // Touch y is measured from the bottom of the screen. Drags scroll the chat only between
        // height/4.57 and height/1.72 (about 420 to 1116 px on a 1920 px screen), and the drag is
        // multiplied by 16.
        float showTimeLabel = Screen.height / 1.72f;
        float difference = Screen.height / 4.57f;
        if (touch.position.y > difference)
        {
          if (touch.position.y < showTimeLabel)
          {
            scrollPosition.y += touch.deltaPosition.y * 16;
          }
        }
      }
      // Opening the keyboard while speech is playing stops the audio, marks remaining parts to be
      // dropped, and resets the pose.
      if (TouchScreenKeyboard.visible)
      {
        idleStatus = false;
        timer = 0f;
        if (audio.isPlaying)
        {
          StopCoroutine("PlaySoundArray");
          audio.Stop();
          stopAudioArray = true;
          sendingToBotService = false;
          setBonesRotation2Zero();
        }
      }
      if (touch.phase == TouchPhase.Began)
      {
        float showTimeLabel = Screen.height / 1.72f;
        float difference = Screen.height / 4.57f;
        float buttonSizes = Screen.height / 9f;
        // micRect uses GUI coordinates, with y measured from the top, while touches measure y from
        // the bottom. So the test compares against height minus height/1.2. On a 1080x1920 screen
        // the button is about 213 px wide, x runs from about 433 to 647, and y must be at most
        // 320.
        Rect micRect = new Rect(Screen.width / 2 - buttonSizes / 2, Screen.height / 1.2f, buttonSizes, buttonSizes);
        if (touch.position.x >= micRect.x)
        {
          if (touch.position.x <= (micRect.x + micRect.width))
          {
            // Only an upper y bound is checked. MicPressed lets OnApplicationPause skip its first
            // kill check once.
            if (touch.position.y <= Screen.height - (Screen.height / 1.2f))
            {
              MicPressed = true;
              if (audio.isPlaying)
              {
                StopCoroutine("PlaySoundArray");
                audio.Stop();
                stopAudioArray = true;
                sendingToBotService = false;
                setBonesRotation2Zero();
              }
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Runs when the app goes to the background. The first check ends the process unless the homepage
  /// or mic flag is set. The second check ignores those flags: a first launch, an id without
  /// "user", or a changed version always ends the process. Both flags are then cleared.
  /// </summary>
  void OnApplicationPause(bool pauseStatus)
  {
    Debug.Log("on app pause");

    if (pauseStatus)
    {
      if (!ShowCaldelorHP && !MicPressed)
      {
        if (firstRun == 0 || !chatUserId.Contains("user"))
        {
          System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
      }
      if (firstRun == 0 || !chatUserId.Contains("user") || !VersionConsistent)
      {
        System.Diagnostics.Process.GetCurrentProcess().Kill();
      }
      MicPressed = false;
      ShowCaldelorHP = false;
    }
    else
    {
    }
  }

  /// <summary>
  /// IMGUI code driven by OnGUI, which Unity calls once per GUI event. The buttons and the
  /// keyboard-done check can therefore run more than once per frame. It draws the footer input
  /// button, the chat log, the info and logo buttons, and the quit dialog.
  /// </summary>
  void guiStuff()
  {

    GUI.skin = mySkin;
    float fieldHeight = Screen.height / 20f;
    float fieldWidth = Screen.width / 1.25f;

    GUIStyle myStyle = new GUIStyle("msgsend");
    // Screen.height is an int, so these are integer divisions; 1920/55 gives 34.
    myStyle.border.left = Screen.height / 55;
    myStyle.border.top = Screen.height / 55;
    myStyle.border.right = Screen.height / 55;
    myStyle.border.bottom = Screen.height / 55;
    myStyle.fontSize = (int)(fieldHeight / 2.3f);
    myStyle.fontStyle = FontStyle.Italic;


    if (turnToIdleMode)
    {
      showFooter = false;
    }
    if (showFooter)
    {
      GUI.Label(new Rect(Screen.width / 2, Screen.height / 1.22f, Screen.width / 15, Screen.width / 15), cornerTexture);
    }
    // The button label mirrors the keyboard's text while it is open and falls back to the prompt
    // when the text is empty.
    if (!keyboardIsActive)
    {
      inputTip = "Say in microphone or type text here";
    }
    else {
      if (keyboard!= null && keyboard.text != string.Empty)
      {
        inputTip = keyboard.text;
      }
      else
      {
        if (keyboard != null && keyboard.text == string.Empty)
        {
          inputTip = "Say in microphone or type text here";
        }
      }
    }

    // Every branch draws the same input button, and a tap opens a fresh empty keyboard. Non-empty
    // keyboard text also resets the idle timer.
    if (showFooter)
    {
      if (keyboard != null)
      {
        if (keyboard.text != string.Empty)
        {
          timer = 0f;

          if (GUI.Button(new Rect(Screen.width / 2 - fieldWidth / 2, Screen.height / 1.24f, fieldWidth, fieldHeight), inputTip, myStyle))
          {
            keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.Default, false, false, false, false, "Type something");
            keyboardIsActive = true;
          }
          else
          {
            if (GUI.Button(new Rect(Screen.width / 2 - fieldWidth / 2, Screen.height / 1.24f, fieldWidth, fieldHeight), inputTip, myStyle))
            {
              keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.Default, false, false, false, false, "Type something");
              keyboardIsActive = true;
            }
          }
        }
        else
        {
          if (GUI.Button(new Rect(Screen.width / 2 - fieldWidth / 2, Screen.height / 1.24f, fieldWidth, fieldHeight), inputTip, myStyle))
          {
            keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.Default, false, false, false, false, "Type something");
            keyboardIsActive = true;
          }
        }
      }
      else
      {
        if (GUI.Button(new Rect(Screen.width / 2 - fieldWidth / 2, Screen.height / 1.24f, fieldWidth, fieldHeight), inputTip, myStyle))
        {
          keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.Default, false, false, false, false, "Type something");
          keyboardIsActive = true;
        }
      }
    }
    // A finished keyboard with text posts the user bubble and asks the bot. Setting keyboard to
    // null and keyboardIsActive to false stops later GUI events in the same frame from sending it
    // again. A finished but empty keyboard is kept as is.
    if (keyboard != null && keyboard.done)
    {
      if (keyboard.text != string.Empty)
      {
        if (keyboardIsActive)
        {
          AddChatMessage(keyboard.text, "user");
          scrollPosition.y = Mathf.Infinity;
          StartCoroutine(AskBot(keyboard.text));
          inputString = string.Empty;
          keyboard = null;
          keyboardIsActive = false;
        }
      }
    }

    if (!turnToIdleMode)
    {
      GUIStyle myStyle2 = new GUIStyle("botmessage");
      myStyle2.fixedWidth = Screen.width / 1.25f;
      myStyle2.fontSize = Screen.width / 25;

      GUIStyle myStyle3 = new GUIStyle("usermessage");
      myStyle3.fixedWidth = Screen.width / 1.4f;
      myStyle3.fontSize = Screen.width / 25;
      myStyle3.margin.left = (int)(Screen.width / 4.4f);


      GUILayout.BeginArea(new Rect(0, Screen.height / 1.85f, Screen.width, Screen.height / 4.1025f));
      GUIStyle style = new GUIStyle("verticalscrollbar");
      // A scroll position of Mathf.Infinity, set wherever a message is added, is clamped to the
      // bottom here, keeping the newest bubble in view.
      scrollPosition = GUILayout.BeginScrollView(
          scrollPosition,
          style,
          style,
          GUILayout.Width(Screen.width - 12),
          GUILayout.Height(Screen.height / 4.1025f)
      );

      if (chatArray != null)
      {
        foreach (ChatMessage message in chatArray)
        {
          // The owner tag selects the style: bot bubbles use "botmessage", and everything else is
          // right-shifted "usermessage".
          if (message.owner == "laura")
          {
            GUILayout.Button(message.message, myStyle2);
          }
          else
          {
            GUILayout.Button(message.message, myStyle3);
          }
        }
      }

      GUILayout.EndScrollView();
      GUILayout.EndArea();
    }

    GUIStyle infoButton = new GUIStyle();
    infoButton.normal.background = infoTexture as Texture2D;
    infoButton.active.background = infoDownTexture as Texture2D;
    float buttonS = Screen.width / 10;

    if (showFooter && GUI.Button(new Rect(Screen.width - buttonS * 1.4f, Screen.height - buttonS * 1.4f, buttonS, buttonS), string.Empty, infoButton))
    {
      showAbout = true;
      if (!audio.isPlaying && showAbout)
      {
        timer = 0f;

        String[] sayings = new String[11] { 
          "To talk to me, please tap on the icon (microphone) and speak into the microphone provided. \nAlso you can type in the text by using the keyboard!",
          "My masters are scientists from Caldelor Innovation Lab. They research and develop new technologies.",
          "I am an entertaining and attractive chat buddy designed for mobile devices. Enjoy!",
          "I can understand most common questions and give a suitable reply. I become smarter every day.",
          "In the future my creators plan to improve me to become the most advanced virtual assistant.",
          "My intellectual database relies on Artificial Intelligence MarkUp Language.",
          "I am 3D based model that makes me special among other virtual agents available around the world.",
          "I can find the distance between the cities. Try - What is the distance from Paris to Barcelona?",
          "I can tell you about the weather, for example - what is the weather today?",
          "I can chat about a lot of things, but I just learned how to translate from English language to Spanish, Russian or French. For instance, translate table to Spanish.",
          "My masters are scientists from Caldelor Innovation Lab. They research and develop new technologies."
        };

        // Random.Range with int bounds excludes 10, so the index is 0 to 9 of the array.
        int sayingIndex = UnityEngine.Random.Range(0, 10);
        AddChatMessage(sayings[sayingIndex], "laura");
        scrollPosition.y = Mathf.Infinity;

        int fileNumber = UnityEngine.Random.Range(0, 5000);
        string fname = Application.persistentDataPath + "/test" + fileNumber.ToString() + ".mp3";
        // With the Google text-to-speech engine, the saying is written to a file and played by
        // PlaySoundFromFile. Any other engine goes through the remote path in PlaySound.
        string provider = TTSObject.Call<string>("getProvider");
        if (provider.ToLower().Equals("com.google.android.tts"))
        {
          TTSObject.Call("talkToFile", sayings[sayingIndex], fname, 0.9f);
          StartCoroutine(PlaySoundFromFile(fname));
        }
        else
        {
          PlaySound(sayings[sayingIndex]);
        }
        showAbout = false;
      }
    }

    GUIStyle logo = new GUIStyle();
    float buttonSize = Screen.width / 10;
    // Opens an external web page. Setting ShowCaldelorHP lets the resulting pause skip
    // OnApplicationPause's first kill check.
    if (showFooter && GUI.Button(new Rect(buttonSize * 0.4f, Screen.height - buttonSize * 1.4f, buttonSize, buttonSize), aboutTexture, logo))
    {
      if (showFooter)
      {
        ShowCaldelorHP = true;
        Application.OpenURL("http://www.caldelor.example/");
      }
    }

    // On Android, Unity maps the Back button to KeyCode.Escape, so Back opens the quit dialog.
    if (Input.GetKeyDown(KeyCode.Escape))
    {
      showQuit = true;
    }

    if (showQuit)
    {
      float windowSize = Screen.width / 1.5f;
      float windowSize2 = Screen.height / 4;
      windowRect = new Rect(Screen.width / 2 - windowSize / 2, Screen.height / 2 - windowSize2 / 2, windowSize, windowSize2);
      windowRect = GUI.ModalWindow(0, windowRect, QuitWindow, String.Empty);

      // The spoken question plays once per dialog; choosing "No" clears quitMsgPlayed so it can
      // play again.
      if (!quitMsgPlayed)
        PlayQuitMessage();
    }

    // After an <exit> reply, the app quits once the audio has stopped and Speecher has reported
    // state 1.
    if (!audio.isPlaying && userExit && stopSpeecher)
    {
      Application.Quit();
    }

    // Because playEmoSeq0 returns immediately for "listening", this only sets listeningEmotion
    // while the keyboard is active.
    if (keyboardIsActive)
    {
      if (!listeningEmotion || EmotionFinished)
      {
        StartCoroutine(this.playEmoSeq0("listening", "100", "-1.0"));
        listeningEmotion = true;
      }
      
    }
    if (!keyboardIsActive)
    {
      listeningEmotion = false;
    }
  }

  void OnGUI()
  {
    guiStuff();
  }

  /// <summary>
  /// Draws the modal quit dialog in window-local coordinates. The two buttons sit side by side just
  /// below the vertical middle.
  /// </summary>
  void QuitWindow(int windowID)
  {
    Debug.Log("quit window");
    GUIStyle windowLabel = new GUIStyle(GUI.skin.label);
    windowLabel.fontSize = Screen.height / 35;
    windowLabel.alignment = TextAnchor.MiddleCenter;
    GUI.Label(new Rect(0, 0, windowRect.width, windowRect.height / 2), "Are you sure you want to quit?", windowLabel);

    int btnSize = (int)(windowRect.width / 4);
    int btnSize2 = (int)(windowRect.height / 4);

    GUIStyle windowButton = new GUIStyle(GUI.skin.button);
    windowButton.fontSize = Screen.height / 30;

    // "Yes" waits one second through QuitApplication, then quits.
    if (GUI.Button(new Rect((windowRect.width / 2) - (btnSize * 1.1f), (windowRect.height / 2) + (btnSize2 * 0.3f), btnSize, btnSize2), "Yes", windowButton))
    {
      showQuit = false;
      StartCoroutine(QuitApplication());
    }
    if (GUI.Button(new Rect((windowRect.width / 2) + btnSize / 10, (windowRect.height / 2) + (btnSize2 * 0.3f), btnSize, btnSize2), "No", windowButton))
    {
      showQuit = false;
      quitMsgPlayed = false;
    }
  }

  void PlayQuitMessage()
  {
    Debug.Log("play quit message");
    PlaySound("Are you sure you want to quit?");
    quitMsgPlayed = true;
  }

  IEnumerator QuitApplication()
  {
    Debug.Log("quit application");
    yield return new WaitForSeconds(1);
    Application.Quit();
  }

  /// <summary>
  /// Waits 0.3 s, then resets Speecher and stops SpeecherRT.
  /// </summary>
  IEnumerator StopSpeecher()
  {
    Debug.Log("stop speecher");
    yield return new WaitForSeconds(0.3f);
    speecherScript.SpeechReset();
    speecherRTScript.Stop();
  }

  /// <summary>
  /// Splits text into word groups of at most chunkSize characters. The separators are dropped and
  /// the words rejoined with single spaces. For example, "Hi, how are you?" with size 8 becomes
  /// ["Hi how ", "are you "]. A single word longer than the limit forms its own oversized chunk,
  /// and empty text gives an empty list.
  /// </summary>
  List<string> SplitIntoChunks(string text, int chunkSize)
  {
    Debug.Log("split into chunks");
    List<string> list = new List<string>();
    string[] Endings = new string[7] { ",", ".", "!", "?", ";", ":", " " };


    string[] splitted = text.Split(Endings, System.StringSplitOptions.RemoveEmptyEntries);
    string chunk = string.Empty;
    for (int cnt = 0; cnt < splitted.Length; cnt++)
    {
      chunk = chunk + splitted[cnt] + " ";
      // The last word always flushes the chunk being built. Otherwise a chunk is flushed as soon
      // as adding the next word would exceed chunkSize.
      if (cnt == splitted.Length - 1)
      {
        list.Add(chunk);
        chunk = string.Empty;

      }
      else if ((chunk.Length + splitted[cnt + 1].Length) > chunkSize)
      {
        list.Add(chunk);
        chunk = string.Empty;
      }

    }
    return list;
  }

  /// <summary>
  /// Turns text into a file-name stem. Spaces are removed and + . , / - % become underscores, so
  /// "Hi, you." becomes "Hi_you_".
  /// </summary>
  string prepareFileName(string name)
  {
    Debug.Log("prepare file name");
    name = name.Trim();
    name = name.Replace(" ", string.Empty);
    name = name.Replace("+", "_");
    name = name.Replace(".", "_");
    name = name.Replace(",", "_");
    name = name.Replace("/", "_");
    name = name.Replace("-", "_");
    name = name.Replace("%", "_");
    string invalidChars =
          System.Text.RegularExpressions.Regex.Escape(new string(System.IO.Path.GetInvalidFileNameChars()));
    // The first alternative matches a run of invalid characters followed by trailing dots; the
    // second matches any run of invalid characters. Each match becomes a single underscore.
    string invalidReStr = string.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars);
    return System.Text.RegularExpressions.Regex.Replace(name, invalidReStr, "_");
  }

  /// <summary>
  /// Reads the byte array as consecutive 4-byte floats. The result has byteArray.Length / 4
  /// elements.
  /// </summary>
  private float[] ConvertByteToFloat(byte[] byteArray)
  {
    int wavSize = byteArray.Length / 4;
    float[] floatArray = new float[wavSize];
    for (int i = 0; i < byteArray.Length - 4; i += 4)
    {
      // Maps each value v to (127 - v) / 128 clamped to [0, 1]. For example, v=63 gives 0.5, and
      // v=127 or higher gives 0.
      floatArray[i / 4] = Mathf.Clamp01((127 - BitConverter.ToSingle(byteArray, i)) / 128);
    }
    return floatArray;
  }

  /// <summary>
  /// Remote-TTS playback of a reply. Each text is cut into chunks of at most 96 characters, each
  /// chunk keeping its language. Every spoken chunk is fetched into a clip before any playback
  /// starts, then chunks are played in order, with "emo" chunks starting expressions. Any fetch
  /// failure abandons the whole answer.
  /// </summary>
  IEnumerator PlaySoundArray(List<string> text, List<string> langA, int q)
  {
    Debug.Log("play sound array");
    stopAudioArray = false;

    List<string> chunkTexts = new List<string>();
    List<string> chunkLangs = new List<string>();

    for (var i = 0; i < text.Count; i++)
    {

      // "emo" markers also pass through the chunker. Their words come back joined by spaces with a
      // trailing space, which still parses as attributes.
      List<string> chunks = SplitIntoChunks(text[i], 96);
      for (int j = 0; j < chunks.Count; j++)
      {
        if (chunks[j].Length > 0)
        {
          chunkTexts.Add(chunks[j]);
          chunkLangs.Add(langA[i]);
        }
      }
    }

    // With "G" and hasLocalAudio false, each chunk is requested from the Google Translate
    // translate_tts endpoint through AdvWWW.
    string voiceTTS = "G";
    AudioClip[] audioClips = new AudioClip[chunkTexts.Count];
    int clipIndex = 0;
    int emCount = 0;
    string times = string.Empty;
    for (var i = 0; i < chunkTexts.Count; i++)
    {
      if (chunkLangs[i] != "emo")
      {

        if (chunkTexts[i].Length > 0)
        {
          Handheld.StartActivityIndicator();
          sendingToBotService = true;
          string lang = chunkLangs[i];
          boardScript.HideMessage();
          timer = 0f;
          if (chunkTexts[i] == string.Empty)
          {
            sendingToBotService = false;
            yield break;
          }
          string trimText = chunkTexts[i];
          if (trimText.Length > 96)
          {
            trimText = trimText.Remove(96, trimText.Length - 96);
          }

          trimText = WWW.EscapeURL(trimText);

          bool hasLocalAudio = false;
          WWWForm form = new WWWForm();
          Hashtable headers = form.headers;

          headers["User-Agent"] = "Mozilla/5.0 (Windows; U; Windows NT 6.1; en-US; " +
            "rv:1.9.2.9) Gecko/20100824 Firefox/3.6.9";

          headers["Accept-Language"] = "en-us,en;q=0.5";
          headers["Accept-Charset"] = "ISO-8859-1,utf-8;q=0.7,*;q=0.7";

          string voice = "Serena";
          if (lang == "en") voice = "Karen";
          if (lang == "ru") voice = "Milena";
          if (lang == "es") voice = "Monica";
          if (lang == "fr") voice = "Virginie";

          string uri = string.Empty;
          if (!hasLocalAudio)
          {
            // The language picks a voice name, but the voice is only used by the non-"G" URL.
            if (voiceTTS == "G")
            {
              uri = string.Format("http://translate.google.com.mx/translate_tts?tl={0}&q={1}", lang, trimText);
            }
            else
            {
              uri = string.Format("https://tts.nuancemobility.net/NMDPTTSCmdServlet/tts?codec=wav&voice={1}&text={0}&appId=YOUR_APP_ID&appKey=YOUR_APP_KEY&id=0000", trimText, voice);
            }
          }
          else
          {
            uri = string.Format("file:///" + Application.persistentDataPath + "/" + prepareFileName(trimText) + ".wav");
          }

          AdvWWW www = null;
          WWW localWww = null;

          if (!hasLocalAudio)
          {
            www = new AdvWWW(uri, headers);
          }
          else
          {
            localWww = new WWW(uri);
          }
          if (!hasLocalAudio)
          {
            // Polls the request once per frame. It succeeds on IsFinished and aborts with a
            // message on a timeout, an error, or getPassedTime above 7. An abort stops the method
            // without playing clips already fetched.
            while (true)
            {
              if (www.IsFinished)
              {
                times += Math.Round(www.getPassedTime(), 2) + ", ";
                animationList.Clear();
                
                audioClips[clipIndex] = www.GetAudio(voiceTTS);
                www.Dispose();
                Handheld.StopActivityIndicator();
                clipIndex++;
                break;
              }

              if (www.IsTimeOut)
              {
                www.Dispose();
                boardScript.ShowMessage("Ooops.... I lost my voice...");
                Handheld.StopActivityIndicator();
                yield break;
              }

              if (www.GetError() != null)
              {
                www.Dispose();
                boardScript.ShowMessage("Ooops.. I lost my voice...");
                Handheld.StopActivityIndicator();
                yield break;
              }

              if (www.getPassedTime() > 7)
              {
                www.Dispose();
                boardScript.ShowMessage("Ooops... I lost my voice...");
                Handheld.StopActivityIndicator();
                yield break;
              }
              yield return www;
            }
          }
          else
          {
            yield return localWww;
            Handheld.StopActivityIndicator();

            if (localWww.error == null)
            {
              animationList.Clear();

              if (!hasLocalAudio)
              {
                if (voiceTTS == "G")
                {
                  audioClips[clipIndex] = localWww.GetAudioClip(false, false, AudioType.MPEG);
                }
                else
                {
                  audioClips[clipIndex] = localWww.GetAudioClip(false, false, AudioType.WAV);
                }
              }
              else
              {
                audioClips[clipIndex] = localWww.GetAudioClip(false, true);
              }

              if (!hasLocalAudio && !trimText.ToLower().Contains("celsius"))
              {
                SavWav.Save(prepareFileName(trimText) + ".wav", audioClips[clipIndex]);
              }
              clipIndex++;
            }
            else
            {
              sendingToBotService = false;
              boardScript.ShowMessage("Ooops.. I lost my voice...");
              Debug.LogError(localWww.error);
            }
            localWww.Dispose();
          }
        }
      }
    }

    // Playback phase. Unlike PlaySoundFromFileArray, playIndex advances for every spoken chunk
    // even when its clip is missing, so clips stay aligned with chunk order.
    int playIndex = 0;
    for (var i = 0; i < chunkTexts.Count; i++)
    {
      if (!stopAudioArray)
      {
        if (chunkLangs[i] != "emo")
        {
          if (audioClips[playIndex])
          {
            audio.clip = audioClips[playIndex];
            yield return StartCoroutine(speecherRTScript.SetSourceAndBuffering(audio));
            yield return new WaitForSeconds(0.5f);
            if (speecherRTScript.BufferReady && !audio.isPlaying)
            {
              yield return StartCoroutine(speecherRTScript.Play());

              while (audio.isPlaying) yield return null;
            }

          }
          playIndex++;
        }
        else
        {
          // Expression markers are parsed as in PlaySoundFromFileArray: missing vol and duration
          // mean 100 and "-1.0", and a duration without a volume starts nothing.
          emCount++;
          XmlDocument emotion = new XmlDocument();
          emotion.LoadXml(String.Format("<{0}/>", chunkTexts[i]));
          XmlElement root = emotion.DocumentElement;
          string emoType = String.Empty;
          string emoVol = String.Empty;
          string duration = String.Empty;
          if (root.Attributes["type"] != null)
          {
            emoType = root.Attributes["type"].Value;
          }
          if (root.Attributes["vol"] != null)
          {
            emoVol = root.Attributes["vol"].Value;
          }
          if (root.Attributes["duration"] != null)
          {
            duration = root.Attributes["duration"].Value;
          }
          if (emoVol == String.Empty && duration == String.Empty)
          {
            StartCoroutine(playEmoSeq0(emoType, "100", "-1.0"));
          }
          else if (emoVol != String.Empty && duration == String.Empty)
          {
            StartCoroutine(playEmoSeq0(emoType, emoVol, "-1.0"));
          }
          else if (emoVol != String.Empty && duration != String.Empty)
          {
            StartCoroutine(playEmoSeq0(emoType, emoVol, duration));
          }
        }

      }
      else
      {
        yield break;
      }
    }
    // Cleanup mirrors PlaySoundFromFileArray: silence, clear the buffers and flags, and restart
    // Idle only if no expression played.
    StartCoroutine(PlaySilence());
    chunkTexts.Clear();
    System.Array.Clear(audioClips, 0, audioClips.Length);

    stopAudioArray = false;
    sendingToBotService = false;
    if (emCount == 0) StartCoroutine(playEmoSeq("Idle", "100", "-1.0"));
  }

  /// <summary>
  /// Plays a clip through SpeecherRT and calls onComplete after it stops. onComplete is not called
  /// when the buffer was not ready.
  /// </summary>
  private IEnumerator playAudioFile(AudioClip clip, Action onComplete) {

    audio.clip = clip;

    yield return StartCoroutine(speecherRTScript.SetSourceAndBuffering(audio));
    if (speecherRTScript.BufferReady)
    {
      yield return StartCoroutine(speecherRTScript.Play());
      while (audio.isPlaying) yield return null;
      onComplete();
    }
  }

  /// <summary>
  /// Wraps one text and language into single-item lists for PlaySoundArray.
  /// </summary>
  void PlaySound(string text, string lang = "en")
  {
    Debug.Log("play sound");
    List<string> texts = new List<string>();
    List<string> langs = new List<string>();

    texts.Add(text);
    langs.Add(lang);
    StartCoroutine(PlaySoundArray(texts, langs, 1));
  }

  /// <summary>
  /// Plays a clip from Resources. With animation, the speech components are reset, the pose is
  /// restored, and the clip goes through SpeecherRT; without it, the clip plays directly on the
  /// AudioSource.
  /// </summary>
  IEnumerator PlayClip(string clipName, bool animation = true)
  {
    Debug.Log("play clip");
    Handheld.StopActivityIndicator();

    audio.clip = Resources.Load(clipName) as AudioClip;

    speecherScript.SpeechReset();
    speecherRTScript.Stop();

    if (animation)
    {
      speecherScript.Stop();

      audio.Stop();

      setBonesRotation2Zero();

      yield return StartCoroutine(speecherRTScript.SetSourceAndBuffering(audio));

      if (speecherRTScript.BufferReady && !audio.isPlaying)
      {
        yield return StartCoroutine(speecherRTScript.Play());
      }
    }
    else
    {
      audio.Play();
    }

    yield break;
  }

  /// <summary>
  /// Builds the question parameter. convertString lowercases and strips it, then newlines and "?"
  /// are removed, one pass of double-space collapsing runs, and spaces become %20. For example,
  /// "Hello,  World?" becomes "hello%20world".
  /// </summary>
  string PrepareString(string input)
  {
    Debug.Log("prepare string");
    string output = convertString(input);
    output = output.Replace("\n", string.Empty);
    output = output.Replace("?", string.Empty);
    output = output.Replace("\r", string.Empty);
    // A single Replace pass turns three spaces into two, not one.
    output = output.Replace("  ", " ");
    output = output.Replace(" ", "%20");
    return output;
  }

  /// <summary>
  /// Lowercases the text and folds the listed accented letters to ASCII. The regex then deletes
  /// anything other than a-z, 0-9, whitespace and '-'. Unlisted letters are dropped entirely, so
  /// "Café" becomes "caf".
  /// </summary>
  string convertString(string phrase)
  {
    Debug.Log("convert string");
    string cleanString = phrase.ToLower();
    StringBuilder myString = new StringBuilder(cleanString);
    myString = myString.Replace("?", string.Empty);
    myString = myString.Replace("ö", "o");
    myString = myString.Replace("ā", "a");
    myString = myString.Replace("č", "c");
    myString = myString.Replace("ē", "e");
    myString = myString.Replace("ģ", "g");
    myString = myString.Replace("ī", "i");
    myString = myString.Replace("ļ", "l");
    myString = myString.Replace("ķ", "k");
    myString = myString.Replace("ņ", "n");
    myString = myString.Replace("š", "s");
    myString = myString.Replace("ū", "u");
    myString = myString.Replace("ž", "z");

    myString = myString.Replace("ç", "c");
    myString = myString.Replace("ñ", "s");
    myString = myString.Replace("î", "i");
    myString = myString.Replace("ğ", "g");
    myString = myString.Replace("ü", "u");
    cleanString = myString.ToString();

    cleanString = Regex.Replace(cleanString, @"[^a-z0-9\s-]", string.Empty);

    return cleanString;
  }

  /// <summary>
  /// Exact, case-insensitive match against the 15 names. AskBot uses it to treat a &lt;tts&gt;
  /// whose whole text is an emotion name as an "emo" entry.
  /// </summary>
  bool ContainsEmotion(string input)
  {
    string[] emotions = new string[15] { "smiletiny", "smilewide", "happy", "surprised", "excited", "yesnod",
                                            "nonod", "angryleyebrow", "angryreyebrow", "angry", "sad", "sceptical",
                                            "grumpy", "guilty", "wink"
                                          };
    for (int i = 0; i < emotions.Length; i++)
    {
      if (input.ToLower() == emotions[i])
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Plays a legacy Animation clip slowly forward for 2 s, then in reverse from its end at -0.03.
  /// The final wait uses the clip's unscaled length.
  /// </summary>
  IEnumerator playEmotion(string name)
  {
    Debug.Log("play emotion");

    animation[name].speed = 0.007f;
    animation.Play(name);
    yield return new WaitForSeconds(2);

    animation[name].time = animation[name].length;
    animation[name].speed = -0.03f;
    animation.Play(name);
    yield return new WaitForSeconds(animation[name].length);
  }

  /// <summary>
  /// Substring tests are checked in sequence, so several clips can play one after another.
  /// "smilewide" is compared against lowercased input; the other tests are case-sensitive.
  /// </summary>
  IEnumerator playAnim(string anim)
  {
    Debug.Log("play anim");
    animation["SmileWide"].speed = 0.02f;
    animation.Stop();

    if (anim.Contains("smiletiny"))
    {
      animation.Play("SmileTiny");
      yield return new WaitForSeconds(animation["SmileTiny"].length);
    }
    if (anim.ToLower().Contains("smilewide"))
    {
      animation.Play("SmileWide");
      yield return new WaitForSeconds(1);
      AddChatMessage("smilewide", "laura");
    }
    if (anim.Contains("happy"))
    {
      animation["Happy"].speed = 0.08f;
      animation.Play("Happy");
      yield return new WaitForSeconds(animation["Happy"].length);
    }
    if (anim.Contains("surprised"))
    {
      animation.Play("Surprised");
      yield return new WaitForSeconds(animation["Surprised"].length);
    }
    if (anim.Contains("excited"))
    {
      animation.Play("Excited");
      yield return new WaitForSeconds(animation["Excited"].length);
    }
    if (anim.Contains("yesnod"))
    {
      animation.Play("YesNod");
      animation["YesNod"].speed = 0.08f;
      yield return new WaitForSeconds(animation["YesNod"].length);
    }
    if (anim.Contains("nonod"))
    {
      animation.Play("NoNod");
      animation["NoNod"].speed = 0.08f;
      yield return new WaitForSeconds(animation["NoNod"].length);
    }
    if (anim.Contains("[angryleyebrow]"))
    {
      animation.Play("AngryLeyeBrow");
      yield return new WaitForSeconds(animation["AngryLeyeBrow"].length);
    }
    if (anim.Contains("angryreyebrow"))
    {
      animation.Play("AngryReyeBrow");
      yield return new WaitForSeconds(animation["AngryReyeBrow"].length);
    }
    // "angry" also appears inside "angryreyebrow", so that input plays AngryReyeBrow and then
    // Angry.
    if (anim.Contains("angry"))
    {
      animation.Play("Angry");
      yield return new WaitForSeconds(animation["Angry"].length);
    }
    if (anim.Contains("sad"))
    {
      animation.Play("Sad");
      yield return new WaitForSeconds(animation["Sad"].length);
    }
    if (anim.Contains("sceptical"))
    {
      animation.Play("Sceptical");
      yield return new WaitForSeconds(animation["Sceptical"].length);
    }
    if (anim.Contains("grumpy"))
    {
      animation.Play("Grumpy");
      yield return new WaitForSeconds(animation["Grumpy"].length);
    }
    if (anim.Contains("guilty"))
    {
      animation.Play("Guilty");
      yield return new WaitForSeconds(animation["Guilty"].length);
    }
    if (anim.Contains("wink"))
    {
      animation.Play("Wink");
      yield return new WaitForSeconds(animation["Wink"].length);
    }
  }


  /// <summary>
  /// Returns [segment, remainder] for the first strBegin and the next strEnd after it. If strBegin
  /// is missing, the result is ["", source]. If strEnd is missing after it, the result is ["", ""].
  /// </summary>
  public static string[] GetStringInBetween(string strBegin, string strEnd, string strSource, bool includeBegin, bool includeEnd)
  {
    Debug.Log("get string between");
    string[] result = { string.Empty, string.Empty };
    int iIndexOfBegin = strSource.IndexOf(strBegin);
    if (iIndexOfBegin != -1)
    {
      // include the Begin string if desired
      if (includeBegin)
        iIndexOfBegin -= strBegin.Length;

      // With includeBegin, the start index was moved back by the tag length, so this cut keeps
      // strBegin. In "a<b>x</b>c" with "<b>" and "</b>", the cut starts at "<b>x</b>c".
      strSource = strSource.Substring(iIndexOfBegin + strBegin.Length);

      int iEnd = strSource.IndexOf(strEnd);
      if (iEnd != -1)
      {
        // include the End string if desired
        if (includeEnd)
          iEnd += strEnd.Length;
        // With includeEnd, the segment runs through strEnd, so the example yields "<b>x</b>".
        result[0] = strSource.Substring(0, iEnd);
        // advance beyond this segment
        if (iEnd + strEnd.Length < strSource.Length)
          result[1] = strSource.Substring(iEnd + strEnd.Length);
      }
    }
    else
      // stay where we are
      result[1] = strSource;
    return result;
  }

  /// <summary>
  /// Returns every start index of substr, including overlapping matches, because the search resumes
  /// one character after each hit: "aaa" with "aa" gives [0, 1]. A null or empty argument throws,
  /// and in AskBot that ends the coroutine.
  /// </summary>
  public static int[] AllIndexesOf(string str, string substr, bool ignoreCase = false)
  {
    Debug.Log("all indexes of");
    if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(substr))
    {
      throw new ArgumentException("String or substring is not specified.");
    }

    var indexes = new List<int>();
    int index = 0;

    while ((index = str.IndexOf(substr, index, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) != -1)
    {
      indexes.Add(index++);
    }

    return indexes.ToArray();
  }

  /// <summary>
  /// Handles one exchange with the chat service. It sends the question with user id, location,
  /// version and input type, parses the &lt;response&gt; XML, rewrites its markup into bracket
  /// markers, shows the text as bubbles, and starts speech and expressions. The parsing relies on
  /// InnerXml writing empty elements as &lt;name attr="v" /&gt;, the exact form its string searches
  /// expect.
  /// </summary>
  IEnumerator AskBot(string question)
  {
    EmotionFinished = true;
    // This command quits the application instead of being sent.
    if (question.ToLower().Equals("askexitlocal"))
    {
      Application.Quit();
    }
    Debug.Log("ask bot");
    if (GoogleAnalytics.instance)
    {
      GoogleAnalytics.instance.LogScreen("LauraApp-ANDROID-v4-2");
    }

    List<string> texts = new List<string>();
    List<string> langs = new List<string>();

    string prepared = PrepareString(question.Trim()).Trim();
    // Returns only when both the raw and prepared forms are blank; text that strips to nothing but
    // was not blank is still sent.
    if (string.IsNullOrEmpty(question.Trim()) && string.IsNullOrEmpty(prepared))
    {
      yield break;
    }
    Handheld.StartActivityIndicator();

    // Location is looked up only while latitude or longitude still holds a "no fix" value, in
    // either decimal form.
    if (latitude == "0.0" || longitude == "0.0" || latitude == "0,0" || longitude == "0,0")
    {
      if (Input.location.isEnabledByUser)
      {
        startLocation();
      }
    }

    sendingToBotService = true;

    // No request is sent while the recogniser is recording.
    if (recognScript.RecordingIsActive())
    {
      sendingToBotService = false;
      yield break;
    }
    string confidence = string.Empty;
    // itype is "ASR" for recognised speech and "KBD" otherwise. comingFromASR is consumed here.
    if (comingFromASR)
    {
      confidence = "ASR";
    }
    else
    {
      confidence =  "KBD";
    }

    comingFromASR = false;

    // Recognised text can end with a confidence tag. The text before the tag becomes the question.
    if (question.IndexOf("<confidence") != -1)
    {
      string temp = question.Remove(question.IndexOf("<confidence"));
      // With both include flags, conf[0] is the whole tag, for example <confidence="0.8"/>. That
      // string is shown in the chat and sent as itype.
      string[] conf = GetStringInBetween("<confidence=\"", "\"/>", question, true, true);
      AddChatMessage("conf=" + conf[0], "laura");
      confidence = conf[0];
      question = temp;
      scrollPosition.y = Mathf.Infinity;
    }

    boardScript.HideMessage();
    // Arithmetic symbols are sent as words. Every hyphen, including those inside words, becomes "
    // minus ".
    if (question.Contains("+"))
    {
      question = question.Replace("+", " plus ");
    }
    if (question.Contains("*"))
    {
      question = question.Replace("*", " multiply ");
    }
    if (question.Contains("/"))
    {
      question = question.Replace("/", " divide by ");
    }
    if (question.Contains("-"))
    {
      question = question.Replace("-", " minus ");
    }
    if (question.Contains("^"))
    {
      question = question.Replace("^", " power ");
    }

    // A random number in 0 to 99999999 is added to the URL so each request differs.
    double ran = UnityEngine.Random.Range(0, 100000000);
    // The question goes through PrepareString here, so only lowercase letters, digits, hyphens and
    // %20 reach the query.
    WWW www = new WWW(globalScript.wsUrl + "Chat.aspx?question=" + PrepareString(question) + "&user=" + chatUserId.Trim() + "&lat=" + latitude + "&long=" + longitude + "&appVersion=" + version.current + "&random=" + ran.ToString() + "&itype="+confidence+"&platform="+Application.platform.ToString());

    yield return www;
    if (www.error != null)
    {
      sendingToBotService = false;
      Debug.LogError(www.error);
      boardScript.ShowMessage("Something went wrong...");
      yield break;
    }

    string botAnswer = string.Empty;
    XmlDocument respXml = new XmlDocument();
    // an answer: <?xml version='1.0'?><bot><user>user-00000000-0000-0000-0000-000000000000</user><response><bg img="literature.jpg"/><tts lang="eng">Translation: </tts> <tts lang='fr'>chien</tts> <emo type="Wink"/></response></bot>
    try
    {
      // Unparseable replies post an apology bubble, play the "alert" sound, and speak the apology.
      respXml.LoadXml(www.text);
    }
    catch (Exception ex)
    {
      sendingToBotService = false;
      Debug.LogError(ex.Message);
      Debug.LogError(www.text);
      AddChatMessage("Ask me another question, please.", "laura");
      scrollPosition.y = Mathf.Infinity;
      audio.clip = Resources.Load("alert") as AudioClip;
      audio.Play();
      PlaySound("Ask me another question, please.");
      yield break;
    }

    // A reply without <response> ends the exchange with nothing shown.
    if (respXml.SelectSingleNode("//response") == null)
    {
      yield break;
    }

    XmlDocument transXml = new XmlDocument();

    // The service can assign a new user id on every reply, and it is stored for the next launch.
    chatUserId = respXml.SelectSingleNode("//user").InnerText;
    PlayerPrefs.SetString("ChatUserID", chatUserId);

    string innerXML = respXml.SelectSingleNode("//response").InnerXml;

    // Both real CRLF and the literal two characters backslash-n become newlines, which later split
    // the answer into separate bubbles.
    innerXML = innerXML.Replace("\r\n", "\n");
    innerXML = innerXML.Replace("\\n", "\n");


    // Only the form <waiting vol="N" /> is recognised. N is parsed as whole seconds into
    // welcomeBackTimer and the tag is removed. Without the tag the timer is set to -5, which
    // disables the WAKEUP prompt.
    int[] allWakeUps = AllIndexesOf(innerXML, "<waiting", true);
    if (allWakeUps.Length > 0)
    {
      string[] waitTime = GetStringInBetween("<waiting vol=\"", "\" />", innerXML, true, true);
      transXml.LoadXml(waitTime[0]);
      XmlElement root = transXml.DocumentElement;
      if (root.Attributes["vol"] != null)
      {
        welcomeBackTimer = int.Parse(root.Attributes["vol"].Value);
      }
      innerXML = innerXML.Replace(waitTime[0], string.Empty);

    }
    else
    {
      welcomeBackTimer = -5;
    }

    // <hideanswer /> stops SpeechRecognitionReceived from echoing the user's next recognised
    // utterance, until a reply without the tag arrives.
    if (innerXML.Contains("<hideanswer />"))
    {
      showUserInput = false;
      innerXML = innerXML.Replace("<hideanswer />", string.Empty);
    }
    else
    {
      showUserInput = true;
    }

    string tempXML = innerXML;

    // Removes every <bg img=.../> from the text and loads the image named by the first one. A
    // reply with no <bg> loads "default.jpg".
    int[] allTopicBgs = AllIndexesOf(innerXML, "<bg", true);
    if (allTopicBgs.Length > 0)
    {
      string[] bgPart = GetStringInBetween("<bg img=", "/>", tempXML, true, true);
      string bgp = bgPart[0];
      // Each pass strips the first remaining occurrence. The loop ends once GetStringInBetween
      // finds no more and returns an empty segment.
      while (bgPart[0].Length != 0)
      {
        tempXML = tempXML.Replace(bgPart[0], string.Empty);
        bgPart = GetStringInBetween("<bg img=", "/>", tempXML, true, true);
      }

      innerXML = tempXML;
      transXml.LoadXml(bgp);
      string bgimg = string.Empty;
      XmlElement root = transXml.DocumentElement;
      if (root.Attributes["img"] != null)
      {
        bgimg = root.Attributes["img"].Value;
        StartCoroutine(loadTexture(bgimg));
      }
    }
    else
    {
      StartCoroutine(loadTexture("default.jpg"));
    }

    // Rewrites each <emo/> as a bracket marker, for example <emo type="Wink" /> becomes [emo
    // type="Wink" duration="" vol=""]. tempXML is a working copy: each found element is cut out so
    // the next search reaches the following one.
    int[] allemos = AllIndexesOf(innerXML, "<emo", true);
    for (int j = 0; j < allemos.Length; j++)
    {
      string[] transPart = GetStringInBetween("<emo", "/>", tempXML, true, true);
      if (j + 1 < allemos.Length)
      {
        // Cuts the element at its recorded position and shifts the next recorded index left by the
        // removed length, keeping the two aligned.
        tempXML = tempXML.Remove(allemos[j], transPart[0].Length);
        allemos[j + 1] = allemos[j + 1] - transPart[0].Length;
      }
      transXml.LoadXml(transPart[0]);
      XmlElement root = transXml.DocumentElement;
      string emoType = String.Empty;
      string emoVol = String.Empty;
      string duration = String.Empty;
      if (root.Attributes["type"] != null)
      {
        emoType = root.Attributes["type"].Value;
      }
      if (root.Attributes["vol"] != null)
      {
        emoVol = root.Attributes["vol"].Value;
      }
      if (root.Attributes["duration"] != null)
      {
        duration = root.Attributes["duration"].Value;
      }
   
      // Missing attributes are written as empty strings. The playback parsers read "" as "use the
      // default", except that a duration without a volume starts nothing.
      innerXML = innerXML.Replace(transPart[0], String.Format("[emo type=\"{0}\" duration=\"{1}\" vol=\"{2}\"]", emoType,duration, emoVol));
    }

    // Stays true only if every <tts> has a lang of "en" in any case, or none at all. The sample's
    // lang="eng" therefore sends the whole answer through PlaySoundArray.
    bool localTTS = true;
    tempXML = innerXML;

    int[] allTTS = AllIndexesOf(innerXML, "<tts", true);
    for (int j = 0; j < allTTS.Length; j++)
    {
      string[] ttsPart = GetStringInBetween("<tts", "</tts>", tempXML, true, true);
      
      if (j + 1 < allTTS.Length)
      {
        tempXML = tempXML.Remove(allTTS[j], ttsPart[0].Length);
        allTTS[j + 1] = allTTS[j + 1] - ttsPart[0].Length;
      }
      transXml.LoadXml(ttsPart[0]);
      XmlElement root = transXml.DocumentElement;
      string ttsLang = string.Empty;
      if (root.Attributes["lang"] != null)
      {
        ttsLang = root.Attributes["lang"].Value;
        if (!ttsLang.ToLower().Equals("en"))
        {
          localTTS = false;
        }
      }
      // <tts lang='fr'>chien</tts> becomes [tts lang][fr][chien]. The split below depends on this
      // three-part shape.
      innerXML = innerXML.Replace(ttsPart[0], String.Format("[tts lang][{0}][{1}]", ttsLang, transXml.InnerText));
    }

    // The exit tag marks the session to end; guiStuff quits once the speech is done.
    if ((innerXML.Contains("<exit/>")) || (innerXML.Contains("<exit>")) || (innerXML.Contains("<exit />")))
    {
      botAnswer = botAnswer.Insert(0, "[exit]");
      innerXML = innerXML.Replace("<exit>", string.Empty);
      innerXML = innerXML.Replace("</exit>", string.Empty);
      innerXML = innerXML.Replace("<exit />", string.Empty);

      userExit = true;
    }

    botAnswer = innerXML;

    string speakLang = "en";
    bool showTransPrefix = false;
    if ((respXml.SelectSingleNode("//response").Attributes.Count > 0) && (!string.IsNullOrEmpty(respXml.SelectSingleNode("//response").Attributes[0].Value)))
    {
      speakLang = respXml.SelectSingleNode("//response").Attributes[0].Value;
      showTransPrefix = true;
    }

    globalScript.DebugLog(string.Format("question: {0}, answer: {1}", question, botAnswer));

    // Pauses one second before the answer is shown and spoken.
    yield return new WaitForSeconds(1);
    if (botAnswer.Contains("[exit]"))
    {
      botAnswer = botAnswer.Replace("[exit]", string.Empty);
      userExit = true;
    }

    // Splitting on brackets separates markers from plain text. Pieces whose trimmed length is 1 or
    // less are dropped. The sample reply yields "tts lang", "eng", "Translation: ", "tts lang",
    // "fr", "chien", followed by the emo marker.
    string[] splittedAnswer = botAnswer.Split(new char[] { '[', ']' });
    List<string> answerParts = new List<string>();
    for (var i = 0; i < splittedAnswer.Length; i++)
    {
      if (splittedAnswer[i].Trim().Length > 1)
      {
        answerParts.Add(splittedAnswer[i]);
        
      }
    }

    // Builds the parallel texts and langs lists. For the sample, texts is ["Translation: ",
    // "chien", emo marker] and langs is ["en", "fr", "emo"]. A "tts lang" piece consumes the next
    // two pieces as its language and text, so both must survive the length filter.
    for (var i = 0; i < answerParts.Count; i++)
    {

      string ans = answerParts[i];
      string langu = "en";
      if (ans.ToLower().Contains("emo type="))
      {
        langs.Add("emo");
        botAnswer = botAnswer.Replace(ans, string.Empty);
        
        texts.Add(ans);
      }
      else if (ans == "tts lang")
      {
        // Removes the marker words from botAnswer so only readable text remains for the chat
        // bubbles.
        botAnswer = botAnswer.Replace(ans, string.Empty);
        ans = answerParts[i + 2];
        langu = answerParts[i + 1];
        i = i + 2;
        botAnswer = botAnswer.Replace("[" + langu + "]", string.Empty);
        texts.Add(ans);
        // A <tts> containing only an emotion name is queued as an "emo" entry.
        if (ContainsEmotion(ans))
        {
          langs.Add("emo");
        }
        else
        {
          if (langu == "eng")
            langu = "en";
          langs.Add(langu);
        }
      }
      else
      {
        langs.Add("en");
        texts.Add(ans);
      }
    }
    www.Dispose();
    // Strips the remaining brackets, drops " ." and turns " ," into a space before the text is
    // shown.
    botAnswer = botAnswer.Replace("[", string.Empty);
    botAnswer = botAnswer.Replace("]", string.Empty);
    botAnswer = botAnswer.Replace(" .", string.Empty);
    botAnswer = botAnswer.Replace(" ,", " ");

    // Each non-empty line becomes its own bot bubble.
    string[] splittedSentences = botAnswer.Split(new char[] { '\n' });

    int splittedSentencesCounter = 0;
    while (splittedSentencesCounter < splittedSentences.Count())
    {
      if (!string.IsNullOrEmpty(splittedSentences[splittedSentencesCounter]))
      {
        AddChatMessage(splittedSentences[splittedSentencesCounter], "laura");
        scrollPosition.y = Mathf.Infinity;
      }

      splittedSentencesCounter++;
    }

    stopAudioArray = false;
    // An all-English answer on the Google text-to-speech engine uses on-device synthesis to files.
    // Any other engine, or any non-English part, uses remote TTS.
    if (localTTS)
    {
      string provider = TTSObject.Call<string>("getProvider");
      if (provider.ToLower().Equals("com.google.android.tts"))
      {
        StartCoroutine(PlaySoundFromFileArray(texts, langs));
      }
      else
      {
        StartCoroutine(PlaySoundArray(texts, langs, texts.Count));
      }
    }
    else 
    {

      StartCoroutine(PlaySoundArray(texts, langs, texts.Count));
    }
    scrollPosition.y = Mathf.Infinity;
    // sendingToBotService is cleared right after playback starts. PlaySoundArray sets it again
    // while it fetches.
    animationList.Clear();
    sendingToBotService = false;
  }

  /// <summary>
  /// Parses an emo marker and starts its expression with the same defaults used during playback,
  /// then waits half a second.
  /// </summary>
  IEnumerator callEmo(string text)
  {
    XmlDocument emotion = new XmlDocument();
    emotion.LoadXml(String.Format("<{0}/>", text));
    XmlElement root = emotion.DocumentElement;
    string emoType = String.Empty;
    string emoVol = String.Empty;
    string duration = String.Empty;
    if (root.Attributes["type"] != null)
    {
      emoType = root.Attributes["type"].Value;
    }
    if (root.Attributes["vol"] != null)
    {
      emoVol = root.Attributes["vol"].Value;
    }
    if (root.Attributes["duration"] != null)
    {
      duration = root.Attributes["duration"].Value;
    }
    if (emoVol == String.Empty && duration == String.Empty)
    {
      StartCoroutine(playEmoSeq0(emoType, "100", "-1.0"));
    }
    else if (emoVol != String.Empty && duration == String.Empty)
    {
      StartCoroutine(playEmoSeq0(emoType, emoVol, "-1.0"));
    }
    else if (emoVol != String.Empty && duration != String.Empty)
    {
      StartCoroutine(playEmoSeq0(emoType, emoVol, duration));
    }
    yield return new WaitForSeconds(0.5f);
  }

  /// <summary>
  /// Arms the LateUpdate return-to-zero countdown at moveToZeroLength steps.
  /// </summary>
  IEnumerator moveBonesToZero()
  {
    Debug.Log("move bones 2 zero");

    boneToZero = true;
    moveToZeroIterator = (int)moveToZeroLength;
    yield return new WaitForSeconds(0);

  }

  /// <summary>
  /// Capitalises the first character. null or empty input gives "".
  /// </summary>
  static string UppercaseFirst(string s)
  {
    Debug.Log("Rupper case first");
    // Check for empty string.
    if (string.IsNullOrEmpty(s))
    {
      return string.Empty;
    }
    // Return char and concat substring.
    return char.ToUpper(s[0]) + s.Substring(1);
  }

  /// <summary>
  /// Stops the activity indicator, capitalises the text, and skips messages that are blank after
  /// trimming. The owner string chooses the bubble style in guiStuff.
  /// </summary>
  void AddChatMessage(string message, string user)
  {
    Debug.Log("add chat message");
    Handheld.StopActivityIndicator();
    message = UppercaseFirst(message);
    if (!string.IsNullOrEmpty(message.Trim()))
    {
      if (chatArray != null)
      {
        chatArray.Add(new ChatMessage(message, user));

        // The log holds at most maxChatLog entries: adding the 101st removes the oldest.
        if (chatArray.Count > maxChatLog)
        {
          chatArray.RemoveAt(0);
        }
        if (userExit)
        {
        }
      }
    }
  }

  /// <summary>
  /// The try only covers starting the coroutine. Exceptions raised after its first yield are not
  /// caught here.
  /// </summary>
  private void startLocation()
  {
    try
    {
      StartCoroutine(_startLocation());
    }
    catch (Exception)
    {
    }

  }

  /// <summary>
  /// Takes one location reading, then stops the service. It runs only when the user has location
  /// enabled, this is not the first launch, and the id contains "user".
  /// </summary>
  public IEnumerator _startLocation()
  {
    Debug.Log("start location");
    Handheld.StartActivityIndicator();
    if (Input.location.isEnabledByUser && firstRun != 0 && chatUserId.Contains("user"))
    {
      bool loc = true;
      try
      {
        // Requests 10 m desired accuracy and a 10 m update distance.
        Input.location.Start(10f, 10f);
      }
      catch
      {
        AddChatMessage("location is disabled", "laura");
        loc = false;
      }

      if (loc)
      {
        // Wait until service initializes
        int maxWait = 8;
        // Waits at most 8 s, one second per step, for the service to leave Initializing.
        while (Input.location.status == LocationServiceStatus.Initializing && maxWait > 0)
        {
          yield return new WaitForSeconds(1);
          maxWait--;
        }

        try
        {
          // Service didn't initialize in 8 seconds
          if (maxWait < 1)
          {
            print("Timed out");
            Input.location.Stop();
          }

          // Connection has failed
          if (Input.location.status == LocationServiceStatus.Failed)
          {
            print("Unable to determine device location");
            Input.location.Stop();
          }
          else if (Input.location.status == LocationServiceStatus.Running)
          {
            // Access granted and location value could be retrieved
            LocationInfo locationInfo = Input.location.lastData;
            // Formatted with the current culture, so a comma decimal separator can appear;
            // AskBot's "0,0" check covers that case.
            latitude = locationInfo.latitude.ToString();
            longitude = locationInfo.longitude.ToString();
            Input.location.Stop();
          }
        }
        catch
        {
        }
      }
    }
  }

  public void ShowFooter(bool show)
  {
    showFooter = show;
  }

  /// <summary>
  /// Entry point for recognised speech. It marks the input as ASR, echoes the text without its
  /// confidence tag unless the last reply hid it, then sends the full message to AskBot.
  /// </summary>
  public void SpeechRecognitionReceived(string message)
  {
    comingFromASR = true;
    Debug.Log("speech recognition received");
    Handheld.StopActivityIndicator();

    if (showUserInput)
    {
      if (message.IndexOf("<confidence") != -1)
      {
        string temp = message.Remove(message.IndexOf("<confidence"));
        AddChatMessage(temp, "user");
        scrollPosition.y = Mathf.Infinity;
      }
      else
      {
        AddChatMessage(message, "user");
        scrollPosition.y = Mathf.Infinity;
      }
    }
    
    // The message goes with its confidence tag still attached, so AskBot can extract the tag.
    StartCoroutine(AskBot(message));

  }



  public bool checkIfFileExists(string fileName)
  {
    Debug.Log("chack if file exists");
    if (File.Exists(Application.persistentDataPath + "/" + fileName))
    {
      return true;
    }
    else
    {
      return false;
    }
  }

  /// <summary>
  /// Downloads the emos/files.txt index once if it is absent, waiting a frame at a time while the
  /// client is busy. It then starts, without waiting, a download for every listed name that
  /// resolves inside persistentDataPath.
  /// </summary>
  IEnumerator downloadAllEmos()
  {
    if (!File.Exists(Application.persistentDataPath + "/files.txt"))
    {
      WebClient wcc = new WebClient();
      wcc.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");

      wcc.DownloadFileCompleted += delegate(System.Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
      {
        return;
      };
      wcc.DownloadProgressChanged += delegate(System.Object sender, System.Net.DownloadProgressChangedEventArgs e)
      {
        return;
      };
      wcc.DownloadFileAsync(new System.Uri(globalScript.wsUrl + "emos/files.txt"), Application.persistentDataPath + "/files.txt");
      while (wcc.IsBusy) yield return null;
    }


    if (File.Exists(Application.persistentDataPath + "/files.txt"))
    {
      string[] allLines = File.ReadAllLines(Application.persistentDataPath + "/files.txt");

      // Each line is a file name relative to the emos/ folder on the service.
      for (var i = 0; i < allLines.Count(); i++)
      {
        WebClient wc = new WebClient();
        wc.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");
        wc.DownloadFileCompleted += delegate(System.Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
          return;
        };
        wc.DownloadProgressChanged += delegate(System.Object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
          return;
        };
        if (IsInsideFolder(Application.persistentDataPath, allLines[i]))
        {
          wc.DownloadFileAsync(new System.Uri(globalScript.wsUrl + "emos/" + allLines[i]), Application.persistentDataPath + "/" + allLines[i]);
        }
      }

    }
    yield return null;
  }

  /// <summary>
  /// Waits for RemoteFile's Download coroutine to finish.
  /// </summary>
  IEnumerator download(string input, string output)
  {
    RemoteFile rf = new RemoteFile(input, output);
    yield return StartCoroutine(rf.Download());
  }

  /// <summary>
  /// Returns the rows of &lt;url&gt;.csv from persistentDataPath and puts the same row lists into
  /// animationList, which is cleared first. When the file is missing, a background download starts
  /// and an empty list is returned. The rows are only available to a later call, after the download
  /// has completed.
  /// </summary>
  public List<List<float>> readEmosCSV(string url, int status)
  {
    animationList.Clear();
    Debug.Log("read emos csv");
    List<List<float>> emoArray = new List<List<float>>();

    // Names that resolve outside the data folder return an empty list and are never downloaded.
    if (!IsInsideFolder(Application.persistentDataPath, url + ".csv"))
    {
      return emoArray;
    }

    bool isFileDownloaded = true;
    // A new download starts only when the file is absent and no download for the same name is
    // still busy.
    if (!File.Exists(Application.persistentDataPath + "/" + url+".csv") && !(emosDownloads.ContainsKey(url) && emosDownloads[url].IsBusy))
    {
      isFileDownloaded = false;

      WebClient wck = new WebClient();
      emosDownloads[url] = wck;
      // The download goes to a unique temporary name. A partial file never appears under the real
      // name, so it is never read as a CSV.
      string tempFile = Application.persistentDataPath + "/" + url + ".csv_temp" + Guid.NewGuid();
      wck.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 8.0)");
      wck.DownloadFileCompleted += delegate(System.Object sender, System.ComponentModel.AsyncCompletedEventArgs e)
      {
        isFileDownloaded = true;
        // On success, the temporary file is moved into place unless another download finished
        // first. The temporary file is deleted in every case.
        if (e.Error == null && !File.Exists(Application.persistentDataPath + "/" + url + ".csv"))
          File.Move(tempFile, Application.persistentDataPath + "/" + url + ".csv");
        File.Delete(tempFile);
        return;
      };
      wck.DownloadProgressChanged += delegate(System.Object sender, System.Net.DownloadProgressChangedEventArgs e)
      {
        return;
      };
      wck.DownloadFileAsync(new System.Uri(globalScript.wsUrl + "emos/" + url + ".csv"), tempFile);
    }

    if (File.Exists(Application.persistentDataPath + "/" + url + ".csv"))
    {
      string[] emosCSV = File.ReadAllLines(Application.persistentDataPath + "/" + url + ".csv");
      for (int i = 0; i < emosCSV.Count(); i++)
      {
        // Row 0 is a header and is skipped.
        if (i > 0)
        {
          string[] animArr = emosCSV[i].Split(';');
          List<float> anim = new List<float>();
          for (int j = 0; j < animArr.Length; j++)
          {
            // Commas become dots before invariant parsing, so "0,04;12,5" gives [0.04, 12.5]. A
            // blank or non-numeric cell throws FormatException, which ends the calling coroutine.
            animArr[j] = animArr[j].Replace(",", ".");
            anim.Add(float.Parse(animArr[j], CultureInfo.InvariantCulture));
          }
          animationList.Add(anim);
          emoArray.Add(anim);
        }
      }
    }

    return emoArray;
  }

  /// <summary>
  /// One chat bubble: its text plus the owner string that selects its style.
  /// </summary>
  private class ChatMessage : IComparable<ChatMessage>
  {
    public string message;
    public string owner;

    public ChatMessage(string m, string o)
    {
      owner = o;
      message = m;
    }

    /// <summary>
    /// Every pair compares as equal.
    /// </summary>
    public int CompareTo(ChatMessage other)
    {
      return 0;
    }
  }
}
