/*
 * Swaps an Image's sprite by state name. The name-to-sprite map is built from the serialized
 * states list the first time any member needs it, so calls that arrive before Awake still work.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Blocks.UI
{
    [RequireComponent(typeof(Image))]
    public class StateImage : MonoBehaviour
    {
        [Serializable]
        public struct State
        {
            public string state;
            public Sprite sprite;
        }

        private Image m_Image;
        public List<State> states;
        public string curState;
        private Dictionary<string, Sprite> stateMapping;

        Image image { get => m_Image; set => m_Image = value; }

        void Awake()
        {
            if (stateMapping == null)
            {
                Init();
            }
        }

        void Init()
        {
            m_Image = GetComponent<Image>();
            stateMapping = new Dictionary<string, Sprite>();
            // Dictionary.Add throws if two entries share a state name.
            foreach (var state in states)
            {
                stateMapping.Add(state.state, state.sprite);
            }
            // An empty states list throws here; curState names the first entry, but the displayed
            // sprite is left as it is.
            curState = states[0].state;
        }

        public void TriggerState(string state, bool setNativeSize = false)
        {
            Sprite sprite = null;
            if (stateMapping == null)
            {
                Init();
            }
            // An unknown state name is ignored, leaving both the sprite and curState unchanged.
            if (stateMapping.TryGetValue(state, out sprite))
            {
                curState = state;
                image.sprite = sprite;
                if (setNativeSize)
                {
                    image.SetNativeSize();
                }
            }
        }

        public void SetColor(string hex)
        {
            if (stateMapping == null)
            {
                Init();
            }
            m_Image.SetColor(hex);
        }

        public Sprite GetSprite(string state)
        {
            if (stateMapping == null)
            {
                Init();
            }
            if (state == null)
            {
                state = curState;
            }
            // Passing null reads the current state; an unknown name throws KeyNotFoundException.
            return stateMapping[state];
        }
    }
}
