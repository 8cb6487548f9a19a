/*
 * Static wrappers that let Lua drive AudioManager.I: start music or a sound by clip name, and read
 * or set the global music and sound volumes. Each call goes straight to the manager, and the
 * defaults for cover, fade, layer and useLast declared here are what Lua gets when it leaves those
 * arguments out.
 */
using UnityEngine;
using Blocks;
using Blocks.Audio;
using XLua;

namespace Blocks.Lua
{
    [LuaCallCSharp(GenFlag.No)]
    public static class LuaAudio
    {
        public static void PlayMusic(string clipName, bool cover = true, bool fade = false)
        {
            AudioManager.I.PlayMusic(clipName, cover, fade);
        }

        public static void Play(string clipName, int layer = 0, bool useLast = false)
        {
            AudioManager.I.PlaySound(clipName, layer, useLast);
        }

        public static void SetGlobalMusicVolume(float volume)
        {
            AudioManager.I.GlobalMusicVolume = volume;
        }

        public static void SetGlobalSoundVolume(float volume)
        {
            AudioManager.I.GlobalSoundVolume = volume;
        }

        public static float GetGlobalMusicVolume()
        {
            return AudioManager.I.GlobalMusicVolume;
        }

        public static float GetGlobalSoundVolume()
        {
            return AudioManager.I.GlobalSoundVolume;
        }
    }
}
