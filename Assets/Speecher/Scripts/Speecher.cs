/*
 * Drives lip-sync facial animation on a rig of lip, face and extra bones. At start it records each
 * bone's current local position and rotation into numbered pose slots, and a frame later replaces
 * them with slots read from a binary structure resource when one exists. Load reads a binary visem
 * resource and an AudioClip into a named entry of the speech stack. Play rebuilds three generated
 * clips, sp_speak, sp_mimic and sp_bones, from that entry's keys through AddKey, then starts the
 * audio and the tracks together. SpeechStatment and SpeechError are shared state read by Ready,
 * Update and the queue, so a load must finish before Play does anything.
 */
using UnityEngine;
using System;
using System.Collections;
using ScriptArray = UnityScript.Lang.Array;

[Serializable]
[RequireComponent (typeof(AudioSource))]
public class Speecher : MonoBehaviour {
	private bool ShowDebugLog = false;
	private bool ShowBoneStructureOnLoad = false;
		
	/// <summary>
	/// Used by ResetDataPath: its first four characters are read whenever it is non-empty, so a
	/// non-empty value needs at least four characters.
	/// </summary>
	public string ResourcePath="/Resources/";
	/// <summary>
	/// When true, Start begins loading the structure resource named after this GameObject plus
	/// ".structure".
	/// </summary>
	public bool LoadFile = true;
	
	/// <summary>
	/// Lips, Face and Bones are concatenated in this order into _bones and localPath. A bone's
	/// index is therefore its position in Lips; or Lips.Length plus its position in Face; or
	/// Lips.Length + Face.Length plus its position in Bones.
	/// </summary>
	public GameObject[] Lips;
	public GameObject[] Face;
	/// <summary>
	/// Bones[0] lands at index Lips.Length + Face.Length, the bone keyed by track 2 and used as the
	/// head by LoadHeadBonesState. Bones[1] is the single bone keyed by track 3.
	/// </summary>
	public GameObject[] Bones;
	
	/// <summary>
	/// Ready requires exactly 1. Update moves 2 back to 1 once the audio source stops playing.
	/// </summary>
	public int SpeechStatment = 0; 	// -1 - script not ready
				   			// 0 - ready
				   			// 1 - ready to play
				   			// 2 - played
				   			// 5 - Loading...
	
	private int SpeechError = 0;	// 0 - No error
					// 1 - Can't load structure file
					// 2 - Can't load visem file
					// 3 - Can't load audio file
					// 4 – NameFile variable empty
					// 5 - Error while visem file
					// 6 - Error while audio file
					// 7 - Error while structure file	
					
	private string BoneErrorMsg = string.Empty;
	private string VisemErrorMsg = string.Empty;			
	private string AudioErrorMsg = string.Empty;
	private string SpeechErrorExt = string.Empty;
	
	/// <summary>
	/// Compared with the float at the start of both binary files; a mismatch only logs a warning.
	/// LoadBoneFile reads bone names only when the file's version is above 1.
	/// </summary>
	public int version=2;
	
	private string BoneRoot = "BoneRoot";
	/// <summary>
	/// While true, FindPath recomputes BoneRoot on every call; otherwise it returns the stored
	/// string.
	/// </summary>
	private bool FindBoneRoot = true;
	private string FileName = string.Empty;
			
	/// <summary>
	/// Indices 0 to 2 are the weights of sp_speak, sp_mimic and sp_bones, and index 3 is the weight
	/// of the extra animation. Entries 0 to 2 are unboxed with a (float) cast, so they must stay
	/// boxed floats; entry 3 goes through Convert.ToSingle, which accepts the boxed int 1.
	/// </summary>
	private ScriptArray TrackWeight = new ScriptArray(new object[]{0.6f,0.3f,0.3f,1});
	/// <summary>
	/// Layers in the same track order, unboxed with an (int) cast, so they must stay boxed ints.
	/// </summary>
	private ScriptArray TrackLayer = new ScriptArray(new object[]{10,9,8,7});
	
	/// <summary>
	/// Degrees of the Euler offsets that LoadHeadBonesState applies to the head's rest rotation.
	/// </summary>
	private float HeadRotationAngle = 3;
	/// <summary>
	/// Key times arrive as frame numbers and are divided by this to get seconds; for example, frame
	/// 45 becomes 1.5 seconds.
	/// </summary>
	private int fps = 30;
	 
	// - 0 "sp_speak" tongue && jaw
	// - 1 "sp_mimic" face mimic
	// - 2 "sp_bones" lashes & brows 
	private AnimationState ExtAnimation;
	/// <summary>
	/// Fade length passed to animation.Blend in PlayAnimation.
	/// </summary>
	private float ExtAnimationFadeIn;
	private int ExtAnimationLayer=11;
	
	

	private int StoreBoneState = 0;
	private bool InitComplete = false;
	
	/// <summary>
	/// A three-level table: curve track 0 to 2, then bone index, then seven AnimationCurves in
	/// localName order. SpeechReset rebuilds it empty.
	/// </summary>
	private ScriptArray AnimationCurves;
	/// <summary>
	/// GameObjects in Lips, Face, Bones order. LoadBoneFile may swap entries to follow the file's
	/// name order, moving localPath entries with them.
	/// </summary>
	public ScriptArray _bones = new ScriptArray();
	public int BonesCount=0;
	/// <summary>
	/// Per bone, a list of Vector3 poses indexed by slot; BonesKeysRotation holds the matching
	/// Quaternions. AddKey reads slot phoneme plus a per-track offset from both.
	/// </summary>
	public ScriptArray BonesKeysPosition = new ScriptArray();
	public ScriptArray BonesKeysRotation;
	/// <summary>
	/// Number of bones AddKey keys, starting at OnlyBoneN, when OnlyBoneN is positive.
	/// </summary>
	private int BrowBonesCount=1;
	

	
	/// <summary>
	/// One clip per entry of TrackName. SpeechReset replaces all three with new clips, and
	/// StoreAnimationTrack registers them under the track names.
	/// </summary>
	private AnimationClip[] BonesAnimationClip=new AnimationClip[3];
	private Vector3[] HeadKeysRotation = new Vector3[5];
	private byte[] HeadKeysRotationStep = new byte[5];
	/// <summary>
	/// Integer part of the last frame passed to AnimationCursor.
	/// </summary>
	private int Cursor = 0;
	
	

