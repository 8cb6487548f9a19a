// Stand-in for the Reporter in-game log viewer (a Unity plug-in that ReporterGUI hands its OnGUI to).
// Nothing is drawn here; it only counts the draw calls. Not the maker's code; written from the calls
// src/ makes.
using UnityEngine;

public class Reporter : MonoBehaviour
{
    /// <summary>Stand-in only: how many times OnGUIDraw ran.</summary>
    public int DrawCount { get; private set; }

    public void OnGUIDraw() => DrawCount++;
}
