/*
 * Drives a microphone button in the chat screen and turns speech into text through an Android
 * speech-recognition activity reached over the Java bridge. OnGUI draws the button on each GUI
 * pass. A press while the mic is enabled fetches the current Unity activity and the recognizer
 * instance, then starts recognition on the Android UI thread. A press while recognition is active
 * sends the stop call instead. OnGUI also polls the recognizer's "getstr" text on each pass: error
 * and cancel markers end the attempt, start and end-of-speech markers are dropped, and any other
 * non-empty text goes to ChatMessages as the recognized utterance. Update keeps the recording
 * plane, the footer and the mic-disabled flag in step with audio playback, pending bot requests
 * and idle state. A separate coroutine uploads the AudioSource clip as trimmed 16-bit samples to a
 * web service and reads an XML reply.
 */
using System;
using System.Collections;
using System.Xml;
using System.Text;
using Random = UnityEngine.Random;

public class SpeechRecognition : UnityEngine.MonoBehaviour
{
    // all the scripts
    Global globalScript;
    ChatMessages chatMessagesScript;
    InfoBoard boardScript;
    
    // time to record
    float timer;
    
	// how long to wait before automatically stopping recording	
    int recordingLimit = 10;

    float recStopTimer;
    int recAutoStopLimit = 2;

    // audio record and playback
    string microphoneName = string.Empty;
    float recordLevel;
    
    /// <summary>
    /// These two flags gate the timer increments in Update, and StopRecording clears both.
    /// </summary>
    bool updateTimer;
    bool updateRecStopTimer;
    /// <summary>
    /// Recomputed on every Update; ShowRecordButton reads it to pick the disabled texture and to
    /// ignore presses.
    /// </summary>
    bool micDisabled;
    /// <summary>
    /// True from a successful press until a result, error or cancel arrives; it drives the plane's
    /// visibility, hides the chat footer, and is what RecordingIsActive reports.
    /// </summary>
    bool showRecordingPlane;
    /// <summary>
    /// Set only by ASRLoadingStart and cleared by ASRLoadingStop; while true the mic is disabled
    /// and the spinner rotates.
    /// </summary>
    bool sendingToASR;
    
    UnityEngine.GameObject recPlane;
    UnityEngine.GameObject recLevel;
    UnityEngine.GameObject recSending;
  
    UnityEngine.Vector3 recLevelStartScale;
    
    UnityEngine.Texture micRecTexture;
    UnityEngine.Texture micDownTexture;
    UnityEngine.Texture micStopTexture;
    UnityEngine.Texture micDisTexture;
    
    /// <summary>
    /// Keeps ShowRecordButton in its recording branch even though Unity's Microphone is not
    /// recording, because recognition runs on the Java side; it is cleared when end-of-speech, an
    /// error or a result is polled.
    /// </summary>
    bool GoogleASRStarted;
    
    UnityEngine.AndroidJavaClass jc;
    UnityEngine.AndroidJavaObject jo;
    /// <summary>
    /// The Java recognizer instance polled through "getstr"; each new press disposes it and fetches
    /// it again.
    /// </summary>
    UnityEngine.AndroidJavaObject speechActivity;
    /// <summary>
    /// The current Unity activity, used as the recognizer's context and to run calls on the UI
    /// thread; the old reference is disposed before it is replaced.
    /// </summary>
    UnityEngine.AndroidJavaObject activityContext;
    
    bool GoogleASRResponse;

    // speech recognition string
    private string recognizerOutput = string.Empty;

    /// <summary>
    /// Holds the last recognized text; it is cleared in Start and on each new press.
    /// </summary>
    private string currentASRInput;

    /// <summary>
    /// Set to 0 by a press and reset to -1 by Update. While it lies in [0, 0.01) Update adds the
    /// frame time and keeps the mic disabled. At 60 fps the first Update after a press takes it
    /// from 0 to about 0.0167 and disables the mic for that frame; the next Update finds it at 0.01
    /// or above and resets it.
    /// </summary>
    float MicDisablingTimer;
    bool MicDisablingTimerActivate;
        