	/// <summary>
	/// Transform property names for SetCurve. Each index matches the curve index inside
	/// AnimationCurves: three position components, then four rotation components.
	/// </summary>
	private ScriptArray localName = new ScriptArray(new object[]{
		"localPosition.x",
		"localPosition.y",
		"localPosition.z",
		"localRotation.x",
		"localRotation.y",
		"localRotation.z",
		"localRotation.w",
	});
		
	
	/// <summary>
	/// Number of curve tracks SpeechReset builds in AnimationCurves.
	/// </summary>
	private int TracksCount=3;
	/// <summary>
	/// Highest pose slot index after PrepareSpeechStart (30), later overwritten with the slot count
	/// read from the structure file header.
	/// </summary>
	public int TrackLength = 0;
	/// <summary>
	/// Index t here matches BonesAnimationClip[t] and track t of AnimationCurves.
	/// </summary>
	private ScriptArray TrackName = new ScriptArray(new object[] {"sp_speak","sp_mimic","sp_bones"});
	/// <summary>
	/// Per-bone path passed to SetCurve: the ancestor path from FindPath plus the bone's own name.
	/// </summary>
	private ScriptArray localPath = new ScriptArray();
	

	
	private string DataPath = string.Empty;
	
	/// <summary>
	/// Busy flags. While one is set, a new call of the matching loader does nothing. Load also
	/// waits while the audio or visem flag is set.
	/// </summary>
	private bool isLoadAudioFile = false;
	private bool isLoadBoneFile = false;
	private bool isLoadVisemFile = false;
	/// <summary>
	/// Set at the end of Start; Load waits for it before touching SpeechStack.
	/// </summary>
	public bool SpeechStarted = false;
	
	/// <summary>
	/// Names waiting to play. QueuePlay makes Update call QueueGo each frame, QueueRunPlay tells
	/// SpeechPlay to keep the queue, and QueueBusy guards QueueGo.
	/// </summary>
	private ScriptArray Queue = new ScriptArray();
	private bool QueuePlay = false;
	private bool QueueRunPlay = false;
	private bool QueueBusy = false;
	
	
	/// <summary>
	/// Each entry is an array: slot 0 holds the name, slots 1 to 5 hold key lists for visem tracks
	/// 0 to 4, slot 8 holds an optional AnimationState and slot 10 holds the AudioClip.
	/// </summary>
	private ScriptArray SpeechStack;
	/// <summary>
	/// -1 when no entry is loaded into the curves. Play skips the copy when the requested entry is
	/// already here.
	/// </summary>
	private int CurrentSpeechStackPosition = -1;
	 		
	
	public virtual void OnGUI () {
		
	}
	
	
	/// <summary>
	/// Rewinds the audio and all three tracks to time zero and re-enables the tracks at speed 1.
	/// This undoes the speed 0 left by AnimationCursor, Stop or SpeechPause.
	/// </summary>
	public virtual void SpeechPreparePlay () {

		audio.time=0;
		animation["sp_speak"].time=0;
		animation["sp_mimic"].time=0;
		animation["sp_bones"].time=0;		
		initAnimationStates(1);
	}
	

	
	
	/// <summary>
	/// Acts only while SpeechStatment is 1 and the name exists in the stack; otherwise it ends
	/// silently. QueueRunPlay is captured on entry and restored after the copy, because QueueGo
	/// resets the field as soon as this coroutine first yields. SpeechPlay, started next, reads the
	/// flag synchronously to decide whether to keep the queue.
	/// </summary>
	public virtual IEnumerator Play (object AnimationName) {
		var QueueRun = QueueRunPlay;
		if(ShowDebugLog) Debug.Log("Play("+AnimationName+")");
		var AN = GetAnimationPositionInStack((string)AnimationName);
		
		if(SpeechStatment==1) {	// play animation if ready to play

			if(ShowDebugLog) Debug.Log("SpeechPlay AN = "+AN);
		
			if (AN!=-1) {
				// The copy spans several frames, so waiting for it keeps SpeechPlay from starting
				// on half-built curves.
				if(AN!=CurrentSpeechStackPosition) yield return StartCoroutine(CopyAnimationFromStack(AN));
				QueueRunPlay = QueueRun;
				
				CurrentSpeechStackPosition = AN;
				if(ShowDebugLog) Debug.Log("SpeechPlay idx = "+AN);
				StartCoroutine(SpeechPlay());
				QueueRunPlay = false;
			}
		}		
	}
	
	
	
	
	/// <summary>
	/// Starts the queue head only when Ready sees state 1 with no error. The next item therefore
	/// waits until Update turns state 2 back to 1 after the audio ends. An empty queue switches
	/// queued playback off.
	/// </summary>
	public virtual void QueueGo () {
		if(!QueueBusy && Ready()) {
			QueueBusy = true;
			
			if(Queue.length>0) {
				if(ShowDebugLog) Debug.Log("Start queue "+Queue[0]+" Queue.length "+Queue.length);
				
				// Set around the call so that Play captures true during the synchronous part of
				// its start.
				QueueRunPlay = true;
				StartCoroutine(Play(Queue[0]));
				QueueRunPlay = false;
				
				Queue.Shift();
				if(ShowDebugLog) Debug.Log(" Queue.length "+Queue.length);
				QueueBusy = false;
			} else {
				QueueBusy = false;
				QueuePlay = false;
			}
		}
	}
	
	/// <summary>
	/// Accepts only names already in the stack and returns false for any other name. The same name
	/// may be queued repeatedly and plays once per entry.
	/// </summary>
	public virtual bool PlayQueued (object AName) {
		if(GetAnimationPositionInStack((string)AName)!=-1) {
			QueuePlay=true;
			Queue.Add(AName);
			return true;
		}
		return false;
	}
	
	
	public virtual void PlayAnimation(object EName){
		// Blends the named state in only while nothing on the Animation component is playing,
		// using TrackWeight[3] as the target weight.
		if(Boo.Lang.Runtime.RuntimeServices.ToBool(EName)&&animation.isPlaying==false ) animation.Blend((string)EName,Convert.ToSingle(TrackWeight[3]),ExtAnimationFadeIn);
	}
	
	
	public virtual int CurrentPlayed() { return(CurrentSpeechStackPosition); }
	
	/// <summary>
	/// Sets state 2, which Update reverts to 1 when the audio stops. A direct play, one not started
	/// from the queue, drops any pending queue.
	/// </summary>
	public virtual IEnumerator SpeechPlay () {
		SpeechStatment = 2;
		
		if(!QueueRunPlay){
			Queue.Clear();
			QueuePlay = false;
		}
		
		SpeechPreparePlay();
		
		
		
		// If the component is already playing, the three tracks are blended to their weights at
		// once. Otherwise the audio starts first, and 0.6 seconds later animation.Play() starts
		// the default clip that initAnimationStates set to sp_speak's clip.
		if(animation.isPlaying) {
			if(ShowDebugLog) Debug.Log("SpeechPlay in play progress");
			audio.Play();
			if(ExtAnimation) PlayAnimation(ExtAnimation.name);
			animation.Blend("sp_bones",(float)TrackWeight[2],0);
			animation.Blend("sp_mimic",(float)TrackWeight[1],0);
			animation.Blend("sp_speak",(float)TrackWeight[0],0);
		} else {
			audio.Play(); 
			yield return new WaitForSeconds(0.6f);
			animation.Play();
		}
		
	
	}

