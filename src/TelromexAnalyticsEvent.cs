/*
 * A single persistent component drives a native Android screen recorder by sending start, check
 * and stop commands to a plugin function on the render thread. Start and resume fetch a session id
 * and start recording, and pause stops it. While the recorder reports it is recording, each
 * LateUpdate starts a coroutine that waits for the end of the frame, writes every touch into a
 * pending frame object and, at most once per check interval, sends that frame with the check
 * command. The recorder, the pending frame and the last check time are shared by these steps, and
 * the recorder and frame are cleared on stop.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class TelromexAnalyticsEvent : MonoBehaviour
{
    public static TelromexAnalyticsEvent Instance { get; private set; }

    /// <summary>
    /// Base unit for the interval math: a rate of 20 checks per second gives 1,000,000,000 / 20 =
    /// 50,000,000 ns.
    /// </summary>
    private const long ONE_SENCOND_IN_NANO = 1000000000L;

    /// <summary>
    /// Event ids passed to the render-thread plugin function; the data pointer is the recorder for
    /// start and stop and the frame for check.
    /// </summary>
    private const int COMMAND_START = 0;
    private const int COMMAND_CHECK = 1;
    private const int COMMAND_STOP = 2;

    /// <summary>
    /// Motion codes sent with each touch, chosen from the Unity touch phase in ToMotionAction.
    /// </summary>
    private const int ACTION_DOWN = 0;
    private const int ACTION_UP = 1;
    private const int ACTION_MOVE = 2;
    private const int ACTION_CANCEL = 3;
    private const int ACTION_OUTSIDE = 4;
    private const int ACTION_STATIONARY = 10001;

    private string sessionId;

    /// <summary>
    /// Set a thousand seconds back, so the first check after a start passes the interval test
    /// unless the clock reads below about minus a thousand seconds.
    /// </summary>
    private long lastVideoCheckFrameTimeInNano = - ONE_SENCOND_IN_NANO * 1000;
    /// <summary>
    /// Defaults to ten checks per second; StartRecording replaces it from the configured rate.
    /// </summary>
    private long videoCheckFrameIntervalInNano = ONE_SENCOND_IN_NANO / 10;

    private TelromexAnalytics.NanoClock videoClock;

    /// <summary>
    /// Non-null from a successful create until StopRecording, and StartRecording returns early
    /// while it is set.
    /// </summary>
    private AndroidJavaObject recorder;
    /// <summary>
    /// Frame being filled with touches; it is obtained lazily and dropped after each check, so
    /// later touches go into a new frame.
    /// </summary>
    private AndroidJavaObject recorderFrame;

    private void Awake()
    {
        // The first instance is kept across scene loads and creates the BuglyInit object once;
        // Destroy(this) on a later duplicate removes only that component and leaves its
        // GameObject.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Debug.Log("TelromexAnalyticsEvent.Awake:" + this);
            
            GameObject bugly = new GameObject("BuglyInit",typeof(BuglyInit));
            BuglyInit buglyInit = bugly.GetComponent<BuglyInit>();
            Debug.Log("BuglyInit:" + buglyInit);
        }
        else
        {
            Destroy(this);
        }
    }

    private void OnDestroy()
    {
        // Only the registered instance clears Instance, so destroying a duplicate leaves the
        // singleton in place.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void OnGameResume(string json)
    {
        Debug.Log("OnGameResume:" + json);
    }

    public void OnGamePause(string json)
    {
        Debug.Log("OnGamePause:" + json);
    }

    // Start is called before the first frame update
    void Start()
    {
        sessionId = TelromexAnalytics.GetSessionId();
        StartRecording();
    }

    void OnApplicationPause(bool pause)
    {
        Debug.Log("OnApplicationPause:" + pause);
        if (!pause)
        {
            // A resume gets a fresh session id before recording starts again.
            sessionId = TelromexAnalytics.GetSessionId();
            StartRecording();
        }
        else
        {
            StopRecording();
        }
    }

    private void StartRecording()
    {
        // Makes repeated starts harmless, for example Start followed by an unpause while the
        // recorder still exists.
        if (recorder != null)
        {
            return;
        }

        int videoCheckFrameRate = TelromexAnalytics.GetVideoCheckFrameRate();
        // Integer division; for example, a rate of 30 gives 33,333,333 ns between checks.
        videoCheckFrameIntervalInNano = ONE_SENCOND_IN_NANO / videoCheckFrameRate;
        lastVideoCheckFrameTimeInNano = - ONE_SENCOND_IN_NANO * 1000;

        videoClock = new TelromexAnalytics.NanoClock();
        Debug.Log("StartRecording sessionId:" + sessionId + " checkFrameRate:" + videoCheckFrameRate);
         
        recorder = TelromexAnalytics.CreateRecorder(Screen.width, Screen.height);
        // If creation returns null, no command is sent and the field stays null, so the next start
        // tries again.
        if (recorder == null)
        {
            return;
        }

        CommandBuffer command = new CommandBuffer();
        // A one-off command buffer runs the plugin function on the render thread with the
        // recorder's raw Java pointer as its data.
        command.IssuePluginEventAndData(TelromexPlugin.GetRenderThreadFunctionPointer(), COMMAND_START, recorder.GetRawObject());
        Graphics.ExecuteCommandBuffer(command);
    }

    private bool IsRecording()
    {
        return recorder != null && recorder.Call<bool>(TelromexPlugin.RecorderIsRecordingMethod());
    }

    private void StopRecording()
    {
        Debug.Log("StopRecording sessionId:" + sessionId);
        if (recorder == null)
        {
            return;
        }

        CommandBuffer command = new CommandBuffer();
        // The stop command still needs the recorder pointer, so it is queued before the reference
        // is dropped.
        command.IssuePluginEventAndData(TelromexPlugin.GetRenderThreadFunctionPointer(), COMMAND_STOP, recorder.GetRawObject());
        Graphics.ExecuteCommandBuffer(command);

        // Cleared so the next StartRecording builds a new recorder, whose frames start empty.
        recorder = null;
        recorderFrame = null;
    }

    void LateUpdate() {
        if (!IsRecording())
        {
            return;
        }

        // A new coroutine is started each frame while recording, and each coroutine handles that
        // frame's touches.
        StartCoroutine(Record());
    }

    private static int ToMotionAction(TouchPhase phase)
    {
        switch (phase)
        {
            case TouchPhase.Began: return ACTION_DOWN;
            case TouchPhase.Ended: return ACTION_UP;
            case TouchPhase.Moved: return ACTION_MOVE;
            case TouchPhase.Canceled: return ACTION_CANCEL;
            case TouchPhase.Stationary: return ACTION_STATIONARY;
            // No listed action matches here, so the phase's enum value is returned negated; a
            // value of 7 becomes -7.
            default: return -(int)phase;
        }
    }

    private IEnumerator<YieldInstruction> Record()
    {
        if (IsRecording())
        {
            // Runs after the frame has been rendered, so the touches and the check belong to the
            // finished frame.
            yield return new WaitForEndOfFrame();
            
            Touch[] touches = Input.touches;
            if (Input.touchCount > 0 && touches != null)
            {
                foreach (Touch touch in touches)
                {
                    if (recorderFrame == null)
                    {
                        recorderFrame = recorder.Call<AndroidJavaObject>(TelromexPlugin.RecorderObtainFrameMethod());
                    }

                    // The Y value is flipped because Unity puts the touch origin at the bottom
                    // left; with a 1920-pixel-high screen, y = 100 is sent as 1820.
                    recorderFrame.Call(TelromexPlugin.FrameSetMotionMethod(),
                        ToMotionAction(touch.phase),
                        (int)touch.position.x,
                        (int)(Screen.height - touch.position.y));
                }
            }

            long now = videoClock.Current();
            // Touches from several frames collect in one frame object until the interval has
            // passed; then a frame is sent even if no touch arrived, because one is obtained on
            // demand.
            if (now - lastVideoCheckFrameTimeInNano >= videoCheckFrameIntervalInNano)
            {
                if (recorderFrame == null)
                {
                    recorderFrame = recorder.Call<AndroidJavaObject>(TelromexPlugin.RecorderObtainFrameMethod());
                }
                CommandBuffer command = new CommandBuffer();
                command.IssuePluginEventAndData(TelromexPlugin.GetRenderThreadFunctionPointer(), COMMAND_CHECK, recorderFrame.GetRawObject());
                Graphics.ExecuteCommandBuffer(command);
                // The time is taken from the check just sent, so the next check needs a full
                // interval from now.
                lastVideoCheckFrameTimeInNano = now;
                recorderFrame = null;
            }
        }
    }
}
