using System;
using UnityEngine;

namespace Telromex.App
{
    /// <summary>
    /// What the package knows of its signing.
    /// </summary>
    public static class PackageInfo
    {
        [Serializable]
        public class SignInfo
        {
            public string team_id;
        }

        /// <summary>
        /// Written into a re-signed package as Resources/SignInfo ({"team_id":"..."}); null when
        /// the package is not re-signed.
        /// </summary>
        public static readonly SignInfo signInfo = Load();

        private static SignInfo Load()
        {
            var asset = Resources.Load<TextAsset>("SignInfo");
            return asset == null ? null : JsonUtility.FromJson<SignInfo>(asset.text);
        }
    }
}