	/// <summary>
	/// Clears the queue and rewinds everything to zero. The following initAnimationStates(0) then
	/// overrides the speed 1 set by SpeechPreparePlay, freezing the tracks. State 1 lets Play start
	/// again.
	/// </summary>
	public virtual void Stop () {
		SpeechStatment = 1;
		Queue.Clear();
		QueuePlay = false;
		
		if(ShowDebugLog) Debug.Log("Speecher : Stop()");
		SpeechPreparePlay();
		initAnimationStates(0);
		audio.Stop();
	}
	
	/// <summary>
	/// Freezes the tracks and pauses the audio without rewinding. State 1 makes Ready and QueueGo
	/// treat the speech as idle.
	/// </summary>
	public virtual void SpeechPause () {
		SpeechStatment = 1;
		initAnimationStates(0);
		if(ShowDebugLog) Debug.Log("SpeechPause()");
		audio.Pause();		
		animation.Stop();
	}
	
	/// <summary>
	/// Re-enables the tracks at speed 1 through initAnimationStates and resumes the paused audio
	/// from its current time.
	/// </summary>
	public virtual void SpeechResume () {
		SpeechStatment = 1;
		if(ShowDebugLog) Debug.Log("SpeechResume()");
		initAnimationStates(1);
		audio.Play();		
	}	
	
	/// <summary>
	/// Polls every half second until Start has finished and no audio or visem load is active, so
	/// calls made together run one after another. An empty name sets error 4. Any other name clears
	/// error 4, finds or creates the entry and starts both loaders.
	/// </summary>
	public virtual IEnumerator Load (object _FileName,object extension) {
	
		while(isLoadAudioFile || isLoadVisemFile || !SpeechStarted){
			yield return new WaitForSeconds(0.5f);
		}

		if(ShowDebugLog) Debug.Log("Loading...Load("+_FileName+", "+extension+")");
		
		if(!string.Empty.Equals(_FileName)) {
		
			if(SpeechError==4) SpeechError = 0;
			var AN = GetAnimationPositionInStack((string)_FileName);
		
			// Reloading an existing name appends keys to that entry's lists, because AddKeyToStack
			// always adds at the end of each list.
			if(AN==-1) AN = NewSpeechStack(_FileName);		

			// The visem resource name is the speech name plus ".visem"; the audio resource uses
			// the bare name.
			StartCoroutine(LoadVisemFile(_FileName+".visem",AN));	// load visem data
			StartCoroutine(LoadAudioFile((string)_FileName,AN));	
			
			
		} else { 
			
			SpeechError = 4; 
		}
	}
	
	/// <summary>
	/// A failed load leaves a nonzero error that keeps this false. Load clears only code 4.
	/// </summary>
	public virtual bool Ready () {
		var isReady = true;
		if(SpeechStatment!=1) isReady = false;
		if(SpeechError!=0) isReady = false;
		return(isReady);
	}
	
	/// <summary>
	/// Linear scan over the name slot. With duplicate names the last match wins, and -1 means not
	/// found. SpeechStack exists only after Start.
	/// </summary>
	public virtual int GetAnimationPositionInStack (string AName) {
		
		var res = -1;
		ScriptArray SS = null;
		for ( var t = 0; t < SpeechStack.length; t++ ) {	
		
			SS = (ScriptArray)SpeechStack[t];	
			if(Equals(SS[0],AName)) { res = t; }
						
		}

		return(res);
	}
	
	public virtual int Error () {
		return(SpeechError);
	}
			
	/// <summary>
	/// Codes outside -1 to 7 give an empty string.
	/// </summary>
	public virtual string ErrorString () {
		var S = string.Empty;			
		switch(SpeechError){
			
			case -1: S = "Script not ready"; break;
			case  0: S = "No error"; break;
			case  1: S = "Structure file not found"; break;
			case  2: S = "Visem file not found"; break;
			case  3: S = "Audio file not found"; break;
			case  4: S = "FileName variable empty"; break;
			
			case  5: S = "Error while downloading visem file : "+VisemErrorMsg; break;
			case  6: S = "Error while downloading visem file : "+AudioErrorMsg; break;
			case  7: S = "Error while downloading structure file : "+BoneErrorMsg; break;
		}
		return(S);	
	}
	
	public virtual int Status () {
		return(SpeechStatment);
	}
	
	/// <summary>
	/// Writes through DebugLog, so nothing appears unless ShowDebugLog is true. State 10, set by
	/// failing loaders, has no case.
	/// </summary>
	public virtual void StatusString () {
		switch(SpeechStatment){
			
			case -1:	DebugLog("Script not ready");		break;
			case  0:	DebugLog("Ready. No data loaded."); 	break;
			case  1:	DebugLog("Ready"); 			break;
			case  2:	DebugLog("Played"); 			break;
			case  3:	DebugLog("Reserve"); 			break;
			case  4:	DebugLog("Reserve"); 			break;
			case  5:	DebugLog("Speech loading..."); 		break;
		}
	}		
	
	/// <summary>
	/// Computes DataPath lazily from ResourcePath on first use.
	/// </summary>
	public virtual string GetDataPath () {
	
		if(DataPath==string.Empty) ResetDataPath(string.Empty);
		return(DataPath);
	}
	
	/// <summary>
	/// Puts the AnimationState with that name into slot 8 of the entry, where
	/// CopyAnimationFromStack later makes it the active extra animation. An unknown name leaves the
	/// slot as it was.
	/// </summary>
	public virtual void AddExtAnimation (object StackPos,string AName) {
		if(AName!=string.Empty) {
			ScriptArray SS = null;
			foreach (AnimationState AS in animation) {
				if(AS.name==AName) {		
					SS=(ScriptArray)SpeechStack[(int)StackPos];
					SS[8] = AS;
					SpeechStack[(int)StackPos] = SS;
				}
			}
		}		
	}
	
	/// <summary>
	/// Sets the live extra animation directly. An unknown name keeps the current one.
	/// </summary>
	public virtual void SetExtAnimation (object AName) {
		if(!string.Empty.Equals(AName)) {
			foreach (AnimationState AS in animation) {
				if(Equals(AS.name,AName)) { 
					ExtAnimation = AS;
				}
			}
		}
	}
	
	public virtual void ClearExtAnimation () {
		ExtAnimation = null;
	}
	
	public virtual void ResetDataPath (object folder) {
	
		
		if(!string.Empty.Equals(folder)){
			DataPath = (string)folder;
		} else {
			var resourcePrefix = string.Empty;

			if(ResourcePath!=string.Empty) {
				for ( var i = 0; i < 4; i++ ) resourcePrefix=resourcePrefix+ResourcePath[i];
			}

			var forLoadInResources = true;
			if(resourcePrefix=="http") forLoadInResources = false;
			if(resourcePrefix=="www.") forLoadInResources = false;
			if(resourcePrefix=="127.") forLoadInResources = false;

			if(forLoadInResources&&!ResourcePath.Contains("./")) DataPath = Application.dataPath+ResourcePath; else DataPath = ResourcePath;

		}
		
		// A leading "./" is replaced by the working directory. For example, "./Speech/" becomes
		// the current directory + "/Speech/".
		if(DataPath.StartsWith("./")){
			var currentPath = System.IO.Directory.GetCurrentDirectory();
			var cPath = DataPath.Substring(1);
			DataPath = currentPath+cPath;
		}
	}
			
