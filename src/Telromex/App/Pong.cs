using System;
using UnityEngine;

namespace Telromex.App
{
    /// <summary>
    /// The server's answer to the ping (also the "update" config): the newest client version and
    /// where to get it.
    /// </summary>
    [Serializable]
    public class Pong
    {
        /// <summary>
        /// The last answer read; null when it was empty or not a Pong.
        /// </summary>
        public static Pong I;

        /// <summary>
        /// Where the new client is: the APK on Android; on iOS a format string whose {0} takes
        /// PackageInfo.signInfo.team_id when the package is re-signed.
        /// </summary>
        public string downloadurl = "";

        /// <summary>
        /// The newest client version, dotted numbers like Application.version ("1.2.0").
        /// </summary>
        public string versioncode = "";

        public string title = "";
        public string content = "";
        public string button = "";

        /// <summary>
        /// Reads the answer into I. A JSON object without versioncode is not a Pong.
        /// </summary>
        public static void FromJson(string json)
        {
            I = null;
            if (string.IsNullOrEmpty(json))
                return;
            try
            {
                I = JsonUtility.FromJson<Pong>(json);
            }
            catch (Exception e)
            {
                Debug.LogError("Pong is not valid: " + e.Message);
            }
            if (I != null && string.IsNullOrEmpty(I.versioncode))
                I = null;
        }

        /// <summary>
        /// Application.version against versioncode, number by number ("1.10" is newer than "1.9",
        /// a missing number counts as 0): -1 when the running client is older, 0 when equal, 1
        /// when newer.
        /// </summary>
        public int CheckVersion()
        {
            string[] client = Application.version.Split('.');
            string[] server = versioncode.Split('.');
            for (int i = 0; i < Math.Max(client.Length, server.Length); i++)
            {
                int a = Number(client, i), b = Number(server, i);
                if (a != b)
                    return a < b ? -1 : 1;
            }
            return 0;
        }

        private static int Number(string[] parts, int i)
        {
            int n;
            return i < parts.Length && int.TryParse(parts[i], out n) ? n : 0;
        }
    }
}
