/*
 * Extension helpers on GameObject, UI Image and SpriteRenderer attach event callbacks through an
 * EventTrigger component, fetch common components, and set colour and sorting from strings. Both
 * SetColor overloads use TryParseHex and leave the target unchanged when the string is rejected.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public static class GlobalExtension
    {
        /// <summary>
        /// Each event type keeps one handler. An existing entry for eventType has its listeners
        /// replaced by action; otherwise a new entry is appended. Values outside PointerEnter to
        /// Cancel are ignored, and the EventTrigger is added on first use.
        /// </summary>
        public static void AddEventTrigger(this GameObject obj, EventTriggerType eventType, UnityAction<BaseEventData> action)
        {
            if (eventType < EventTriggerType.PointerEnter || eventType > EventTriggerType.Cancel)
            {
                return;
            }
            EventTrigger trigger = obj.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = obj.AddComponent<EventTrigger>();
            }
            for (int i = 0; i < trigger.triggers.Count; i++)
            {
                if (trigger.triggers[i].eventID == eventType)
                {
                    trigger.triggers[i].callback.RemoveAllListeners();
                    trigger.triggers[i].callback.AddListener(action);
                    return;
                }
            }
            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = eventType;
            entry.callback.AddListener(action);
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// DestroyImmediate removes the component at once, so a later AddEventTrigger in the same
        /// frame creates a fresh EventTrigger.
        /// </summary>
        public static void RemoveAllEventTrigger(this GameObject obj)
        {
            EventTrigger trigger = obj.GetComponent<EventTrigger>();
            if (trigger)
            {
                for (int i = 0, max = trigger.triggers.Count; i < max; i++)
                {
                    trigger.triggers[i].callback.RemoveAllListeners();
                }
                UnityEngine.Object.DestroyImmediate(trigger);
            }
        }

        /// <summary>
        /// The object's RectTransform; null when it has a plain Transform.
        /// </summary>
        public static RectTransform GetRectTransform(this GameObject obj)
        {
            return obj.transform as RectTransform;
        }

        public static UnityEngine.UI.Image GetImage(this GameObject obj)
        {
            return obj.GetComponent<UnityEngine.UI.Image>();
        }

        public static SpriteRenderer GetSpriteRender(this GameObject obj)
        {
            return obj.GetComponent<SpriteRenderer>();
        }

        /// <summary>
        /// hex is "RRGGBB" or "RRGGBBAA", with or without a leading '#'; anything else leaves the
        /// colour as it is.
        /// </summary>
        public static void SetColor(this UnityEngine.UI.Image image, string hex)
        {
            Color color;
            if (TryParseHex(hex, out color))
                image.color = color;
        }

        public static void SetColor(this SpriteRenderer renderer, string hex)
        {
            Color color;
            if (TryParseHex(hex, out color))
                renderer.color = color;
        }

        /// <summary>
        /// A null layer keeps the sorting layer.
        /// </summary>
        public static void SetLayerOrder(this SpriteRenderer renderer, int order, string layer)
        {
            renderer.sortingOrder = order;
            if (layer != null)
                renderer.sortingLayerName = layer;
        }

        static bool TryParseHex(string hex, out Color color)
        {
            color = Color.white;
            uint value;
            string digits = hex == null ? "" : hex.TrimStart('#');
            // A null string, a string of the wrong length or any non-hex digit logs a warning and
            // returns false, leaving color white.
            if ((digits.Length != 6 && digits.Length != 8) || !uint.TryParse(digits, System.Globalization.NumberStyles.HexNumber, null, out value))
            {
                Debug.LogWarning("Bad colour: " + hex);
                return false;
            }
            // For "#FF8000" the digits FF8000 become 0xFF8000FF, with alpha 255, which gives red
            // 255, green 128 and blue 0. Eight digits are read as RRGGBBAA unchanged.
            if (digits.Length == 6)
                value = (value << 8) | 0xFF;
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }
    }