    // returns true if the user is currently using a recording function
    public bool RecordingIsActive()
    {
        return showRecordingPlane;
    }
    
    void Awake()
    {
        globalScript = GetComponent<Global>();
        chatMessagesScript = GetComponent<ChatMessages>();
        boardScript = GetComponent<InfoBoard>();
        
        micRecTexture =  UnityEngine.Resources.Load("mic") as UnityEngine.Texture;
        micDownTexture =  UnityEngine.Resources.Load("mic_down") as UnityEngine.Texture;
        micStopTexture =  UnityEngine.Resources.Load("mic") as UnityEngine.Texture;
        micDisTexture =  UnityEngine.Resources.Load("mic_disabled") as UnityEngine.Texture;
        
        recPlane = UnityEngine.GameObject.Find("Recording Plane");
        recLevel = UnityEngine.GameObject.Find("Recording Level");
        recSending = UnityEngine.GameObject.Find("Record Sending");
        
        // The original scale is kept so the level indicator can return to it whenever nothing is
        // being recorded.
        recLevelStartScale = recLevel.transform.localScale;
        // The spinner stays hidden until ASRLoadingStart shows it.
        recSending.SetActive(false);
    }
    
    IEnumerator Start()
    {
        // The coroutine waits for the user's answer to the microphone permission request; OnGUI
        // draws nothing until HasUserAuthorization reports the permission as granted.
        yield return UnityEngine.Application.RequestUserAuthorization( UnityEngine.UserAuthorization.Microphone );
        
        currentASRInput = String.Empty;
    }
    
    void Update()
    {
        UnityEngine.Input.multiTouchEnabled = false;
        
        recPlane.SetActive(showRecordingPlane);
        recLevel.SetActive(showRecordingPlane);
        
        // The chat footer is hidden whenever the recording plane is shown, and shown again when
        // the plane hides.
        chatMessagesScript.ShowFooter(!showRecordingPlane);
		
        // if recording, update timer
        if(updateTimer)
        {
            timer += UnityEngine.Time.deltaTime;
        }
        
        // if recording stopped, update timer
        if (updateRecStopTimer)
        {
            recStopTimer += UnityEngine.Time.deltaTime;
        }
		
        // if playing sound, the mic is disabled
        if (audio.isPlaying ||
            chatMessagesScript.SendingToBotService() ||
            sendingToASR ||
            chatMessagesScript.idleStatus)
        {
            // Any of these four conditions disables the mic, so a press cannot start recognition
            // while audio plays, a bot request or upload is pending, or the chat is idle.
            micDisabled = true;
        }
        else
        {
            // enable mic
            micDisabled = false;
            
            if (MicDisablingTimer >= 0 && MicDisablingTimer < 0.01f)
            {
                MicDisablingTimer += UnityEngine.Time.deltaTime;
				micDisabled = true;
            }
			else
			{
                micDisabled = false;
				MicDisablingTimer = -1;
				MicDisablingTimerActivate = false;
			}
        }
        
        // While uploading, the level indicator is hidden and the spinner turns 200 degrees per
        // second about its z axis.
        if (sendingToASR)
        {
            recLevel.SetActive(false);
            recSending.transform.Rotate(0, 0, 200 * UnityEngine.Time.deltaTime);
        }
    }
    
