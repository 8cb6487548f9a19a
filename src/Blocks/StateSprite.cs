/*
 * Swaps a SpriteRenderer's sprite by named state, using a name-to-sprite map built from the
 * inspector list. Every public method builds the map on first use, so calls made before Awake work
 * as well.
 */
using System.Collections.Generic;
using Blocks.Lua;
using UnityEngine;

namespace Blocks
{
    [RequireComponent(typeof(SpriteRenderer))]
    public class StateSprite : MonoBehaviour
    {
        private SpriteRenderer m_spr;

        [System.Serializable]
        public struct State
        {
            public string state;
            public Sprite sprite;
        }

        private SpriteRenderer spr
        {
            get => m_spr;
            set => m_spr = value;
        }

        public List<State> states;

        public string curState;
        private Dictionary<string, Sprite> stateMapping;


        private void Awake()
        {
            if (stateMapping == null)
            {
                Init();
            }
        }

        /// <summary>
        /// states must hold at least one entry, and names must be unique because Dictionary.Add
        /// throws on a repeat; curState becomes the first name, but its sprite is not applied here.
        /// </summary>
        void Init()
        {
            m_spr = GetComponent<SpriteRenderer>();
            stateMapping = new Dictionary<string, Sprite>();
            foreach (var item in states)
            {
                stateMapping.Add(item.state, item.sprite);
            }

            curState = states[0].state;
        }

        public void TriggerState(string state)
        {
            Sprite sprite = null;

            if (stateMapping == null)
            {
                Init();
            }

            // An unknown state is ignored, leaving curState and the sprite unchanged.
            if (stateMapping.TryGetValue(state, out sprite))
            {
                curState = state;
                spr.sprite = sprite;
            }
        }

        public void SetColor(string hex)
        {
            if (stateMapping == null)
            {
                Init();
            }
            m_spr.SetColor(hex);
        }

        public void SetLayerOrder(int order, string layer = null)
        {
            if (stateMapping == null)
            {
                Init();
            }
            m_spr.SetLayerOrder(order, layer);
        }

        public Sprite GetSprite(string state)
        {
            if (stateMapping == null)
            {
                Init();
            }
            // A null state means the current one; an unknown name throws KeyNotFoundException.
            if (state == null)
                state = curState;

            return stateMapping[state];
        }
    }
}