	// Use this for initialization
	public virtual void Start () {
		// The order matters. InitBones must fill the bone arrays before SpeechReset sizes the
		// curve table by BonesCount. The structure coroutine runs only up to its first yield here,
		// so its data arrives a frame later, after PrepareSpeechStart has recorded the live pose.
		ResetDataPath(string.Empty);
		
		SpeechStack=new ScriptArray();
		
		BonesKeysPosition=new ScriptArray();
		BonesKeysRotation=new ScriptArray();


		InitBones();

		SpeechReset();
		if(LoadFile) StartCoroutine(LoadBoneFile(DataPath+this.name+".structure"));
		PrepareSpeechStart();
		SpeechStarted = true;
		
		
	}
	
	public virtual void PrepareSpeechStart () {
		// StoreBone decrements nonzero arguments, so q = 0 and q = 1 both write slot 0 and q = 31
		// writes slot 30. Each bone ends with 31 copies of its current pose.
		for(var q = 0; q < 32;q ++){
			StoreBoneState = q; 
			StoreBone(StoreBoneState);
			StoreBoneState+=1;
		}
		
		// Writes the head rotation slots 20 to 28, then sets TrackLength to 30, the highest slot
		// index, before registering the tracks at speed 1.
		LoadHeadBonesState();
		var s1 = (ScriptArray)BonesKeysPosition[0];
		TrackLength = s1.length-1;		
		
		StoreAnimationTrack();
		initAnimationStates(1);
	}
	


	public virtual void Update () {
		if(QueuePlay) QueueGo();
		// Detects the end of playback through the audio source. While an error is set, state 2
		// stays.
		if((SpeechStatment==2)&&(SpeechError==0)&&(!audio.isPlaying)) SpeechStatment = 1;
	}	
	
	
	/// <summary>
	/// Appends an entry holding the name and five empty key lists; slots 8 and 10 are filled later.
	/// The returned index stays valid only until RemoveSpeechStack removes an earlier entry.
	/// </summary>
	public virtual int NewSpeechStack (object Name) {
		var index = SpeechStack.length;
		ScriptArray SS = null;
		if(ShowDebugLog) Debug.Log("NewSpeechStack("+Name+") index = "+index);
		
		SpeechStack[index] = new ScriptArray();
		SS = (ScriptArray)SpeechStack[index];
		SS[0] = Name;	
		SS[1] = new ScriptArray();
		SS[2] = new ScriptArray();
		SS[3] = new ScriptArray();
		SS[4] = new ScriptArray();
		SS[5] = new ScriptArray();
		SpeechStack[index] = SS;
		
		return(index);

	}
	
	/// <summary>
	/// Later entries shift down by one. Resetting the current position makes the next Play always
	/// copy again.
	/// </summary>
	public virtual void RemoveSpeechStack (object pos) {
		var ss = (ScriptArray)SpeechStack[(int)pos];
		ss.Clear();
		SpeechStack[(int)pos] = ss;
		SpeechStack.RemoveAt((int)pos);		
		CurrentSpeechStackPosition = -1;
	}
	
	/// <summary>
	/// Appends a key of time, phoneme and bone filter to visem track trak, stored in slot trak + 1
	/// because slot 0 holds the name. Keys only become curves when CopyAnimationFromStack passes
	/// them to AddKey.
	/// </summary>
	public virtual void AddKeyToStack (int StackPos,float _time,object phoneme,int trak,object OnlyBoneN) {
	
		var track = trak+1;
		ScriptArray SS = null;
		SS = (ScriptArray)SpeechStack[StackPos];
		var SSTrack = (ScriptArray)SS[track];
		var index = SSTrack.length;
		
		ScriptArray SSTrackKey = null;
		
		SSTrack[index] = new ScriptArray();
		SSTrackKey = (ScriptArray)SSTrack[index];

		SSTrackKey[0] = _time;
		SSTrackKey[1] = phoneme;
		SSTrackKey[2] = OnlyBoneN;
		
		SSTrack[index] = SSTrackKey;		
		SS[track] = SSTrack;
		SpeechStack[StackPos] = SS;
	
	}

	/// <summary>
	/// SpeechReset empties all curves and sets state 0. Every stored key of tracks 1 to 5 then goes
	/// through AddKey with the track index one lower, yielding a frame after keys 0, 2, 4 and so
	/// on. Finally the entry's clip and extra animation become current.
	/// </summary>
	public virtual IEnumerator CopyAnimationFromStack (object StackPos) {
		if(ShowDebugLog) Debug.Log("CopyAnimationFromStack("+StackPos+")");
		
		SpeechReset();

		ScriptArray SS = null;
		ScriptArray SS2 = null;
		ScriptArray SS3 = null;
		
		for ( var track = 1; track < 6; track++ ) {	
		
			SS = (ScriptArray)SpeechStack[(int)StackPos];					
			SS2 = (ScriptArray)SS[track];
						
			for (var i = 0; i < SS2.length; i++)
			{
				SS3 = (ScriptArray)SS2[i];	
				// The casts need the time to be a boxed float and the phoneme and filter to be
				// boxed ints, as LoadVisem stores them.
				AddKey((float)SS3[0], (int)SS3[1], track-1,(int)SS3[2]);
				if(i%2==0)  yield return 0;
			}							
		}
		
		audio.clip = (AudioClip)SS[10];
		ExtAnimation = (AnimationState)SS[8];
					

	} 
	
		
	
	// Find path to root bone
	public virtual string FindPath (GameObject obj) {
		if(FindBoneRoot){
			var bone = obj;
			var path = string.Empty;
			
			bone = bone.transform.parent.gameObject;
			while (bone.transform.parent != null) 	{
				path = "/" + bone.name + path;
				bone = bone.transform.parent.gameObject;
			}
			path = "/" + bone.name + path + "/";
			if(ShowDebugLog) Debug.Log("Find Path "+path);
			BoneRoot = path;
		}
		return(BoneRoot);
	}
	
