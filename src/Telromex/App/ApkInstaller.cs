using System.IO;
using UnityEngine;

namespace Telromex.App
{
    public static class ApkInstaller
    {
        /// <summary>
        /// filePath is where the APK of that version is, or is downloaded to:
        /// persistentDataPath/Apk/(versionCode).apk. True when it is there.
        /// </summary>
        public static bool CheckPackageFileExist(string versionCode, out string filePath)
        {
            filePath = Path.Combine(Application.persistentDataPath, "Apk", versionCode + ".apk");
            return File.Exists(filePath);
        }
    }
}
