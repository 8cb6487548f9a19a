/*
 * A persistent receiver turns config-change JSON into the module and config strings and raises the
 * static event with them. Awake keeps only the first instance.
 */
using System;
using UnityEngine;
using XLua;

[LuaCallCSharp(GenFlag.No)]
public class TelromexConfigEvent : MonoBehaviour
{
    public static event Action<string, string> OnConfigChangedEvent;

    [Serializable]
    public class Param
    {
        public string module;
        public string config;
    }

    public static TelromexConfigEvent Instance { get; private set; }

    public void OnConfigChanged(string json)
    {
        // JsonUtility fills fields by name, so keys absent from the JSON leave module or config
        // null.
        var param = JsonUtility.FromJson<Param>(json);
        Debug.Log("TelromexConfigEvent OnConfigChanged:" + json);
        // With no subscribers, the payload is only logged.
        OnConfigChangedEvent?.Invoke(param.module, param.config);
    }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            Debug.Log("TelromexConfigEvent.Awake:" + this);
        }
        else
        {
            Destroy(this);
        }
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