	/// <summary>
	/// Counts from -1 so the first bone lands at index 0; the final +1 turns the last index into a
	/// count. For example, 4 lips, 6 face bones and 3 extra bones give BonesCount 13, and each bone
	/// gets empty key lists.
	/// </summary>
	public virtual void InitBones () {
		var i = 0;
		
		BonesCount = -1;
		for (i=0;i<Lips.Length;i++){ 	
				BonesCount++;
				localPath[BonesCount] = FindPath(Lips[i])+Lips[i].name;
				_bones[BonesCount] = Lips[i].gameObject;
		}
		
		for (i=0;i<Face.Length;i++){ 	
				BonesCount++;
				localPath[BonesCount] = FindPath(Face[i])+Face[i].name;
				_bones[BonesCount] = Face[i].gameObject;
		}
		
		for (i=0;i<Bones.Length;i++){ 	
				BonesCount++;
				localPath[BonesCount] = FindPath(Bones[i])+Bones[i].name;
				_bones[BonesCount] = Bones[i].gameObject;
		}
			
		BonesCount = BonesCount+1;
			
		for (i=0;i<BonesCount;i++) {
			BonesKeysRotation[i] = new ScriptArray();
			BonesKeysPosition[i] = new ScriptArray();
		}
		InitComplete = true;
	}
	
	
	// initialize extanimation state
	public virtual void initExtAnimationStates (object speed_) {
		if(ExtAnimation) {
			if(ShowDebugLog) Debug.Log("InitExtAnimationState "+ExtAnimation);
			ExtAnimation.enabled = true;
			ExtAnimation.weight =Convert.ToSingle(TrackWeight[3]);
			ExtAnimation.layer = (int)TrackLayer[3];
			ExtAnimation.speed = Convert.ToSingle(speed_);
		}		
	}
	
	
	// initialize tracks
	public virtual void initAnimationStates (object speed_) {
		animation.clip =animation["sp_speak"].clip;
			
		animation["sp_speak"].enabled = true;
		animation["sp_speak"].weight = (float)TrackWeight[0];
		animation["sp_speak"].layer = (int)TrackLayer[0];
		animation["sp_speak"].speed = Convert.ToSingle(speed_);
	
		animation["sp_mimic"].enabled = true;
		animation["sp_mimic"].weight = (float)TrackWeight[1];
		animation["sp_mimic"].layer = (int)TrackLayer[1];
		animation["sp_mimic"].speed = Convert.ToSingle(speed_);

		animation["sp_bones"].enabled = true;
		animation["sp_bones"].weight = (float)TrackWeight[2];
		animation["sp_bones"].layer = (int)TrackLayer[2];
		animation["sp_bones"].speed =Convert.ToSingle(speed_);	
		
		initExtAnimationStates(speed_);
		
	}
	
	// store bone clips to animation tracks
	public virtual void StoreAnimationTrack () {
	
		foreach (AnimationState AS2 in animation) {
			if(((IList)TrackName).Contains(AS2.name)) {
				animation.RemoveClip(AS2.name);	
			}
		}
		
		for ( var t = 0; t < TrackName.length; t++ ) {	
			BonesAnimationClip[t].name = (string)TrackName[t];
			animation.AddClip(BonesAnimationClip[t],(string)TrackName[t]);
		}
		
		initAnimationStates(0);
	}
	
	
	// reset current bone array
	public virtual bool SpeechReset () {

		
		SpeechStatment = 0;
		
		BonesAnimationClip[0] = new AnimationClip();
		BonesAnimationClip[1] = new AnimationClip();
		BonesAnimationClip[2] = new AnimationClip();

		StoreAnimationTrack();				
	
		AnimationCurves = new ScriptArray();
		ScriptArray Track = null;
		ScriptArray Curves = null;
					
		for (var track = 0; track < TracksCount; track++){

			AnimationCurves[track] = new ScriptArray();
			Track=(ScriptArray)AnimationCurves[track];
	
			for(var i = 0;i < BonesCount;i++){
			
				Track[i] = new ScriptArray();
				Curves =(ScriptArray)Track[i];
								
				for (int j = 0; j < 7; j++) Curves[j] = new AnimationCurve();
				Track[i] = Curves;	
							
			}
			AnimationCurves[track] = Track;	
		}
		
		ExtAnimation = null;
	
		
		if(ShowDebugLog) Debug.Log("SpeechReset complete");
		return(true);
	}
	
	
	// add key to animation track
	public virtual void AddKey (float _time,int phoneme,int track,int OnlyBoneN) {
		
		if(ShowDebugLog) Debug.Log("function AddKey("+_time+":float, "+phoneme+","+track+","+OnlyBoneN+")");
		
		if((_time>-1)&&(phoneme>-1)) {
			
			_time/=fps;
	
			var Bone = 0;
			var CurvIndex = 0;
			
			var ThisKeyTime = 0;
			var start = 0;
			var end = 0;
			 
				// Track 0 keys the lips from slot 0, and track 1 keys lips and face from slot 10,
				// so phoneme 2 reads slot 12. Tracks 2 and 3 each key one extra bone from slot 19
				// on curve track 2. Track 4 keys the remaining bones from slot 29 on curve track
				// 3.
				if(track==0){
					end   = Lips.Length;
					start = 0;
				} 
				
				if(track==1){
					end   = Lips.Length + Face.Length;
					phoneme+=10;
				} 
				
				if(track==2){
					start = Lips.Length + Face.Length;
					end   = start+1;		
					phoneme+=19;
				} 

				if(track==3){
					start = Lips.Length + Face.Length + 1;
					end   = start+1;
					phoneme+=19;	
					track=2;
				} 				
					
				if(track==4){
					start = Lips.Length + Face.Length + 2;
					end   = BonesCount+1;
					phoneme+=29;	
					track=3;
				} 

				// A positive OnlyBoneN narrows the range to BrowBonesCount bones starting at that
				// index. Zero keeps the track's range, so bone 0 cannot be singled out this way.
				if(OnlyBoneN>0){
					start = OnlyBoneN;
					end = OnlyBoneN+BrowBonesCount;
				}
			
				if(ShowDebugLog) Debug.Log("Track = "+track+" ; Phoneme = "+phoneme+" ; OnlyBoneN = "+OnlyBoneN+" ; start = "+start+" ; end = "+end); 

				
			ScriptArray track_ = null;
			ScriptArray Track = null;
			AnimationCurve Bk = null;	
			ScriptArray TrackTmpKeys = null;
			var TrackTmpPosition=Vector3.zero;
			var TrackTmpRotation=Quaternion.identity;
			AnimationClip clip = null;
			for(Bone=start;Bone<end;Bone++){
				CurvIndex = 0;
				 
				for (var loc=0;loc<3;loc++){
					track_ = (ScriptArray)AnimationCurves[track];
					Track = (ScriptArray)track_[Bone];
					Bk = (AnimationCurve)Track[CurvIndex];
					
					TrackTmpKeys=(ScriptArray)BonesKeysPosition[Bone];
					TrackTmpPosition=(Vector3)TrackTmpKeys[phoneme];
					// AnimationCurve.AddKey returns -1 and adds nothing when a key already exists
					// at that time, so an existing key keeps its value.
					ThisKeyTime = Bk.AddKey(_time,(float)TrackTmpPosition[loc]);
					Track[CurvIndex] = Bk;
					track_[Bone] = Track;
					AnimationCurves[track] = track_;
					CurvIndex++;
				}
		
				for (var loc=0;loc<4;loc++){
					track_ = (ScriptArray)AnimationCurves[track];
					Track = (ScriptArray)track_[Bone];
					Bk = (AnimationCurve)Track[CurvIndex];
					
					TrackTmpKeys =(ScriptArray)BonesKeysRotation[Bone];
					TrackTmpRotation = (Quaternion)TrackTmpKeys[phoneme]	;					
					ThisKeyTime = Bk.AddKey(_time,(float)TrackTmpRotation[loc]);
					Track[CurvIndex] = Bk;
					track_[Bone] = Track;
					AnimationCurves[track] = track_;
					CurvIndex++;
				}
					
				// All seven curves of the bone are set on the track's clip again, so the clip
				// holds the new keys.
				for (var i=0;i<7;i++){	
					clip = BonesAnimationClip[track];	
					track_ = (ScriptArray)AnimationCurves[track];
					Track = (ScriptArray)track_[Bone];
					Bk = (AnimationCurve)Track[i];
					clip.SetCurve((string)localPath[Bone], typeof(Transform), (string)localName[i], Bk);	
					BonesAnimationClip[track] = clip;	
				}

			}
		}	
	}
	
