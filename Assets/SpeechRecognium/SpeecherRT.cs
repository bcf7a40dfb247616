/*
 * Drives lip, face and head keyframes on a Speecher component from the live spectrum of a playing
 * voice clip. SetSourceAndBuffering copies a clip onto this object's AudioSource and lays zero
 * keys at both ends of each enabled track. Play starts Speecher's playback coroutine together with
 * the audio, and Update then samples the spectrum at up to 29.5 key frames per second of audio.
 * Each sample goes through GetPhonemeAtPosition, which normalises and smooths the 256-bin
 * spectrum, folds it into 19 bands and ranks the bands that hold peaks. FindPhoneme then matches
 * those ranked bands against the template tables that PreparePhonemes builds in Start, with
 * several simpler classifiers as fallbacks, and Update writes the chosen code on track 0 and, at
 * energy peaks, face and head keys when enabled. The analysis methods pass data through shared
 * fields (level, Spectral, SpectralPeaks, the sorted peak lists), so within one sample they must
 * run in that order.
 */
using UnityEngine;
using System.Collections;
using UnityScript.Lang;
using Boo.Lang.Runtime;

[System.Serializable]
public class SpeecherRT : MonoBehaviour {
    /// <summary>
    /// Speecher component on the same GameObject, looked up in Start; every keyframe and the
    /// playback cursor go through it, so Start must run before any other public method is used.
    /// </summary>
    private Speecher SpeecherScript;
    /// <summary>
    /// Set only by SetSourceAndBuffering when the source has a clip; Play does nothing until it is
    /// true, and nothing in this class clears it.
    /// </summary>
    public bool BufferReady = false;
    /// <summary>
    /// Gates the per-frame analysis in Update; Play sets it, Stop and Pause clear it, so a stopped
    /// or paused clip produces no keys until Play runs again.
    /// </summary>
    private bool AutoKeyInProgress;
    /// <summary>
    /// Clip length at 30 frames per second, truncated; e.g. a 2.5 s clip gives 75. Used for the
    /// closing zero keys and to suppress face and head keys in the last five frames.
    /// </summary>
    private int Frames;
    /// <summary>
    /// Number of spectrum bins requested from GetSpectrumData; band averaging reads bins up to 219,
    /// so it must stay above that.
    /// </summary>
    private int Samples = 256;
    /// <summary>
    /// When off, Play starts neither the Speecher coroutine nor the audio and Update does no
    /// analysis.
    /// </summary>
    private bool Lips_animation = true;
    /// <summary>
    /// Enables track 1: its boundary keys and the emotion keys added at energy peaks; off by
    /// default.
    /// </summary>
    private bool Mimic_animation;
    /// <summary>
    /// Enables tracks 2 and 3 the same way; on by default.
    /// </summary>
    private bool Head_animation = true;
    /// <summary>
    /// Frame used by AddKeyAtCurrentPos; the face and head key writers set it just before adding
    /// keys.
    /// </summary>
    private int CurrentFrame;
    /// <summary>
    /// Last frame that received a phoneme key; Update analyses again only once the audio position
    /// passes it, and SetSourceAndBuffering resets it to 0.
    /// </summary>
    private int AutoKeysIndex;
    /// <summary>
    /// Energy measure of the current sample (first peak bin times its level) and of the two samples
    /// before it; Update compares the three to find a local maximum.
    /// </summary>
    private int EmotionLevelPeak;
    private int OldEmotionLevelPeak0;
    private int OldEmotionLevelPeak1;
    /// <summary>
    /// Loudest raw spectrum value of the latest sample, before normalising; the simple classifiers
    /// return their default when it is not above zero.
    /// </summary>
    private float level;
    /// <summary>
    /// Bin index and normalised 0-100 level of the lowest-frequency peak found by
    /// GetPhonemeAtPosition; their product feeds EmotionLevelPeak.
    /// </summary>
    private int FirstPeak;
    private int FirstPeakSpectral;
    /// <summary>
    /// Last phoneme code seen on track 0, used to avoid keying the same phoneme twice in a row.
    /// </summary>
    private int PrevPhoneme;
    /// <summary>
    /// Gates DebugLog output and the per-peak debug text built in GetPhonemeAtPosition.
    /// </summary>
    private bool ShowDebugLog;
    /// <summary>
    /// Resets Speecher and then, only if the source holds a clip, copies that clip to this object's
    /// AudioSource and writes value-0 keys at frame 0 and at Frames on track 0 and on each enabled
    /// face or head track, so every track starts and ends at 0. The emotion history and key index
    /// are reset so a new clip does not inherit peaks from the previous one. A source without a
    /// clip leaves BufferReady unchanged. It yields once and ends, so it can run as a coroutine.
    /// </summary>
    public IEnumerator SetSourceAndBuffering(AudioSource ASource) {
        SpeecherScript.SpeechReset();
        if(ASource.clip != null){
        // Kept so Update can drive the animation cursor from this source's time while the spectrum
        // is read from the copy on this object.
        RefASource = ASource;
        OldEmotionLevelPeak0 = 0;
        OldEmotionLevelPeak1 = 0;
        EmotionLevelPeak = 0;
        Frames = (int)(ASource.clip.length*30);
        AutoKeysIndex = 0;
        audio.clip = ASource.clip;
        // Pitch 1 keeps playback at the clip's own speed, so clip time advances with real time.
        audio.pitch = 1;
        audio.volume = 100;
        SpeecherScript.SpeechPreparePlay();
        // Arguments as AddKeyAtCurrentPos passes them: frame, value, track, then 0.
        SpeecherScript.AddKey(0,0,0,0);
        SpeecherScript.AddKey(Frames,0,0,0);
        if(Mimic_animation){
        SpeecherScript.AddKey(0,0,1,0);
        SpeecherScript.AddKey(Frames,0,1,0);
        }
        if(Head_animation){
        SpeecherScript.AddKey(0,0,2,0);
        SpeecherScript.AddKey(Frames,0,2,0);
        SpeecherScript.AddKey(0,0,3,0);
        SpeecherScript.AddKey(Frames,0,3,0);
        }
        BufferReady = true;
        }
        yield return null;
    }
    /// <summary>
    /// Starts Speecher's playback coroutine and the audio together and enables keying in Update;
    /// does nothing before a successful SetSourceAndBuffering or with lip animation off.
    /// </summary>
    public IEnumerator Play() {
        if(BufferReady){
            if(Lips_animation){
            AutoKeyInProgress = true;
            StartCoroutine(SpeecherScript.SpeechPlay());
            audio.Play();
            }
        }
        yield return null;
    }
    /// <summary>
    /// AutoKeysIndex is not reset here, so after replaying from the start no new phoneme keys are
    /// written until the audio passes the last keyed frame, unless SetSourceAndBuffering runs
    /// first.
    /// </summary>
    public void Stop(){
        AutoKeyInProgress = false;
        audio.Stop();
    }
    public void Pause(){
        AutoKeyInProgress = false;
        audio.Pause();
    }
    /// <summary>
    /// Binds the Speecher component and builds the template tables FindPhoneme reads; both are
    /// needed before any analysis.
    /// </summary>
    public void Start(){
        SpeecherScript = (Speecher)GetComponent("Speecher");
        PreparePhonemes();
    }
    private AudioSource RefASource;
    /// <summary>
    /// Set before a sample is analysed and cleared after its key is written, both within one Update
    /// call.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Runs every frame; while keying is active it advances Speecher's cursor and, whenever the
    /// audio reaches a new key frame, classifies the current spectrum and writes one phoneme key.
    /// </summary>
    public void Update(){
        if(Lips_animation){
            if(AutoKeyInProgress){
                // Cursor position is source time times 21.42; e.g. 2.0 s gives 42.84.
                SpeecherScript.AnimationCursor(RefASource.time*21*1.02f);
                if(busy != true){
                    // Key frames advance at 29.5 per second of audio; e.g. 2.0 s gives 59. Key
                    // frames the game loop skips over get no key: at 10 rendered frames per second
                    // CurPos jumps about three key frames per call.
                    int CurPos = Mathf.RoundToInt(audio.time*29.5f);
                    if(AutoKeysIndex < CurPos){
                    busy = true;
                    AutoKeysIndex = CurPos;
                    int PrevPhRepl = -1;
                    // Pos is at least 1 here because CurPos exceeded AutoKeysIndex, which never
                    // drops below 0, so an array comes back; element 0 is the main code, -1 for no
                    // match, -2 when the loudest bin is at most 0.0001.
                    Array PhPosResult = GetPhonemeAtPosition(AutoKeysIndex);
                    // When the top candidate repeats the previous phoneme and a second one exists,
                    // the higher-priority of the two per GetPhonemesBigger replaces it; e.g.
                    // previous 3 with candidates 3 and 6 gives 6.
                    if(RuntimeServices.UnboxInt32(PhPosResult[0]) == PrevPhoneme && PhPosResult.length > 1) PhPosResult[0] = GetPhonemesBigger(RuntimeServices.UnboxInt32(PhPosResult[0]),RuntimeServices.UnboxInt32(PhPosResult[1]));
                    // A 6 right after a 6 is keyed as 7 while PrevPhoneme stays 6, so in a run of
                    // 6 codes every code after the first is keyed as 7.
                    if(RuntimeServices.UnboxInt32(PhPosResult[0]) == 6 && PrevPhoneme == 6) {
                        PhPosResult[0] = 7; PrevPhRepl = 6;
                    }else{
                        PrevPhRepl = RuntimeServices.UnboxInt32(PhPosResult[0]);
                    }
                    // A code equal to the previous one is replaced by -1 before keying, so the key
                    // written carries -1 instead of repeating the code; PrevPhoneme keeps the real
                    // code.
                    if(RuntimeServices.UnboxInt32(PhPosResult[0]) == PrevPhoneme){
                        PhPosResult[0] = -1; PrevPhRepl = PrevPhoneme;
                    }
                    if(PrevPhRepl > -1) PrevPhoneme = PrevPhRepl; else PrevPhoneme = RuntimeServices.UnboxInt32(PhPosResult[0]);
                    // Energy proxy from the lowest-frequency peak: bin index times its 0-100
                    // level. It keeps its last value when a sample has no signal, because
                    // GetPhonemeAtPosition updates those fields only above the level threshold.
                    EmotionLevelPeak = FirstPeak * FirstPeakSpectral;
                    // Fires when the previous sample was a local maximum: e.g. history 120, 300,
                    // then 150 adds a face key at the previous frame and a head key at this frame,
                    // both driven by 300. Nothing is added within five frames of the clip end,
                    // which already has closing zero keys.
                    if(AutoKeysIndex < Frames - 5 && OldEmotionLevelPeak0 < OldEmotionLevelPeak1 && OldEmotionLevelPeak1 > EmotionLevelPeak){
                        if(Mimic_animation) AddFaceEmotion(AutoKeysIndex-1,OldEmotionLevelPeak1);
                        if(Head_animation) Put_Head_Keyframe_from_AutoKey(AutoKeysIndex,OldEmotionLevelPeak1,EmotionLevelPeak);
                    }
                    // Shift the three-sample history before the phoneme key is written.
                    OldEmotionLevelPeak0 = OldEmotionLevelPeak1;
                    OldEmotionLevelPeak1 = EmotionLevelPeak;
                    // Writes directly instead of through AddKeyAtCurrentPos, so -1 and -2 codes
                    // are passed on to Speecher too.
                    SpeecherScript.AddKey(AutoKeysIndex,RuntimeServices.UnboxInt32(PhPosResult[0]),0,0);
                    busy = false;
                    }
                }
            }
        }

    }
    /// <summary>
    /// Runs steps in-place forward passes; each element becomes a weighted average of itself, its
    /// already-updated left neighbour and its right neighbour, so every pass also carries earlier
    /// changes forward. The last element is never rewritten. Example, one pass over [0,10,0]: index
    /// 0 becomes 5/1.5 = 3.33, index 1 becomes (10 + 3.33/2 + 0)/2 = 5.83, and index 2 stays 0. The
    /// input is modified and also returned.
    /// </summary>
    public Array Smooth(Array spectrum, int steps) {
        float next;
        float curplus;
        float cur;
        for(int s = 0; s < steps; s++){
            for(int i = 0; i < spectrum.length-1; i++) {
                cur = RuntimeServices.UnboxSingle(spectrum[i]);
                next = RuntimeServices.UnboxSingle(spectrum[i+1]);
                curplus = 0;
                if(i > 0) curplus = RuntimeServices.UnboxSingle(spectrum[i-1]);
                if(i == 0) spectrum[i] = (cur + (next/2))/1.5f; else spectrum[i] = (cur + (curplus/2) + (next/2))/2;
            }
        }
        return spectrum;
    }
    /// <summary>
    /// Scans Priorlist from its end to its start and overwrites ret on each match, so the code that
    /// appears earliest in the list wins; e.g. a = 3, b = 6 returns 6 because 6 sits at position 1
    /// and 3 at position 5. Returns -1 when neither code is listed, as for 10, 17 or 19.
    /// </summary>
    public int GetPhonemesBigger(int a, int b) {
    //returns bigger phonemes in priority array
        int[] Priorlist = new int[]{8,6,1,2,5,3,4,7,9,0};
        int ret = -1;
        for(int i = Priorlist.Length-1; i >= 0; i--) if(Priorlist[i] == a || Priorlist[i] == b) ret = Priorlist[i];
        return ret;
    }
    private float PhonemicTime;
    /// <summary>
    /// Last face value written, zero or not, and the last non-zero one; AddFaceEmotion uses them to
    /// alternate with neutral keys and to avoid repeating an emotion.
    /// </summary>
    private int FaceEmotion_PrevState;
    private int FaceEmotion_Prevt;
    /// <summary>
    /// Picks a face value from the peak strength: below 200 gives 0, between 200 and 800 a random
    /// 0-3 (the int overload of Random.Range excludes 4), above 800 gives 1, and exactly 200 or 800
    /// keeps the initial 1. A value directly after a non-zero one is forced to 0, so emotions
    /// alternate with neutral keys. A non-zero value is rerolled while it equals the last non-zero
    /// one, and a reroll to 0 ends the loop. The key goes on track 1 at KeyFrame.
    /// </summary>
    public void AddFaceEmotion(int KeyFrame, int FaceValue){
        CurrentFrame = KeyFrame;
        int FRandom = 1;
        if(FaceValue < 200) FRandom = 0;
        if(FaceValue > 200 && FaceValue < 800) FRandom = Mathf.RoundToInt(Random.Range(0,4));
        if(FaceValue > 800) FRandom = 1;
        if(FaceEmotion_PrevState != 0) FRandom = 0;
        while(FRandom != 0 && FaceEmotion_Prevt == FRandom) FRandom = Mathf.RoundToInt(Random.Range(0,4));
        if(FaceEmotion_PrevState != 0) FRandom = 0;
        FaceEmotion_PrevState = FRandom;
        if(FRandom != 0) FaceEmotion_Prevt = FRandom;
        AddKeyAtCurrentPos(1,FRandom);
    }
    /// <summary>
    /// Current head key, carried between peaks so each new head key differs from the previous one;
    /// the wrap and absolute-value steps keep it within 0-9.
    /// </summary>
    private int HeadKey;
    /// <summary>
    /// Only a peak above 5 with a non-zero current energy moves the head; otherwise tracks 2 and 3
    /// both get 0 at KeyFrame. HeadKey takes random steps of -3 to +2 until it differs from its old
    /// value. Above 9 it wraps down by 9, e.g. 8 + 2 = 10 becomes 1, and a negative value gets one
    /// more random step and then its absolute value. Track 3 always receives 0 from
    /// randomHeadKeyNeck.
    /// </summary>
    public void Put_Head_Keyframe_from_AutoKey(int KeyFrame, float KeyFrameValue, float KeyFrameDelta){
        int randomHeadKeyNeck = 0;
        int randomHeadKeyHead = 0;
        CurrentFrame = KeyFrame;
        if(KeyFrameValue > 5 && KeyFrameDelta != 0) {
            randomHeadKeyHead = HeadKey;
            while(randomHeadKeyHead == HeadKey){
            HeadKey = HeadKey + Random.Range(-3,3);
            if(HeadKey > 9) HeadKey -= 9;
            if(HeadKey < 0) HeadKey += Random.Range(-3,3);
            if(HeadKey < 0)HeadKey = Mathf.Abs(HeadKey);
            }
            AddKeyAtCurrentPos(2,HeadKey);
            AddKeyAtCurrentPos(3,randomHeadKeyNeck);
        }else{
            AddKeyAtCurrentPos(2,0);
            AddKeyAtCurrentPos(3,0);
        }
        DebugLog("PHK frame : "+KeyFrame+" ; KeyFrameValue : "+KeyFrameValue);
        DebugLog("HeadKey : "+HeadKey+" ; NeckKey : "+randomHeadKeyNeck);
    }
    /// <summary>
    /// Values printed next to each band in debug text; its length, 19, sets how many bands the band
    /// loops build.
    /// </summary>
    private int[] Herz = new int[]{0,5,10,15,20,25,30,40,50,60,70,80,90,100,120,140,160,180,200};
    /// <summary>
    /// Bin span of each band in Herz order. Averaging reads bins lo to hi-1, while a peak counts
    /// for a band when its bin lies in lo..hi inclusive; e.g. band 0 averages bins 0-2 but collects
    /// peaks at bins 0-3.
    /// </summary>
    private int[][] Ranges = new int[][]{new int[]{0,3},new int[]{4,7},new int[]{8,12},new int[]{13,17},new int[]{18,22},new int[]{23,27},new int[]{28,36},new int[]{37,46},new int[]{47,55},new int[]{56,65},new int[]{66,75},new int[]{76,85},new int[]{86,105},new int[]{106,115},new int[]{116,130},new int[]{131,150},new int[]{151,170},new int[]{171,190},new int[]{191,220}};
    /// <summary>
    /// Per-band mean level, later rescaled so the strongest band is 100; of the 21 slots the band
    /// loops fill the first 19.
    /// </summary>
    private int[] Spectral = new int[21];
    /// <summary>
    /// Non-zero only for bands that contain a detected peak; after ranking it holds that band's
    /// rescaled mean, not the sum of its peaks.
    /// </summary>
    private int[] SpectralPeaks = new int[21];
    /// <summary>
    /// Levels of peak-bearing bands and their band indices, kept in parallel and sorted strongest
    /// first; Get_Firsts_MaxPeaks reads the index list.
    /// </summary>
    private Array SpectralPeaksSorted = new Array();
    private Array SpectralPeaksSortedIndex = new Array();
    private float SpectralMax;
    private Array GetGarmonicArray = new Array();
    private bool recurse;
    /// <summary>
    /// Pos only has to be positive: the spectrum always comes from the current playback position of
    /// this object's AudioSource. The method fills the shared band fields used by every classifier
    /// below and returns FindPhoneme's code list, [-2] when the loudest bin is at most 0.0001, or
    /// null for Pos of 0 or less.
    /// </summary>
    public Array GetPhonemeAtPosition(int Pos) {
        Array ret = null;
        if(Pos > 0){
            ret = new Array();
            int PosI = 0;
            int j = 0;
            float si = 0;
            int i;
            level = 0;
            float[] spectrum = new float[Samples];
            audio.GetSpectrumData(spectrum, 0, FFTWindow.Blackman);
            // Quieter input skips all analysis and leaves the previous band data in place.
            for(i = 0; i < Samples; i++) if(spectrum[i] > level) level = spectrum[i];
            if(level > 0.0001f){
            float Kspectrum = 100/level;
            string s = string.Empty;
            // Normalise so the loudest bin becomes 100 and round each bin; e.g. with level 0.02 a
            // bin of 0.005 becomes 25.
            for(i = 0; i < Samples; i++) spectrum[i] = Mathf.RoundToInt(spectrum[i] * Kspectrum);
            // Ten smoothing passes in total.
            Array buffSpectrum = Smooth(spectrum,5);
            buffSpectrum = Smooth(buffSpectrum,5);
            // The appended 0 bin gives a final fall, so a peak still rising at the top bin is
            // closed and counted.
            Array OnlySpectrum = buffSpectrum.Concat(new int[1]);
            for(i = 0; i < OnlySpectrum.length; i++) OnlySpectrum[i] = Mathf.RoundToInt(RuntimeServices.UnboxSingle(OnlySpectrum[i]));
            Array ST_start = new Array();
            float ST_f = 0;
            float ST_b = 0;
            bool inPeak = false;
            s = " >>> ";
            PosI = 0;
            inPeak = false;
            ST_f = RuntimeServices.UnboxSingle(OnlySpectrum[0]);
            ST_b = RuntimeServices.UnboxSingle(OnlySpectrum[1]);
            // While values do not fall, ST_start[PosI] moves to the current bin, and the first
            // fall closes the slot, so each slot holds the last bin of a rising or flat run; e.g.
            // [0,3,5,4,2,6,0] gives peaks at bins 2 and 5. Flat runs, including runs of zeros,
            // count as rising. A flat run that reaches the appended zero is never closed but stays
            // in ST_start and is treated as a peak below.
            for(i = 1; i < OnlySpectrum.length; i++){
            ST_b = RuntimeServices.UnboxSingle(OnlySpectrum[i-1]);
            ST_f = RuntimeServices.UnboxSingle(OnlySpectrum[i]);
            if(ST_f >= ST_b){
                ST_start[PosI] = i;
                inPeak = true;
            }else{
                if(inPeak){
                    if(ShowDebugLog) s += ";"+PosI+"["+ST_start[PosI]+"]="+OnlySpectrum[RuntimeServices.UnboxInt32(ST_start[PosI])];
                    inPeak = false;
                    PosI++;
                }
            }
            }
            // Slot 0 is the lowest-frequency peak.
            FirstPeak = RuntimeServices.UnboxInt32(ST_start[0]);
            FirstPeakSpectral = RuntimeServices.UnboxInt32(OnlySpectrum[RuntimeServices.UnboxInt32(ST_start[0])]);
            SpectralMax = 0;
            for(i = 0; i < Herz.Length; i++){
                Spectral[i] = 0;
                SpectralPeaks[i] = 0;
            }
            bool hasPeak = false;
            float Max = 0;
            float SPMax = 0;
            float SPCount;
            s = "SPECTRAL PEAKS : ";
            string s_s = "SPECTRAL : ";
            // Spectral gets the mean over bins lo..hi-1 (band 6, bins 28-35, divides by 8),
            // SpectralPeaks the sum of the levels of peaks in lo..hi, and Max tracks the largest
            // band mean.
            for(i = 0; i < Herz.Length; i++){
                SPCount = 0;
                for(j = Ranges[i][0]; j < Ranges[i][1]; j++){
                    si = Spectral[i];
                    Spectral[i] = (int)(si + RuntimeServices.UnboxSingle(OnlySpectrum[j]));
                    SPCount++;
                }
                hasPeak = false;
                for(j = 0; j < ST_start.length; j++){
                    si = RuntimeServices.UnboxSingle(ST_start[j]);
                    if(si >= Ranges[i][0] && si <= Ranges[i][1]){
                        si = SpectralPeaks[i];
                        SpectralPeaks[i] = (int)(si + RuntimeServices.UnboxSingle(OnlySpectrum[RuntimeServices.UnboxInt32(ST_start[j])]));
                        hasPeak = true;
                    }
                }
                si = Spectral[i];
                Spectral[i] = (int)(si / SPCount);
                if(!hasPeak) SpectralPeaks[i] = 0;
                si = Spectral[i];
                if(si > Max) Max = Spectral[i];
                si = SpectralPeaks[i];
                if(si > SPMax) SPMax = SpectralPeaks[i];
            }
            SpectralPeaksSorted.Clear();
            SpectralPeaksSortedIndex.Clear();
            // Max becomes the factor that scales the largest band mean to 100; a largest mean of 0
            // gives infinity, which the check below turns into a factor of 0, so every band
            // becomes 0.
            Max = 100 / Max;
            SPMax = 100 / SPMax;
            if(Max > 500) Max = 0;
            if(SPMax > 500) SPMax = 0;
            for(i = 0; i < Spectral.Length; i++){
                Spectral[i] = (int)(Spectral[i]*Max);
            }
            // Each band holding a peak takes its rescaled mean as its peak level and joins the
            // ranking lists.
            for(i = 0; i < Spectral.Length; i++){
                if(SpectralPeaks[i] != 0){
                    SpectralPeaks[i] = Spectral[i];
                    SpectralPeaksSorted.Push(Spectral[i]);
                    SpectralPeaksSortedIndex.Push(i);
                    s += "["+Herz[i]+"]="+SpectralPeaks[i]+"; ";
                }
                if(Spectral[i] != 0) s_s += "["+Herz[i]+"]="+Spectral[i]+"; ";
            }
            int SP0 = 0;
            int SP1 = 0;

            // Exchange sort over all pairs: swapping whenever element i exceeds element j leaves
            // the list in descending order, with the band indices moved in step; e.g. [1,3,2]
            // becomes [3,2,1].
            for(i = 0; i < SpectralPeaksSorted.length; i++){
                for(j = 0; j < SpectralPeaksSorted.length; j++){
                    if(RuntimeServices.UnboxSingle(SpectralPeaksSorted[i]) > RuntimeServices.UnboxSingle(SpectralPeaksSorted[j])){
                        SP0 = RuntimeServices.UnboxInt32(SpectralPeaksSorted[i]);
                        SP1 = RuntimeServices.UnboxInt32(SpectralPeaksSortedIndex[i]);
                        SpectralPeaksSorted[i] = SpectralPeaksSorted[j];
                        SpectralPeaksSortedIndex[i] = SpectralPeaksSortedIndex[j];
                        SpectralPeaksSorted[j] = SP0;
                        SpectralPeaksSortedIndex[j] = SP1;
                    }
                }
            }
            if(SpectralPeaks.Length != 0 && level > 0){
            // With lip animation off the first code is -1; otherwise FindPhoneme's result is
            // returned.
            if(!Lips_animation) ret[0] = -1; else{
            object r = FindPhoneme();
            ret = (Array)RuntimeServices.Coerce(r, typeof(Array));
            }
            }else{
                DebugLog("No signal in deep");
                ret.Push(-2);
            }
            }else{
                DebugLog("No signal at start");
                ret = new Array((IEnumerable)new int[]{-2});
            }
        }
        return ret;
    }
    /// <summary>
    /// Returns the band indices of the strongest numbers peak bands, or of all of them when fewer
    /// exist, re-sorted into ascending band order; e.g. ranked bands 5, 1, 9 with numbers 3 give
    /// [1, 5, 9]. Each band is pushed once, so the result is strictly increasing, and the simple
    /// classifiers rely on that when they compute band gaps.
    /// </summary>
    public Array Get_Firsts_MaxPeaks(int numbers) {
        Array ret = new Array();
        int size = SpectralPeaksSortedIndex.length;
        if(numbers < size) size = numbers;
        int i = 0;
        for(i = 0; i < size; i++) ret.Push(SpectralPeaksSortedIndex[i]);
        float A = 0;
        float B = 0;
        for(i = 0; i < ret.length; i++){
            for(int j = 0; j < ret.length; j++){
                B = RuntimeServices.UnboxSingle(ret[i]);
                A = RuntimeServices.UnboxSingle(ret[j]);
                if(B < A){ret[j] = B; ret[i] = A;}
            }
        }
        return ret;
    }
    private Array Peaks;
    private Array PeaksDx;
    private Array PeaksLevels;
    private Array PeaksExclusion;
    private Array PeaksLetters;
    private Array Peak0Leave;
    private Array PeaksDistance;
    private Array GraphForm;
    private Array PeaksLettersDescription;
    private bool PhonemePresetsReady;
    /// <summary>
    /// Template matching with fallbacks. It asks for the strongest 8 bands, then 7, down to 3, and
    /// at each size tests every template in PreparePhonemes order; the first size at which any
    /// template passes ends the loop with all passing codes in Seq. If none pass, SimplePhonemeFind
    /// and the noise test look at up to 15 bands, the count of strong bands may call the one-peak
    /// or two-peak classifier, and a lone result is checked once more. Returns Seq, whose first
    /// element is the main code, or {-1} when nothing matched.
    /// </summary>
    public object FindPhoneme() {
        Array Seq = new Array();
        Array TestResults = new Array();
        Array RequestPeaks = new Array();
        Array tempz = new Array();
        Array MergedPeaks = new Array();
        int RequestCount = 8;
        int tempx;
        int[] gPeaks;
        int[] gPeaksDx;
        int[] gPeaksLevels;
        int i = 0;
        int j = 0;
        int fb = 0;
        int fb1 = 0;
        int fb0 = 0;
        int fb2 = 0;
        int j1;
        int si;
        bool DescrOK = false;
        while(RequestCount > 2){
            string debugP = string.Empty;
            RequestPeaks = Get_Firsts_MaxPeaks(RequestCount);
            for(j = 0; j < RequestPeaks.length; j++) debugP += "["+j+"] /"+RequestPeaks[j]+" = "+Herz[RuntimeServices.UnboxInt32(RequestPeaks[j])]+" ("+SpectralPeaks[RuntimeServices.UnboxInt32(RequestPeaks[j])]+"); ";
            DebugLog(">>>>>>>>>>>>>>>>> Request "+RequestCount+" peaks. returned "+RequestPeaks.length+" peaks. Found 4 peaks "+debugP);
            // Per template j1, slot j expects a band index Peaks[j1][j] within plus or minus
            // PeaksDx[j1][j]; TestResults records which requested band filled each slot and
            // MergedPeaks its level rounded to tens, both reset to -1 first.
            for(j1 = 0; j1 < Peaks.length; j1++){
                gPeaks = (int[])Peaks[j1];
                for(i = 0; i < gPeaks.Length; i++){
                    MergedPeaks[i] = -1;
                    TestResults[i] = -1;
                }
                for(i = 0; i < RequestPeaks.length; i++){
                    tempz[i] = 0;
                    DescrOK = false;
                    gPeaksDx = (int[])PeaksDx[j1];
                    for(j = 0; j < gPeaks.Length; j++){
                        fb0 = gPeaksDx[j];
                        fb1 = RuntimeServices.UnboxInt32(RequestPeaks[i]);
                        fb = RuntimeServices.UnboxInt32(TestResults[j]);
                        tempx = gPeaks[j];
                        fb2 = RuntimeServices.UnboxInt32(MergedPeaks[j]);
                        // A slot can take a band if its tolerance is above 1, if it is still
                        // empty, or if it already holds the band just below this one and that band
                        // is under 6. Within the window the louder band wins the slot, unless it
                        // is the same band that holds the previous slot.
                        if(fb0 > 1 || fb == -1 || (fb == fb1 - 1 && fb < 6)){
                            if(fb1 >= tempx - fb0 && fb1 <= tempx + fb0){
                                tempz[i] = -1;
                                DescrOK = true;
                                si = SpectralPeaks[fb1];
                                if(Mathf.RoundToInt(si/10f)*10 > fb2){
                                    if(j == 0 || fb1 != RuntimeServices.UnboxInt32(TestResults[j-1])){
                                        // Rounds to tens with a level ending in 5 always going up
                                        // (25 gives 30, where 2.5 alone would round to the even
                                        // 2), and lifts levels 5-9 to 10.
                                        if(SpectralPeaks[fb1] % 10 == 5) MergedPeaks[j] = Mathf.RoundToInt((SpectralPeaks[fb1]+1)/10f)*10; else MergedPeaks[j] = Mathf.RoundToInt(SpectralPeaks[fb1]/10f)*10;
                                        if(SpectralPeaks[fb1] > 4 && SpectralPeaks[fb1] < 10) MergedPeaks[j] = 10;
                                        TestResults[j] = RequestPeaks[i];
                                    }
                                }
                            }
                        }
                    }
                    // A requested band that fits no slot rejects the whole template; pushing i
                    // past the end and breaking leaves the band loop.
                    if(!DescrOK){
                        i = RequestPeaks.length;//exit
                        break;
                    }
                }
                if(DescrOK){
                    gPeaksLevels = (int[])PeaksLevels[j1];
                    // Every slot must be filled unless its level code is -1.
                    for(j = 0; j < gPeaks.Length; j++) if(RuntimeServices.UnboxInt32(MergedPeaks[j]) == -1 && gPeaksLevels[j] != -1) DescrOK = false;
                    if(DescrOK){
                        DebugLog("Phoneme ("+PeaksLetters[j1]+" test peaks="+MergedPeaks+" WINDEX = "+TestResults);
                        for(j = 0; j < gPeaks.Length; j++) {
                            fb2 = RuntimeServices.UnboxInt32(MergedPeaks[j]);
                            gPeaksLevels = (int[])PeaksLevels[j1];
                            fb = gPeaksLevels[j];
                            if(j > 0){
                                fb1 = RuntimeServices.UnboxInt32(MergedPeaks[j-1]);
                                fb0 = gPeaksLevels[j-1];
                            }else{
                                fb1 = 0;
                                fb0 = 0;
                            }
                            // Taken together the three nested tests pass a slot only when its
                            // level code is 100 or 200, or is 0 with a merged level of 0, or is -1
                            // with a merged level below -1; anything else clears DescrOK and stops
                            // checking this template.
                            if(fb2 <= 0 || fb == 100 || fb <= 0 || fb >= 200 || fb2 > fb - 100 || fb2 < fb - 130){
                            if(fb2 <= 0 || fb <= 200 || fb2 < fb - 205){
                            if(fb == 0 && fb2 == 0 || (fb == 200 || fb == 100 || (fb == -1 && fb2 < -1))){}else{
                                DescrOK = false;
                                break;
                            }}else{
                                DescrOK = false;
                                break;
                            } }else{
                                DescrOK = false;
                                break;
                            }
                            // Merged levels and level codes of neighbouring slots must change in
                            // the same direction, unless an exemption applies: first slot, second
                            // slot of a Peak0Leave template, both codes below 200, or a 100 or 200
                            // code. Then testGraph checks the spectrum between the two matched
                            // bands using the code's last digit; its failure clears DescrOK
                            // without breaking.
                            if(j == 0 || (j == 1 && (bool)Peak0Leave[j1]) || (fb2 > fb1 && fb > fb0) || (fb2 == fb1 && fb == fb0) || (fb2 < fb1 && fb < fb0) || (fb < 200 && fb0 < 200) || (fb == 200 || fb0 == 200 || fb == 100 || fb0 == 100 || (fb == -1 && fb2 < -1)))
                            if(j == 0 || testGraph(RuntimeServices.UnboxInt32(TestResults[j-1]),RuntimeServices.UnboxInt32(TestResults[j]),fb)) {} else{ DescrOK = false; DebugLog("Fault in 03 testGraph"); } else {
                                DescrOK = false;
                                break;
                            }
                        }
                        if(DescrOK){
                            // Codes 2 and 9 are refused while more than five bands are being
                            // requested.
                            if(RuntimeServices.UnboxInt32(PeaksLetters[j1]) == 2 && RequestCount > 5) DescrOK = false;
                            if(RuntimeServices.UnboxInt32(PeaksLetters[j1]) == 9 && RequestCount > 5) DescrOK = false;
                            if(DescrOK){
                                // Code 5 is checked by SimplePhonemeFind on the four strongest
                                // bands with 5 as its default; only a result of 1 or 5 is kept.
                                if(RuntimeServices.UnboxInt32(PeaksLetters[j1]) == 5){
                                    int Temp = SimplePhonemeFind(Get_Firsts_MaxPeaks(4),5);
                                    if(Temp == 1) Seq.push(1);
                                    if(Temp == 5) Seq.push(5);
                                }else Seq.push(PeaksLetters[j1]);
                                DebugLog("["+j1+"] Added phoneme : "+PeaksLetters[j1]+" __ "+PeaksLettersDescription[j1]);
                            }else DebugLog(" Phoneme not added because too much peaks in prephoneme :"+PeaksLetters[j1]+" __ "+PeaksLettersDescription[j1]);
                        }else DebugLog("["+j1+"]  Phoneme not added but have a chance: "+PeaksLetters[j1]+" __ "+PeaksLettersDescription[j1]+"  debug data:"+TestResults);
                    }
                }
            }
            // No match at this size retries with one band fewer; a match sets RequestCount to 2,
            // which ends the loop.
            if(Seq.length == 0){
                RequestCount--;
            }else{
                SelectByGraph(Seq);
                RequestCount = 2;
            }
        }
        int i1 = 0;
        // Fallback on up to 15 bands; a noise code 7 goes in front when the simple result is 5,
        // otherwise after it.
        RequestPeaks = Get_Firsts_MaxPeaks(15);
        if(Seq.length == 0){
            i1 = SimplePhonemeFind(RequestPeaks,-1);
            if(i1 != -1) Seq.push(i1);
            tempx = SimplePhonemeFindNoise(i1);
            if(tempx != -1) if(i1 == 5) Seq.Unshift(tempx); else Seq.Push(tempx);
        }
        i1 = 0;
        j = 0;
        i = 0;
        // Counts strong bands, above 7 when Seq already has a code and above 10 otherwise; j ends
        // on the last strong band in ascending order.
        for(i = 0; i < RequestPeaks.length; i++){
            int peakLevel = SpectralPeaks[RuntimeServices.UnboxInt32(RequestPeaks[i])];
            if(peakLevel % 10 == 5) MergedPeaks[i] = Mathf.RoundToInt((peakLevel+1)/10f)*10; else MergedPeaks[i] = Mathf.RoundToInt(peakLevel/10f)*10;
            if(Seq.length > 0) {
                if(peakLevel > 7) {
                    i1++;
                    j = i;
                }
            }else if(peakLevel > 10) {
                i1++;
                j = i;
            }
        }
        i = -1;
        // Exactly one strong band goes to OnePeakPhonemeFind, exactly two to TwoPeakPhonemeFind
        // with the two strongest bands, which are the two counted ones; their result is appended
        // even when it is -1.
        if(i1 == 1){
            i = OnePeakPhonemeFind(RuntimeServices.UnboxInt32(RequestPeaks[j]));
            Seq.push(i);
        }
        if(i1 == 2){
            RequestPeaks = Get_Firsts_MaxPeaks(2);
            i = TwoPeakPhonemeFind(RuntimeServices.UnboxInt32(RequestPeaks[0]),RuntimeServices.UnboxInt32(RequestPeaks[1]));
            Seq.push(i);
        }
        // A single code is checked by SimplePhonemeFind with that code as default; a different
        // answer is appended, and the noise test may add 7, in front when the first code is 5.
        if(Seq.length == 1){
            DebugLog("Phonemes count 1. number "+Seq[0]+" Test in SimplePhonemeFind. PEAKS IN SPECTR COUNT : "+i1);
            i = SimplePhonemeFind(Get_Firsts_MaxPeaks(4),RuntimeServices.UnboxInt32(Seq[0]));
            if(i != -1) {
            if(i != RuntimeServices.UnboxInt32(Seq[0])) Seq.push(i);
            tempx = SimplePhonemeFindNoise(i);
            if(tempx != -1) if(RuntimeServices.UnboxInt32(Seq[0]) == 5) Seq.Unshift(tempx); else Seq.Push(tempx);
            }
        }
        object ret2;
        // An empty Seq becomes {-1}, so callers can always read element 0.
        if(Seq.length == 0) ret2 = new int[]{-1}; else ret2 = Seq;
        return ret2;
    }
    /// <summary>
    /// Rule-based check on the first four entries of ma, which must be ascending distinct band
    /// indices: first..fourth are the bands, delta1..3 their gaps, and the levels are SpectralPeaks
    /// rounded to tens. Later rules overwrite earlier ones, so the last matching rule decides. The
    /// incoming ret comes back unchanged when level is not positive, when fewer than four bands are
    /// given, or when any of the four has a level below 5.
    /// </summary>
    public int SimplePhonemeFind(Array ma, int ret) {
        int delta1;
        int delta2;
        int delta3;
        if(level > 0){
        DebugLog("SimplePhonemeFind ("+ma+" ; "+ret+")");
        if(ma.length > 3){
        bool StopFunction = false;
        int first = RuntimeServices.UnboxInt32(ma[0]);
        int second = RuntimeServices.UnboxInt32(ma[1]);
        int third = RuntimeServices.UnboxInt32(ma[2]);
        int fourth = RuntimeServices.UnboxInt32(ma[3]);
        delta1 = second - first;
        delta2 = third - second;
        delta3 = fourth - third;
        Array spec = new Array();
        int si;
        float space;
        for(int i = 0; i < 4; i++){
            si = RuntimeServices.UnboxInt32(ma[i]);
            spec.Push(SpectralPeaks[si]);
            space = RuntimeServices.UnboxSingle(spec[i]);
            if(space % 10 == 5) spec[i] = Mathf.RoundToInt((space+1)/10)*10; else spec[i] = Mathf.RoundToInt(space/10)*10;
            if(SpectralPeaks[si] < 5) StopFunction = true;
        }
        DebugLog("SimplePhoneme spec "+spec);
        DebugLog("SimplePhoneme delta "+delta1+" ; "+delta2+" ; "+delta3);
        DebugLog("SimplePhoneme StopFunction "+StopFunction);
        if(!StopFunction){
            int firstLevel;
            int secondLevel;
            int thirdLevel;
            int fourthLevel;
            int temp;
            firstLevel = RuntimeServices.UnboxInt32(spec[0]);
            secondLevel = RuntimeServices.UnboxInt32(spec[1]);
            thirdLevel = RuntimeServices.UnboxInt32(spec[2]);
            fourthLevel = RuntimeServices.UnboxInt32(spec[3]);
            temp = Mathf.Abs(secondLevel-thirdLevel);
            // 5: all four bands below 10 ending in a close pair, a first level above 50 and middle
            // levels within 30 of each other.
            if(fourth < 10 && delta3 < 3 && delta1 > delta3 && delta2 > delta3 && firstLevel > 50 && temp < 30) ret = 5;
            // 19: evenly spaced bands, each gap within 1 of the next, with strictly falling
            // levels.
            if(delta1 >= (delta2-1) & delta1 <= (delta2+1) && delta2 >= (delta3-1) && delta2 <= (delta3+1) && firstLevel > secondLevel && secondLevel > thirdLevel && thirdLevel > fourthLevel) ret = 19;
            // Expected level at the second band, computed with integer division; e.g. levels 100
            // and 40 at bands 1 and 3 of bands 1, 3, 5, 7 give 60 / 6 * 4 + 40 = 80. Since first
            // is below fourth the divisor is never zero, and the next line truncates to tens, e.g.
            // 87 becomes 80.
            int testin = (firstLevel - thirdLevel) / (fourth-first) * (fourth - second) + thirdLevel;
            testin = Mathf.RoundToInt(testin/10)*10;
            // 1: after a 5, or with gaps of 2-4 and 2-5 and a middle level above 10, either a
            // falling profile whose second level lies within 20 of testin, or a first level above
            // 90 with both middle levels at least 50 and a fourth below 20.
            if(ret == 5 || (delta1 > 1 && delta1 < 5 && delta2 > 1 && delta2 < 6 && (secondLevel > 10 || thirdLevel > 10))) if((firstLevel > secondLevel && secondLevel > thirdLevel && secondLevel > testin-20 && secondLevel < testin+20 && thirdLevel >= 10 && fourthLevel <= thirdLevel + 10) || (firstLevel > 90 && secondLevel >= 50 && thirdLevel >= 50 && fourthLevel < 20)) {
                ret = 1;
                DebugLog("Simple Phoneme A");
            }
            // 17: gaps of 3 or 4 each, with the first two levels equal or 10 apart and likewise
            // the last two.
            if(delta1 > 2 && delta1 < 5 && delta2 > 2 && delta2 < 5 && delta3 > 2 && delta3 < 5)
                if(secondLevel == firstLevel || secondLevel == firstLevel+10 || firstLevel == secondLevel || firstLevel == secondLevel+10)
                    if(thirdLevel == fourthLevel || thirdLevel == fourthLevel+10 || fourthLevel == thirdLevel || fourthLevel == thirdLevel+10)
                        ret = 17;
            DebugLog("Simple phoneme if module ret="+ret);
            // 7 whenever the lowest of the four bands is above 12, overriding every rule before
            // it.
            if(first > 12) ret = 7;
            // Final override to 1 for three loud levels (at least 50) with the fourth band below 6
            // and the first two gaps above 1.
            if(delta1 > 1 && delta2 > 1 && fourth < 6 && firstLevel >= 50 && secondLevel >= 50 && thirdLevel >= 50) {
                ret = 1;
                DebugLog("Simple Phoneme A ret =1");
            }
        }}} return ret;
    }
    /// <summary>
    /// Returns 7 when more than five bands hold a peak level from 1 to 39 and ret is not already 7,
    /// 8 or 9; otherwise -1, including when level is not positive.
    /// </summary>
    public int SimplePhonemeFindNoise(int ret) {
        int retNoise = -1;
        int inarr = 0;
        int f = 0;
        if(level > 0){
        if(!(ret == 7 || ret == 8 || ret == 9)) {
            inarr = 0;
            for(f = 0; f < SpectralPeaks.Length; f++) if(SpectralPeaks[f] > 0 && SpectralPeaks[f] < 40) inarr++;
            if(inarr > 5) retNoise = 7;
        }
        DebugLog("Noise peaks  detected "+inarr);
        }
        return retNoise;
    }
    /// <summary>
    /// Only a peak band below 4 is classified. Count2 counts bands 0-9 whose rescaled mean exceeds
    /// 20: a peak in band 0 or 1 with fewer than 4 such bands gives 6, exactly 4 gives 4, and 5 or
    /// more gives 3; e.g. peak 1 with 2 such bands gives 6. Anything else returns -1.
    /// </summary>
    public int OnePeakPhonemeFind(int peak) {
        int Count2 = 0;
        int ret2 = -1;
        if(peak < 4){
            for(int i = 0; i < 10; i++) if(Spectral[i] > 20) Count2++;
            if(peak < 2 && Count2 < 4) {
                DebugLog("One peak phoneme -= M =-"); ret2 = 6;
            }
            if(Count2 > 3 && Count2 < 5) {
                DebugLog("One peak phoneme -= U =-"); ret2 = 4;
            }
            if(Count2 > 4) {
                DebugLog("One peak phoneme -= O =-"); ret2 = 3;
            }
            if(ret2 == 6 && peak > 2) ret2 = 4;
            }else DebugLog("One peak not recognized");
        DebugLog("OnePeakPhonemeFind( "+Count2+" )");
        return ret2;
    }
    /// <summary>
    /// peak1 and peak2 arrive in ascending band order and are judged by their rescaled band means
    /// (0-100). Later rules overwrite earlier ones, except the last, which applies only while
    /// nothing has matched. E.g. bands 1 and 5 with levels 90 and 20 fail the first three rules and
    /// hit the fourth, giving 6.
    /// </summary>
    public int TwoPeakPhonemeFind(int peak1, int peak2) {
        int ret = -1;
        DebugLog("TwoPeakPhonemeFind("+peak1+","+peak2+") ["+Spectral[peak1]+" ; "+Spectral[peak2]+" ] ");
        int peak1L = Spectral[peak1];
        int peak2L = Spectral[peak2];
        if(peak1 < 4 && (peak2 - peak1 < 5) && peak1L > 50 && peak2L > 40){
            ret = 3;
        }
        if((peak1 == 1 || peak1 == 2) && (peak2 == 6 || peak2 == 7) && peak1L > 80 && peak2L > 10) {
            ret = 3;
        }
        if((peak1 == 0 || peak1 == 1) && (peak2 == 4 || peak2 == 5) && peak1L > 80 && peak2L > 30) {
            ret = 3;
        }
        if((peak1 == 0 || peak1 == 1) && (peak2 == 4 || peak2 == 5) && peak1L > 80 && peak2L < 30) {
            ret = 6;
        }
        if((peak1 == 0 || peak1 == 1 || peak1 == 2) && (peak2 == 8 || peak2 == 9) && peak1L > 80 && peak2L < 30 && peak2L > 10) {
            ret = 5;
        }
        if(ret == -1 && (peak1 == 0 || peak1 == 1) && (peak2 == 8 || peak2 == 9) && peak1L > 80 && peak2L < 20) {
            ret = 5;
        }
        DebugLog("TwoPeakPhonemeFind return "+ret);
        return ret;
    }
    /// <summary>
    /// Checks the shape of Spectral from band _from to _to+1 by the last digit of _type: 0 always
    /// passes, 1 needs a rise followed later by at least one drop, 2 fails on any rise where either
    /// neighbour exceeds 9, and 3 fails on any drop. E.g. type 1 over levels 10, 30, 20 passes: the
    /// rise from 10 to 30 sets OK and the fall to 20 counts a drop. Other digits return false.
    /// </summary>
    public bool testGraph(int _from, int _to, int _type) {
        bool ret = false;
        int i = 0;
        bool OK = false;
        int drops = 0;
        int _type2 = _type % 10;
        switch(_type2){
            case 0:
            ret = true;
            break;
            case 1:
            for(i = _from; i < _to+1; i++){
                if(OK && Spectral[i] > Spectral[i+1]) drops++;
                if(!OK && Spectral[i] < Spectral[i+1]) OK = true;
            }
            if(drops > 0)ret = true;
            break;
            case 2:
            ret = true;
            for(i = _from; i < _to+1; i++){
                if(Spectral[i] < Spectral[i+1]) if(Spectral[i] > 9 || Spectral[i+1] > 9){ ret = false;
                    DebugLog("testGraph 02 type element "+i+">>>"+Spectral[i]+"<"+Spectral[i+1]);}
            }
            break;
            case 3:
            ret = true;
            for(i = _from; i < _to+1; i++){
                if(Spectral[i] > Spectral[i+1]) ret = false;
            }
            break;
        }
        return ret;
    }
    /// <summary>
    /// Fills parallel template lists, one entry per block, so index j1 lines up across Peaks (band
    /// indices into Herz), PeaksDx (tolerance per slot), PeaksLevels (level codes read by
    /// FindPhoneme), PeaksLetters (the phoneme code returned), Peak0Leave and the descriptions.
    /// Within an entry Peaks, PeaksLevels and PeaksDx must have the same length, because
    /// FindPhoneme indexes all three by slot. FindPhoneme tests entries in this order, and each
    /// call rebuilds every list from scratch.
    /// </summary>
    public void PreparePhonemes(){
        Peaks = new Array();
        PeaksDx = new Array();
        PeaksLevels = new Array();
        PeaksLetters = new Array();
        Peak0Leave = new Array();
        PeaksDistance = new Array();
        PeaksLettersDescription = new Array();
        GraphForm = new Array();
        PeaksExclusion = new Array();
        Peak0Leave.Push(true);
        Peaks.Push(new int[]{100,100,100});
        PeaksLevels.Push(new int[]{0,0,0});
        PeaksDx.Push(new int[]{0,0,0});
        PeaksLetters.Push(1);
        PeaksLettersDescription.Push(" Phoneme A-1 Original ");
        PeaksDistance.Push(new int[]{10,10,10,10});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{100,100,100});
        PeaksLevels.Push(new int[]{230,230,200});
        PeaksDx.Push(new int[]{2,1,2});
        PeaksLetters.Push(1);
        PeaksLettersDescription.Push(" Phoneme A-1 Original 2");
        PeaksDistance.Push(new int[]{10,10,10,10});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{100,100,100,100});
        PeaksLevels.Push(new int[]{250,250,250,110});
        PeaksDx.Push(new int[]{1,2,1,3});
        PeaksLetters.Push(1);
        PeaksLettersDescription.Push(" Phoneme A-1 Original compressed ");
        PeaksDistance.Push(new int[]{10,10,10,10});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{100,100,100,100});
        PeaksLevels.Push(new int[]{250,250,250,120});
        PeaksDx.Push(new int[]{1,1,1,1});
        PeaksLetters.Push(1);
        PeaksLettersDescription.Push(" Phoneme A-1 Original compressed type Delta ");
        PeaksDistance.Push(new int[]{10,10,10,10});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,4});
        PeaksLevels.Push(new int[]{250,250});
        PeaksDx.Push(new int[]{1,1});
        PeaksLetters.Push(3);
        PeaksLettersDescription.Push(" Phoneme O-1 Original ");
        PeaksDistance.Push(new int[]{0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,4,12,17});
        PeaksLevels.Push(new int[]{250,250,110,0});
        PeaksDx.Push(new int[]{1,2,1,5});
        PeaksLetters.Push(3);
        PeaksLettersDescription.Push(" Phoneme O-1 Original Orthographics");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{3,6,12});
        PeaksLevels.Push(new int[]{290,140,110});
        PeaksDx.Push(new int[]{1,1,5});
        PeaksLetters.Push(10);
        PeaksLettersDescription.Push(" Phoneme aa-1 Original (OLD U) ");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,6,8,12});
        PeaksLevels.Push(new int[]{290,210,210,210});
        PeaksDx.Push(new int[]{1,1,1,3});
        PeaksLetters.Push(5);
        PeaksLettersDescription.Push(" Phoneme E-5 Original ");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,3,7,9});
        PeaksLevels.Push(new int[]{260,260,120,120});
        PeaksDx.Push(new int[]{1,1,1,1});
        PeaksLetters.Push(5);
        PeaksLettersDescription.Push("-temp- Phoneme E-5 Original Second pass ");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{100,100,100});
        PeaksLevels.Push(new int[]{290,150,110});
        PeaksDx.Push(new int[]{1,2,2});
        PeaksLetters.Push(6);
        PeaksLettersDescription.Push(" Phoneme M-6 Original ");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,4,6,8,10,14});
        PeaksLevels.Push(new int[]{280,120,120,120,120,120});
        PeaksDx.Push(new int[]{1,1,1,1,1,4});
        PeaksLetters.Push(7);
        PeaksLettersDescription.Push(" Phoneme F-7 Noise");
        PeaksDistance.Push(new int[]{0,0,0,0,0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,6,12,14,17});
        PeaksLevels.Push(new int[]{280,120,120,120,120});
        PeaksDx.Push(new int[]{1,2,2,1,1});
        PeaksLetters.Push(7);
        PeaksLettersDescription.Push(" Phoneme F-7 Noise 2");
        PeaksDistance.Push(new int[]{0,0,0,0,0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,12,16});
        PeaksLevels.Push(new int[]{230,230,230});
        PeaksDx.Push(new int[]{1,5,3});
        PeaksLetters.Push(7);
        PeaksLettersDescription.Push(" Phoneme F-7 Original type1 ");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{12,14,16});
        PeaksLevels.Push(new int[]{240,240,240});
        PeaksDx.Push(new int[]{4,2,1});
        PeaksLetters.Push(7);
        PeaksLettersDescription.Push(" Phoneme F-7 Original type2");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{0,6,11});
        PeaksLevels.Push(new int[]{290,120,0});
        PeaksDx.Push(new int[]{1,1,1});
        PeaksLetters.Push(6);
        PeaksLettersDescription.Push(" Phoneme V-7-F ");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{900,1100,1500});
        PeaksLevels.Push(new int[]{270,230,130});
        PeaksDx.Push(new int[]{2,1,2});
        PeaksLetters.Push(8);
        PeaksLettersDescription.Push(" Phoneme H-8 Original ");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,8,12,16});
        PeaksLevels.Push(new int[]{230,270,270,230});
        PeaksDx.Push(new int[]{1,2,2,3});
        PeaksLetters.Push(8);
        PeaksLettersDescription.Push(" Phoneme H-7-CH from E phoneme ");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{9,11,13,15});
        PeaksLevels.Push(new int[]{230,230,230,230});
        PeaksDx.Push(new int[]{2,1,1,1});
        PeaksLetters.Push(8);
        PeaksLettersDescription.Push(" Phoneme CH-8 Original ");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{300,700,1400});
        PeaksLevels.Push(new int[]{130,270,140});
        PeaksDx.Push(new int[]{2,1,5});
        PeaksLetters.Push(8);
        PeaksLettersDescription.Push(" Phoneme H-8 Original ");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{2,8,14,16});
        PeaksLevels.Push(new int[]{240,250,210,210});
        PeaksDx.Push(new int[]{1,3,4,2});
        PeaksLetters.Push(8);
        PeaksLettersDescription.Push(" Phoneme K-18-H Original ");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,5,12});
        PeaksLevels.Push(new int[]{130,280,110});
        PeaksDx.Push(new int[]{3,2,5});
        PeaksLetters.Push(8);
        PeaksLettersDescription.Push(" Phoneme K-18-H Simple ");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{8,12,16});
        PeaksLevels.Push(new int[]{290,230,230});
        PeaksDx.Push(new int[]{2,10,4});
        PeaksLetters.Push(8);
        PeaksLettersDescription.Push(" Phoneme T-18-H Original ");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{2,9,12,15});
        PeaksLevels.Push(new int[]{280,120,120,120});
        PeaksDx.Push(new int[]{1,1,1,2});
        PeaksLetters.Push(9);
        PeaksLettersDescription.Push(" Phoneme I-9 Original ");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,9,12,14,18});
        PeaksLevels.Push(new int[]{280,130,130,130,130});
        PeaksDx.Push(new int[]{1,2,1,1,1});
        PeaksLetters.Push(9);
        PeaksLettersDescription.Push(" Phoneme I-9 Original zzzz Second pass");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,7,11,16});
        PeaksLevels.Push(new int[]{290,130,110,110});
        PeaksDx.Push(new int[]{2,1,2,4});
        PeaksLetters.Push(9);
        PeaksLettersDescription.Push(" Phoneme I-9 simple");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,8,11});
        PeaksLevels.Push(new int[]{290,210,210});
        PeaksDx.Push(new int[]{1,1,1});
        PeaksLetters.Push(9);
        PeaksLettersDescription.Push(" Phoneme I-9  Russian subtype");
        PeaksDistance.Push(new int[]{0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,7,11,16});
        PeaksLevels.Push(new int[]{290,120,0,0});
        PeaksDx.Push(new int[]{1,1,1,4});
        PeaksLetters.Push(6);
        PeaksLettersDescription.Push(" Phoneme G-6-M ");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,9,15});
        PeaksLevels.Push(new int[]{290,110,0});
        PeaksDx.Push(new int[]{1,1,4});
        PeaksLetters.Push(6);
        PeaksLettersDescription.Push(" Phoneme N-6-M i");
        PeaksDistance.Push(new int[]{0,0,0,0});

        Peak0Leave.Push(true);
        Peaks.Push(new int[]{1,6,9,15});
        PeaksLevels.Push(new int[]{290,0,110,0});
        PeaksDx.Push(new int[]{1,1,1,4});
        PeaksLetters.Push(6);
        PeaksLettersDescription.Push(" Phoneme2 N-6-M ");
        PeaksDistance.Push(new int[]{0,0,0,0});
        PhonemePresetsReady = true;
        for(int i = 0; i < PeaksLettersDescription.length; i++) DebugLog("["+i+"]="+PeaksLettersDescription[i]);
    }
    public int SelectByGraph(object Phonemes) {
    return -1;
    }
    /// <summary>
    /// Writes the value phoneme on the given track at CurrentFrame, which callers set first;
    /// negative values are dropped, and track must hold an int.
    /// </summary>
    public void AddKeyAtCurrentPos(object track, int phoneme) {
    if(phoneme > -1) SpeecherScript.AddKey(CurrentFrame,phoneme,RuntimeServices.UnboxInt32(track),0);
    }
    /// <summary>
    /// Prints only when ShowDebugLog is set; callers build their message strings either way.
    /// </summary>
    public void DebugLog(object msg) {
        if(ShowDebugLog)Debug.Log(msg);
    }
}
