// Plain stand-in for the game's small statics (Utils, Localization, GameCamera): only what the plugin
// calls, plus Localization.AddWord for the host to fill the word table.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point)
    {
        return camera.WorldToScreenPoint(point);
    }

    // The first descendant of parent with that name, searched depth first.
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name)
            {
                return child;
            }
            Transform found = FindChild(child, name, searchType);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    static Localization()
    {
        FrameLoop.Resetting += () => s_instance = null;
    }

    public static Localization instance
    {
        get { return s_instance ?? (s_instance = new Localization()); }
    }

    // Host: AddWord("inventory_slash", "Slash") makes "$inventory_slash" read "Slash".
    public void AddWord(string key, string value)
    {
        m_words[key] = value;
    }

    // Replaces each $token found in the table; unknown tokens stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

// Host: add beside the Camera of the view.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