	// Load bone structure file
	public virtual IEnumerator LoadBoneFile (string url) {

		
		// Reads a float version, a float bone count and a float slot count. For version above 1,
		// one length-prefixed name per bone follows, then seven floats per bone and slot. A
		// missing or empty resource sets error 1 and state 10, and leaves the busy flag set so
		// later calls do nothing.
		if(!isLoadBoneFile) {

		var i = 0;
		
		SpeechStatment = 5;
		isLoadBoneFile = true;
		

		var BonesDataFile = (TextAsset)Resources.Load(System.IO.Path.GetFileName(url));
		yield return BonesDataFile;
		
		

		
		
		// A missing resource yields an empty array, which takes the error branch.
		var bytes = BonesDataFile ? BonesDataFile.bytes : new byte[0];	
		
		SpeechStatment = 1;
		if(bytes.Length>0) {
			isLoadBoneFile = true;
			SpeechStatment = 5;
			
			var index = 0;
			
			var fileVersion = BitConverter.ToSingle(bytes, index);
			index += 4;
			
			if(fileVersion!=version) Debug.LogWarning("LoadBonesFile: Current script version is "+version+". File contain data from ver. "+(fileVersion));
			if(ShowDebugLog) Debug.Log("Version "+(fileVersion));
			
			// Counts are stored as floats and rounded. A mismatch only logs, and the loops below
			// still run over BonesCount, so the byte offsets assume the file matches this rig.
			var BonesCount_ = Mathf.RoundToInt(BitConverter.ToSingle(bytes, index));
			index += 4;
			
			if(BonesCount_!=BonesCount) Debug.LogError("LoadBonesFile: Bones structure is not indetical. Project containt "+BonesCount+" _bones. In file "+BonesCount_+" _bones.");
				
			// Replaces the 30 set by PrepareSpeechStart.
			TrackLength = Mathf.RoundToInt(BitConverter.ToSingle(bytes, index));
			index += 4;
			

			
			if(fileVersion>1){
			
			byte bLen = 0;
			var tmpBoneNames = new ScriptArray();
			
			for(i=0;i<BonesCount;i++){
				tmpBoneNames[i] = string.Empty;
				
				// Each name is one length byte followed by that many one-byte characters; for
				// example, the bytes 3, 'J', 'a', 'w' give "Jaw".
				bLen = bytes[index];
				index++;
				for(var x=0;x<bLen;x++){
					tmpBoneNames[i] = (string)tmpBoneNames[i] + (Convert.ToChar(bytes[index]));
					index++;
				}
								
				if(ShowBoneStructureOnLoad) Debug.Log((i+1)+". Bone name "+tmpBoneNames[i]);
			}
			
		
			GameObject tmpBone = null;
			var tmpName = string.Empty;
			
			for(i=0;i<BonesCount;i++){
				var currentBone = (GameObject)_bones[i];	
				// When the name in the file differs from the bone at that index, the bone with
				// that name is swapped into place together with its path. A name without a match
				// only logs an error.
				if(!Equals(tmpBoneNames[i], currentBone.name)){
					Debug.LogWarning("Error in "+(i)+" bone. In file we found <"+tmpBoneNames[i]+">, but in script we have <"+currentBone.name+">. Try to fix.....");
					var boneFound = false;
					for(var u=0;u<BonesCount;u++){
						var tmpBone2 = (GameObject)_bones[u];
						
						if(Equals(tmpBoneNames[i], tmpBone2.name)){
							if(ShowBoneStructureOnLoad) Debug.Log("change from "+i+" to "+u);
							if(ShowBoneStructureOnLoad) Debug.Log(localPath[i]+" > "+localPath[u]);
							tmpName = (string)localPath[i];
							localPath[i] = localPath[u];
							localPath[u] = tmpName;
			
							tmpBone = (GameObject)_bones[i];
							_bones[i] = _bones[u];
							_bones[u] = tmpBone;
							boneFound = true;
							break;
						} 
					}
					
					if(!boneFound) Debug.LogError("Can not find "+tmpBoneNames[i]); else if(ShowDebugLog) Debug.Log("Fix ok.");
					
				}
			}
			
			}
			
			var TmpPos=Vector3.zero;
			var TmpRot=Quaternion.identity;
			ScriptArray TmpKeysPos = null;
			ScriptArray TmpKeysRot = null;
			
			// Reads slots in bone-major order, 28 bytes per slot, so bone 1 starts 28 ×
			// TrackLength bytes after bone 0. Slots below TrackLength, including the head rotation
			// slots, are replaced.
			for ( i = 0; i < BonesCount; i++){
				for ( var q = 0; q < TrackLength; q++){
				
					TmpKeysPos=(ScriptArray)BonesKeysPosition[i];
					TmpKeysPos[q]=Vector3.zero;

					TmpKeysRot=(ScriptArray)BonesKeysRotation[i];
					TmpKeysRot[q]=Quaternion.identity;
				
					TmpPos=(Vector3)TmpKeysPos[q];
					TmpRot=(Quaternion)TmpKeysRot[q];
					
					TmpPos.x = BitConverter.ToSingle(bytes, index);
					index+=4;
					TmpPos.y = BitConverter.ToSingle(bytes, index);
					index+=4;
					TmpPos.z = BitConverter.ToSingle(bytes, index);
					index+=4;
					TmpRot.x = BitConverter.ToSingle(bytes, index);
					index+=4;
					TmpRot.y = BitConverter.ToSingle(bytes, index);
					index+=4;
					TmpRot.z = BitConverter.ToSingle(bytes, index);
					index+=4;
					TmpRot.w = BitConverter.ToSingle(bytes, index);
					index+=4;
					
					TmpKeysPos[q] = TmpPos;
					TmpKeysRot[q] = TmpRot;
					
					BonesKeysPosition[i] = TmpKeysPos;
					BonesKeysRotation[i] = TmpKeysRot;
					
				}
			}
			if(ShowDebugLog) DebugLog("File bone structure loaded."+url);
			isLoadBoneFile = false;
			// State 0, so Ready stays false until a later Load sets state 1.
			SpeechStatment = 0;
		} else {
			isLoadBoneFile = true;
			SpeechError = 1;
			SpeechStatment = 10;
		}
		}
	}
	
	
	/// <summary>
	/// Passes the resource bytes, or an empty array when the resource is missing, to LoadVisem for
	/// the given entry. State ends at 1 even when LoadVisem has set error 2; Ready still fails
	/// through the error.
	/// </summary>
	public virtual IEnumerator LoadVisemFile (string url,object StackPosition) {
		if(!isLoadVisemFile) {
			SpeechStatment = 5;
			isLoadVisemFile = true;
			
			var tmpVisemFile = (TextAsset)Resources.Load(url, typeof(TextAsset));
			yield return tmpVisemFile;
			
			if(ShowDebugLog) Debug.Log("Visem filename:"+url+" data size is "+tmpVisemFile.bytes.Length);
			LoadVisem(tmpVisemFile ? tmpVisemFile.bytes : new byte[0],(int)StackPosition);			
			isLoadVisemFile = false;
			SpeechStatment = 1;
				
		}
	}
	
		
	/// <summary>
	/// After the header fields, the data must hold three sections of int32 pairs, each ended by a
	/// pair whose two values both equal 255255. The first value of each pair is stored as the key
	/// time and the second as the phoneme. The function returns false and sets error 2 on empty
	/// data.
	/// </summary>
	public virtual bool LoadVisem (byte[] data,int StackPosition) {
		var rc = 0;
		if(data.Length>0) {
			var index = 0;
		
			isLoadVisemFile = true;
			
			var Pos = 0;
			var PhonID = 0;
			var SoundID = 0;
			
			var k = 0;
			
			var fileVersion = BitConverter.ToSingle(data, index);
			index += 4;
			if(fileVersion!=version) Debug.LogWarning("LoadVisemFile : Current script version is "+version+" . File contain data from ver. "+fileVersion);
			
			// A length-prefixed run of one-byte characters naming an extra animation, attached to
			// the entry when its length is positive.
			var extAnimationLen = 0;
			extAnimationLen = BitConverter.ToInt32(data, index);
			index+= 4;
			var extAnimation = string.Empty;
			if(extAnimationLen > 0) {
				for(var j = 0;j<extAnimationLen;j++){
					extAnimation+= (Convert.ToChar(data[index]));
					index++;
				}
				if(ShowDebugLog) Debug.Log("Load extAnimation = "+extAnimation+"; Extlen = "+extAnimationLen);
				AddExtAnimation(StackPosition, extAnimation);
						
			}
			
			var BonesCount_ = BitConverter.ToInt32(data, index);
			index+=4;
			// A mismatch only logs; parsing continues.
			if(BonesCount_!=BonesCount) Debug.LogError("LoadVisemFile : Bones structure is not identical. Project containt "+BonesCount+" _bones. In file "+BonesCount_+" _bones.");
			
			
			k = 0;
			while ( k < 3 ) {
					PhonID = BitConverter.ToInt32(data, index); 
	              	index+=4;
					
	              	Pos = BitConverter.ToInt32(data, index);
	              	index+=4;
	
					if(PhonID==255255 && Pos==255255){
						
						k = k+1;
						if(ShowDebugLog) Debug.Log("Delimiter in file = "+k);
					} else {
										
						// In section 2 a third int32 follows each pair. The pair gives a key on
						// track 2, and the same time with the third value gives a key on track 3.
						if(k==2) {			
							SoundID = BitConverter.ToInt32(data, index);
							index+=4;
							
							AddKeyToStack(StackPosition,PhonID,Pos, 2, 0);
							AddKeyToStack(StackPosition,PhonID,SoundID, 3, 0);
						} else {					
						
							if(k==0) AddKeyToStack(StackPosition,PhonID,Pos, 0, 0);
							if(k==1) AddKeyToStack(StackPosition,PhonID,Pos, 1, 0);
						}				
					}
			}
			isLoadVisemFile = false;
			rc = 1;
				} else {
					SpeechError = 2;
					SpeechStatment = 10;
					rc = 0;
				}
			
				return(rc==1?true:false);
	}


