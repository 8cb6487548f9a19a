using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Blocks.Audio
{
    /// <summary>
    /// Plays the game's music and sounds; clips are assets loaded through AssetsLoader by their
    /// path. Created on first use and kept across scene loads.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        private const float FadeTime = 0.5f;
        private static AudioManager m_Instance;
        public static AudioManager I
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new GameObject("AudioManager").AddComponent<AudioManager>();
                    DontDestroyOnLoad(m_Instance.gameObject);
                }
                return m_Instance;
            }
        }

        private AudioSource music;
        private Dictionary<int, AudioSource> sounds = new Dictionary<int, AudioSource>();
        private float musicVolume = 1f;
        private float soundVolume = 1f;
        private Coroutine fading;

        void Awake()
        {
            music = NewSource(musicVolume);
            music.loop = true;
        }

        /// <summary>
        /// 0 to 1; a fade in progress ends at this volume.
        /// </summary>
        public float GlobalMusicVolume
        {
            get { return musicVolume; }
            set
            {
                musicVolume = Mathf.Clamp01(value);
                if (fading == null) music.volume = musicVolume;
            }
        }

        public float GlobalSoundVolume
        {
            get { return soundVolume; }
            set
            {
                soundVolume = Mathf.Clamp01(value);
                foreach (var source in sounds.Values) source.volume = soundVolume;
            }
        }

        /// <summary>
        /// Without cover, music that is already playing is kept. With fade, the old music fades
        /// out and the new one fades in.
        /// </summary>
        public void PlayMusic(string clipName, bool cover, bool fade)
        {
            if (!cover && music.isPlaying) return;
            var clip = LoadClip(clipName);
            if (clip == null) return;
            if (fading != null) StopCoroutine(fading);
            fading = null;
            if (fade)
            {
                fading = StartCoroutine(IFadeTo(clip));
                return;
            }
            music.clip = clip;
            music.volume = musicVolume;
            music.Play();
        }

        /// <summary>
        /// Sounds of layer 0 overlap. Any other layer plays one sound at a time: a new sound
        /// replaces the one playing there, unless useLast keeps the one that is playing.
        /// </summary>
        public void PlaySound(string clipName, int layer, bool useLast)
        {
            AudioSource source;
            if (!sounds.TryGetValue(layer, out source))
            {
                source = NewSource(soundVolume);
                sounds.Add(layer, source);
            }
            if (layer != 0 && useLast && source.isPlaying) return;
            var clip = LoadClip(clipName);
            if (clip == null) return;
            if (layer == 0)
            {
                source.PlayOneShot(clip);
                return;
            }
            source.clip = clip;
            source.Play();
        }

        private AudioSource NewSource(float volume)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.volume = volume;
            return source;
        }

        private AudioClip LoadClip(string clipName)
        {
            if (string.IsNullOrEmpty(clipName)) return null;
            var clip = AssetsLoader.I.LoadAsset<AudioClip>(clipName);
            if (clip == null) Debug.LogWarning("AudioClip not found:" + clipName);
            return clip;
        }

        private IEnumerator IFadeTo(AudioClip clip)
        {
            for (float t = music.isPlaying ? FadeTime : 0; t > 0; t -= Time.unscaledDeltaTime)
            {
                music.volume = musicVolume * t / FadeTime;
                yield return null;
            }
            music.clip = clip;
            music.Play();
            for (float t = 0; t < FadeTime; t += Time.unscaledDeltaTime)
            {
                music.volume = musicVolume * t / FadeTime;
                yield return null;
            }
            music.volume = musicVolume;
            fading = null;
        }
    }
}
