using UnityEngine;

namespace Blocks.Net
{
    /// <summary>
    /// The pending result of a Dial: done when the session sets it, or when the time-out has
    /// passed; whether it connected is then asked of the session.
    /// </summary>
    public class NetConnectAsync
    {
        private readonly float deadline;
        private bool done;

        public NetConnectAsync(float timeOut)
        {
            deadline = Time.realtimeSinceStartup + timeOut;
        }

        public bool IsDone()
        {
            return done || Time.realtimeSinceStartup >= deadline;
        }

        public void SetDone(bool success)
        {
            done = true;
        }
    }
}