	/// <summary>
	/// Stores the AudioClip from Resources in slot 10 of the entry, where CopyAnimationFromStack
	/// picks it up. A missing clip stores null.
	/// </summary>
	public virtual IEnumerator LoadAudioFile(string url, object StackPosition) {
			if(ShowDebugLog) Debug.Log("audio: "+url);
		if(!isLoadAudioFile) {
			SpeechStatment = 5;
			isLoadAudioFile = true;
			SpeechStatment = 5;

			var WavFile = (AudioClip)Resources.Load(url, typeof(AudioClip));
			yield return WavFile;

			SpeechStatment = 5;
			var SS = (ScriptArray)SpeechStack[(int)StackPosition];
		
			SS[10] = WavFile;
			SpeechStack[(int)StackPosition] = SS;
		
			isLoadAudioFile = false;
			SpeechStatment = 1;
		}
	}

	
	// Build head rotation variants around the initial head bone rotation
	// and store them as rotation keys 20 and up of the head bone.
	public virtual void LoadHeadBonesState () {
		// The rest rotation is multiplied by Euler offsets of HeadRotationAngle degrees. Slot 20
		// tilts -3 degrees about x, and slot 28 keeps the rest rotation. Track 2 reads slot
		// phoneme + 19, so phonemes 1 to 9 pick these nine rotations.
		var LocalTmpKeys = Bones[0].transform.localRotation;
	
		var ks = new ScriptArray();
		var h = HeadRotationAngle;	
		
		ks[0] = LocalTmpKeys*Quaternion.Euler(-h,0,0);
		ks[1] = LocalTmpKeys*Quaternion.Euler(-h,0, h);
		ks[2] = LocalTmpKeys*Quaternion.Euler(0,0,h);
		ks[3] = LocalTmpKeys*Quaternion.Euler(0,-h,0);
		ks[4] = LocalTmpKeys*Quaternion.Euler(h,0,0);
		ks[5] = LocalTmpKeys*Quaternion.Euler(0,h,0);
		ks[6] = LocalTmpKeys*Quaternion.Euler(0,0,-h);
		ks[7] = LocalTmpKeys*Quaternion.Euler(-h,0,-h);
		ks[8] = LocalTmpKeys*Quaternion.Euler(0,0,0);
		
		// Bones[0] sits at this index after InitBones.
		var br = Lips.Length + Face.Length;
		if(ShowDebugLog) Debug.Log("************ Setup head rotation ************** bone= "+br);
		ScriptArray BonesKeysRotationLike = null;

		for (var i=0;i<ks.length;i++){ 
			BonesKeysRotationLike=(ScriptArray)BonesKeysRotation[br];
			BonesKeysRotationLike[i+20] = ks[i];
			BonesKeysRotation[br] = BonesKeysRotationLike;
		}
		
 	}