    void OnGUI()
    {
        // if permission is given to use microphone
        if( UnityEngine.Application.HasUserAuthorization( UnityEngine.UserAuthorization.Microphone ) )
        {
            // The first GUI pass only picks the first listed device, so the button first appears
            // on a later pass; with no devices the message is shown again on every pass.
            if(microphoneName == string.Empty)
            {
                // get name of all the connected microphones
                if( UnityEngine.Microphone.devices.Length > 0 )
                {
                    // microphoneName is set to the first microphone device
                    microphoneName = UnityEngine.Microphone.devices[0];
                }
                else
                {
                    boardScript.ShowMessage("Microphone not found");
                }
            }
            else // if microphone could be found
            {
                // -------  BUTTONS  ---------
                ShowRecordButton();
                // -------  BUTTONS  ---------
            }
            
            UnityEngine.Handheld.SetActivityIndicatorStyle( UnityEngine.AndroidActivityIndicatorStyle.Small );
            
                if (speechActivity != null)
                {
                    // The polled text replaces recognizerOutput on each pass, so values set
                    // elsewhere last only until the next poll while a recognizer exists.
                    recognizerOutput = speechActivity.Call<string>("getstr");
                }
                
                if (recognizerOutput != null)
                {
                    // if cancelled by user
                    if (recognizerOutput.Contains("<error=\"cancelled by user\""))
                    {
                        recognizerOutput = string.Empty;
                        GoogleASRStarted = false;
                        ASRLoadingStop();
                        showRecordingPlane = false;
                    }
                    if (recognizerOutput.Contains("<error=\""))
                    {
                        boardScript.ShowMessage("I didn't hear it clearly...");
                        
                        recognizerOutput = string.Empty;
                        GoogleASRStarted = false;
                        ASRLoadingStop();
                        showRecordingPlane = false;
                    }
                    // End-of-speech clears the started flag but leaves the plane up; the marker
                    // text is cleared so it is not taken as a result.
                    if (recognizerOutput.Contains("<endofspeech/>"))
                    {
                        recognizerOutput = string.Empty;
                        GoogleASRStarted = false;
                    }
                    if (recognizerOutput.Contains("<startofspeech/>"))
                    {
                        recognizerOutput = string.Empty;
                    }
                    // Anything still non-empty is treated as recognized speech. Text that
                    // contained any marker has already been cleared in full above.
                    if (recognizerOutput.Length > 0)
                    {
                        GoogleASRStarted = false;
                        ASRLoadingStop();
                        showRecordingPlane = false;
                        chatMessagesScript.SpeechRecognitionReceived(recognizerOutput);
                        
                        currentASRInput = recognizerOutput;
                        
                        recognizerOutput = string.Empty;
                    }
                }
        }
    }
    
