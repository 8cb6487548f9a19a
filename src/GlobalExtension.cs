using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public static class GlobalExtension
    {
        public static void AddEventTrigger(this GameObject obj, EventTriggerType eventType, UnityAction<BaseEventData> action)
        {
            // Event types outside the PointerEnter to Cancel range are ignored and nothing is
            // added.
            if (eventType < EventTriggerType.PointerEnter || eventType > EventTriggerType.Cancel)
            {
                return;
            }
            EventTrigger trigger = obj.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = obj.AddComponent<EventTrigger>();
            }
            // An existing entry for this event type has its listeners replaced, so repeated calls
            // swap the handler instead of stacking them.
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

        public static void RemoveAllEventTrigger(this GameObject obj)
        {
            EventTrigger trigger = obj.GetComponent<EventTrigger>();
            if (trigger)
            {
                for (int i = 0, max = trigger.triggers.Count; i < max; i++)
                {
                    trigger.triggers[i].callback.RemoveAllListeners();
                }
                // DestroyImmediate removes the component at once, so a later AddEventTrigger in
                // the same frame creates a fresh one.
                UnityEngine.Object.DestroyImmediate(trigger);
            }
        }
    }