	// Store bones position and rotation to array
	public virtual void StoreBone (int k) {
		// Argument k writes slot k - 1, except that 0 writes slot 0, so k = 0 and k = 1 both write
		// slot 0.
		if(k!=0) k--;
		ScriptArray TmpKeysPos = null;
		GameObject Bone = null;
		
		for (var i=0;i<BonesCount;i++) {		
			
			TmpKeysPos=(ScriptArray)BonesKeysPosition[i];
			Bone = (GameObject)_bones[i];
			TmpKeysPos[k] = Bone.transform.localPosition;
			BonesKeysPosition[i] = TmpKeysPos;

			TmpKeysPos=(ScriptArray)BonesKeysRotation[i];
			Bone = (GameObject)_bones[i];
			TmpKeysPos[k] = Bone.transform.localRotation;
			BonesKeysRotation[i] = TmpKeysPos;
			
		}
		
	}
	
	// delete key on track
	public virtual void DeleteKey (int _idx,int track,int OnlyBoneN) {
		// Removes the key at index _idx, not at a time, from every non-empty curve of each bone in
		// the track's range. Tracks 3 and 4 are remapped as in AddKey, and a positive OnlyBoneN
		// limits the range to one bone. The curves are then set on the clip again and the tracks
		// re-registered.
		var Bone = 0;
		
		var start = 0;
		var end = 0;
		
		if(track==0) end   = Lips.Length;
		if(track==1) end   = Lips.Length + Face.Length;
		
		if(track==2) {
			start = Lips.Length + Face.Length;
			end   = start+1;
		} 

		if(track==3) {
			start = Lips.Length + Face.Length + 1;
			end   = start+1;		
			track=2;
		}

		if(track==4) {			
			start = Lips.Length + Face.Length + 2;
			end   = BonesCount+1;						
			track=3;
		}
		
		if(OnlyBoneN>0) {
			start = OnlyBoneN;
			end = OnlyBoneN+1;
		}

		var track_= (ScriptArray)AnimationCurves[track];			
		ScriptArray Track = null;
		AnimationCurve Bk = null;
		AnimationClip clip = null;		
		
		for(Bone=start;Bone<end;Bone++){
			for (var i=0;i<7;i++){
				track_ = (ScriptArray)AnimationCurves[track];			
				Track=(ScriptArray)track_[Bone];
				Bk = (AnimationCurve)Track[i];			
				if(Bk.length>0) Bk.RemoveKey(_idx);
				Track[i] = Bk;
				track_[Bone] = Track;
				AnimationCurves[track] = track_;	
			}
		
			for (var i=0;i<7;i++){
				track_ = (ScriptArray)AnimationCurves[track];			
				Track=(ScriptArray)track_[Bone];
				Bk = (AnimationCurve)Track[i];			

				clip = BonesAnimationClip[track];	
				clip.SetCurve((string)localPath[Bone], typeof(Transform), (string)localName[i], Bk);	
				BonesAnimationClip[track] = clip;	
			}				
		}

		StoreAnimationTrack();
	}
	
	// move bone keys from one time to another on track
	public virtual void MoveKey (float _from,float _time,int track) {
		
		// Both frame times become seconds. On each curve of the track's bones, the first key
		// exactly at _from is replaced by a key at _time with the same value. The exact float
		// match requires _from to be the frame number used when the key was added.
		_from/=fps;
		_time/=fps;
		var track_ = (ScriptArray)AnimationCurves[track];			
		ScriptArray Track = null;
		AnimationCurve Bk = null;
		AnimationClip clip = null;
		
		var Bone = 0;
		var i = 0;
		
		
		var start = 0;
		var end = 0;
		
		// Tracks 3 and 4 are remapped to curve tracks 2 and 3, with ranges picked from the same
		// array lengths as in AddKey.
		if(track==0) end   = Lips.Length;
		if(track==1) end   = Lips.Length + Face.Length;
		
		if(track==2) {
			start = Lips.Length + Face.Length;
			end   = start+1;
		} 

		if(track==3) {
			start = Lips.Length + Face.Length + 1;
			end   = start+1;		
			track=2;
		}

		if(track==4) {			
			start = Lips.Length + Face.Length + 2;
			end   = BonesCount;						
			track=3;
		}
		
		for(Bone=start;Bone<end;Bone++){
			for (i=0;i<7;i++){				
				track_ = (ScriptArray)AnimationCurves[track];			
				Track=(ScriptArray)track_[Bone];
				Bk = (AnimationCurve)Track[i];			
				for (var k=0;k<Bk.length;k++) if(Bk[k].time==_from) { var v = Bk[k].value; Bk.RemoveKey(k); Bk.AddKey(_time,v); break; }
				Track[i] = Bk;
				track_[Bone] = Track;
				AnimationCurves[track] = track_;	
			}
		
			for (i=0;i<7;i++){	
				clip = BonesAnimationClip[track];						
				track_ = (ScriptArray)AnimationCurves[track];			
				Track=(ScriptArray)track_[Bone];
				Bk = (AnimationCurve)Track[i];
				clip.SetCurve((string)localPath[Bone], typeof(Transform), (string)localName[i], Bk);
			}
		}
		
		StoreAnimationTrack();
	}
	 
	// stop animation, set new cursor position and show the frame at it
	public virtual void AnimationCursor (float _time) {
		// _time is a frame number. For example, frame 45 at 30 fps sets Cursor to 45 and shows the
		// pose at 1.5 seconds.
		Cursor = (int)_time;
				
		var frameTime=_time/fps;


		if(animation.isPlaying) animation.Stop();
		
		// Speed 0 holds each track at the chosen time while the Play calls below start them.
		animation["sp_speak"].time = frameTime;
		animation["sp_speak"].speed = 0;
		
		animation["sp_mimic"].time = frameTime;
		animation["sp_mimic"].speed = 0;
		
		animation["sp_bones"].time = frameTime;
		animation["sp_bones"].speed = 0;
		
			
		// The extra animation is posed at the same time before the three tracks.
		if(ExtAnimation) {			
			ExtAnimation.time = frameTime;
			ExtAnimation.speed = 0;
			animation.clip = ExtAnimation.clip;	
			animation.Play();				
			
		}
			
		
		
		// Each track becomes the default clip in turn and is played, leaving sp_bones' clip as the
		// default.
		animation.clip = animation["sp_speak"].clip;	
		animation.Play();
		animation.clip = animation["sp_mimic"].clip;
		animation.Play();	
		animation.clip = animation["sp_bones"].clip;
		animation.Play();
	}
	
	/// <summary>
	/// Logs only when ShowDebugLog is true.
	/// </summary>
	public virtual void DebugLog (object msg) {
		if(ShowDebugLog) Debug.Log(msg);
	}
}