    void ShowRecordButton()
    {
        UnityEngine.GUIStyle btnStyle = new UnityEngine.GUIStyle();
        
        // The button is a square one-ninth of the screen height, centred horizontally, with its
        // top at height/1.16; on a 1920-pixel-high screen that is about 213 pixels, starting about
        // 1655 pixels down.
        float size = UnityEngine.Screen.height / 9f;
        UnityEngine.Rect recordButton = new UnityEngine.Rect(UnityEngine.Screen.width / 2 - size / 2, UnityEngine.Screen.height / 1.16f, size, size);
        
        // While uploading, a stop-textured button is drawn at the same spot, and its click result
        // is not used.
        if (sendingToASR)
        {
            btnStyle.normal.background = (UnityEngine.Texture2D)micStopTexture;
            UnityEngine.Rect recordStopButton = new UnityEngine.Rect(UnityEngine.Screen.width / 2 - size / 2, UnityEngine.Screen.height / 1.16f, size, size);
            UnityEngine.GUI.Button(recordStopButton, string.Empty, btnStyle);
        }

        // -------------------------------------------------
        // if nothing is being recorded
        // -------------------------------------------------
        if (!UnityEngine.Microphone.IsRecording(microphoneName) && !GoogleASRStarted || chatMessagesScript.idleStatus)
        {
            if (!sendingToASR)
            {
                recLevel.transform.localScale = recLevelStartScale;

                if (micDisabled || chatMessagesScript.idleStatus) // if mic disabled
                {
                    btnStyle.normal.background = (UnityEngine.Texture2D)micDisTexture;
                    btnStyle.active.background = (UnityEngine.Texture2D)micDisTexture;
                }
                else // if mic enabled
                {
                    btnStyle.normal.background = (UnityEngine.Texture2D)micRecTexture;
                    btnStyle.active.background = (UnityEngine.Texture2D)micDownTexture;
                }
    
                if(UnityEngine.GUI.Button(recordButton, string.Empty, btnStyle))
                {
                    if (chatMessagesScript.idleStatus)
                    {
                        return;
                    }
                    
                    recognizerOutput = string.Empty;

                    // The disabling timer is started only if it is not already running, so
                    // repeated presses do not restart it.
                    if (!MicDisablingTimerActivate)
                    {
                        MicDisablingTimer = 0;
                        MicDisablingTimerActivate = true;
                    }
                    
                    // This reads the flag from the last Update, so the press that started the
                    // timer can still go through.
                    if (micDisabled)
                    {
                        return;
                    }
                    
                    boardScript.HideMessage();
                    
                    jc = null;
                    jo = null;
                    
                    showRecordingPlane = true;
                    
                    // The old recognizer reference is released so a fresh instance is fetched and
                    // given the current context.
                    if (speechActivity != null) speechActivity.Dispose();
                    speechActivity = null;
                    
                    GoogleASRStarted = true;
                    
                    if (speechActivity == null)
                    {
                        using (UnityEngine.AndroidJavaClass playerClass = new UnityEngine.AndroidJavaClass("com.unity3d.player.UnityPlayer"))
                        {
                            if (activityContext != null) activityContext.Dispose();
                            activityContext = playerClass.GetStatic<UnityEngine.AndroidJavaObject>("currentActivity");
                        }
                        
                        using (UnityEngine.AndroidJavaClass speechActivityClass = new UnityEngine.AndroidJavaClass("com.tilde.laura.SpeechRecognitionActivity"))
                        {
                            if(speechActivityClass != null)
                            {
                                speechActivity = speechActivityClass.CallStatic<UnityEngine.AndroidJavaObject>("instance");
                                speechActivity.Call("setContext", activityContext);
                                
                                // Both Java calls are posted to the Android UI thread; a press
                                // passes "1" to startGoogleASR and the stop button passes "0".
                                activityContext.Call("runOnUiThread", new UnityEngine.AndroidJavaRunnable(() =>
                                {
                                    speechActivity.Call("initSpeech");
                                    speechActivity.Call("startGoogleASR", "1");
                                }));
                            }
                        }
                    }
                    
                    currentASRInput = String.Empty;
                }
            }
        }
        // -------------------------------------------------------
        // if currently recording
        // -------------------------------------------------------
        else
        {
            // record level
            recordLevel = GetRecordingLevel();
            recordLevel = Random.Range(-0.6f, 0.6f);
            
            // The target scale offsets x and y by recordLevel. The Lerp factor of deltaTime*10
            // moves the scale about a sixth of the way there per frame at 60 fps, which smooths
            // the jitter.
            UnityEngine.Vector3 levelSize = new UnityEngine.Vector3(recLevelStartScale.x + recordLevel, 
                                                      recLevelStartScale.y + recordLevel,
                                                      recLevel.transform.localScale.z);
            
            recLevel.transform.localScale = UnityEngine.Vector3.Lerp(recLevel.transform.localScale, levelSize, UnityEngine.Time.deltaTime * 10);
            
            btnStyle.normal.background = (UnityEngine.Texture2D)micStopTexture;
            btnStyle.active.background = (UnityEngine.Texture2D)micStopTexture;
            UnityEngine.Vector3 recLevelPos = new UnityEngine.Vector3(1.26f, -8.27f, 32.4f);
            recLevel.transform.localPosition = recLevelPos;

            // cancel
            UnityEngine.Rect recordStopButton = new UnityEngine.Rect(UnityEngine.Screen.width / 2 - size / 2, UnityEngine.Screen.height / 1.16f, size, size);
            if(UnityEngine.GUI.Button(recordStopButton, string.Empty, btnStyle))
            {
                // Stopping fetches the instance again, resets its context and posts
                // startGoogleASR("0") on the UI thread. The class handle is disposed in finally
                // even if a call throws. The outcome then arrives through the getstr polling in
                // OnGUI.
                if (speechActivity != null)
                {
                    UnityEngine.AndroidJavaClass speechActivityClass = new UnityEngine.AndroidJavaClass("com.tilde.laura.SpeechRecognitionActivity");
                    
                    try
                    {
                        if(speechActivityClass != null)
                        {
                            speechActivity.Dispose();
                            speechActivity = speechActivityClass.CallStatic<UnityEngine.AndroidJavaObject>("instance");
                            speechActivity.Call("setContext", activityContext);
                            
                            activityContext.Call("runOnUiThread", new UnityEngine.AndroidJavaRunnable(() =>
                            {
                                speechActivity.Call("startGoogleASR", "0");
                            }));
                        }
                    }
                    finally
                    {
                        if (speechActivityClass != null) speechActivityClass.Dispose();
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// StopRecording resets both timers, hides the plane and spinner, and plants the cancel marker.
    /// The next OnGUI pass acts on that marker only when no recognizer exists, because otherwise
    /// the polled value replaces it first.
    /// </summary>
    void StopRecording()
    {
        updateTimer = false;
        updateRecStopTimer = false;
        timer = 0;
        recStopTimer = 0;
        showRecordingPlane = false;
        ASRLoadingStop();
        
        recognizerOutput = "<error=\"cancelled by user\"";
    }
    
    void ASRLoadingStart()
    {
        recSending.SetActive(true);
        sendingToASR = true;
    }
    
    void ASRLoadingStop()
    {
        recSending.SetActive(false);
        sendingToASR = false;
    }
    
    /// <summary>
    /// Reads the whole clip as interleaved floats (samples times channels), converts them to 16-bit
    /// bytes and posts them. Each failure stage shows a message, drops the clip, stops the spinner
    /// and hides the plane before ending.
    /// </summary>
    IEnumerator SpeechToText()
    {
        byte[] byteSamples = null;
        
        try // just in case GetData will fail for some reason
        {
            // Getting a AudioClip
            float[] samples = new float[audio.clip.samples * audio.clip.channels];
            audio.clip.GetData(samples, 0);
            byteSamples = ConvertFloatToByteArray(samples);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(e.Message);
            boardScript.ShowMessage("Please repeat your text.");
            audio.clip = null;
            
            ASRLoadingStop();
            showRecordingPlane = false;
            
            yield break;
        }
        
        // Uploading to server
        UnityEngine.WWWForm form = new UnityEngine.WWWForm();
        form.AddBinaryData("audio", byteSamples, "audio.wav", "audio/wav");
        // Channel count and sample rate are sent as separate fields because the byte payload
        // carries only raw samples.
        form.AddField("channels", audio.clip.channels);
        form.AddField("hz", audio.clip.frequency);

        UnityEngine.WWW www = new UnityEngine.WWW(globalScript.wsUrl + "SpeechToText.aspx", form);
        yield return www;

        // Catching errors from www
        if (www.error != null)
        {
            boardScript.ShowMessage("No internet connection.");
            audio.clip = null;
            
            ASRLoadingStop();
            showRecordingPlane = false;
            
            yield break;
        }
        
        // The reply is expected to hold a "type" node (error, retry or success) and, for error and
        // success, a "data" node with the message or the recognized text.
        XmlDocument respXml = new XmlDocument();

        try
        {
            respXml.LoadXml(www.text);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(e.Message);
            UnityEngine.Debug.LogError(www.text);
            boardScript.ShowMessage("Please repeat your text.");
            audio.clip = null;
            
            ASRLoadingStop();
            showRecordingPlane = false;
            
            yield break;
        }

        // The spinner and plane are cleared only when a type node exists.
        if (respXml.SelectSingleNode("//type") != null)
        {
            ASRLoadingStop();
            showRecordingPlane = false;

            // if error received
            if (respXml.SelectSingleNode("//type").InnerText.Equals("error"))
            {
                UnityEngine.Debug.LogError(respXml.SelectSingleNode("//data").InnerText);
                boardScript.ShowMessage("Please repeat your text.");
                audio.clip = null;
            }
            // if "retry" received (server didn't understand speech)
            if (respXml.SelectSingleNode("//type").InnerText.Equals("retry"))
            {
                boardScript.ShowMessage("Please repeat your text.");
                audio.clip = null;
            }
            // if data received
            if (respXml.SelectSingleNode("//type").InnerText.Equals("success"))
            {
                string asrResponse = respXml.SelectSingleNode("//data").InnerText;
                
                chatMessagesScript.SpeechRecognitionReceived(asrResponse);
                audio.clip = null;
            }
        }
    }

    /// <summary>
    /// Strips CR and LF, halves runs of double spaces in one non-overlapping pass, then encodes
    /// each space as %20. For example, "a  b\n" becomes "a%20b", while four spaces become two and
    /// then "%20%20".
    /// </summary>
    string PrepareString(string input)
    {
        string newString = input;
        newString = newString.Replace("\n", String.Empty);
        newString = newString.Replace("\r", String.Empty);
        newString = newString.Replace("  ", " ");
        newString = newString.Replace(" ", "%20");
        return newString;
    }
    
    /// <summary>
    /// Takes the 128 samples just before the microphone's write position and finds the largest
    /// squared sample. The square root of that is the absolute peak, which is then doubled: a peak
    /// of -0.3 gives 0.09, then 0.3, and returns 0.6. A write position of 0 returns 0.
    /// </summary>
    float GetRecordingLevel()
    {
        if( UnityEngine.Microphone.GetPosition(microphoneName) > 0)
        {
            int clipLength = 128;
            
            // if clip length is set to a high value (ex. 10s), then the loudness data gets mixed up (stuck in one value)
            float[] loudFrame = new float[clipLength];
            int startPos = UnityEngine.Microphone.GetPosition(microphoneName) - (clipLength + 1);
            audio.clip.GetData(loudFrame, startPos);
            
            float levelMax = 0;
            
            for (int i = 0; i < clipLength; ++i)
            {
                float wavePeak = loudFrame[i] * loudFrame[i];
                
                if (levelMax < wavePeak)
                {
                    levelMax = wavePeak;
                }
            }
            
            return UnityEngine.Mathf.Sqrt(levelMax) * 2;
        }
        
        return 0;
    }

    /// <summary>
    /// Trims leading and trailing samples whose magnitude is below 0.00001, scales each kept float
    /// by 32767 with truncation to Int16, and writes two bytes per sample in the machine's byte
    /// order. For example, 0.5 becomes 16383. All-silent input leaves start at Length and end at
    /// Length-1, so the result is empty.
    /// </summary>
    byte[] ConvertFloatToByteArray(float[] rawAudio)
    {
        int start = 0;
        int end = rawAudio.Length - 1;
        
        // find begin for audio
        while (start < rawAudio.Length && System.Math.Abs(rawAudio[start]) < 0.00001)
        {
            start++;
        }
        
        // find end point for audio
        while (System.Math.Abs(rawAudio[end]) < 0.00001 && end > start)
        {
            end--;
        }
        
        // temporary storage for cut audio
        short[] temp = new short[end - start + 1];
        
        // storage for conversion float to byte
        byte[] byteAudio = new byte[(end - start + 1) * 2];
        
        int rescaleFactor = 32767; //to convert float to Int16
        
        // conver from float to byte
        for (int i = start; i <= end; i++)
        {
            // cut unnecessary parts and float => byte data convert
            temp[i - start] = (short)(rawAudio[i] * rescaleFactor);
            
            byte[] byteArr = BitConverter.GetBytes (temp [i - start]);
            byteArr.CopyTo (byteAudio, (i - start) * 2);
        }
        
        return byteAudio;
    }
}
