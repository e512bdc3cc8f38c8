// Plain stand-in for the game's UITooltip (the hover tooltip of items): only what the plugin patches
// or reads by name, plus Set and OpenTooltip for the host to show one.
// Host: uiTooltip.Set("Sword", "A blade\n$inventory_slash: 20"); uiTooltip.OpenTooltip();
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    // The shown tooltip: UITooltip > Topic, Text (TMP texts).
    private static GameObject m_tooltip;
    private string m_topic = "";
    private string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    // Shows this element's tooltip as a root object, replacing any shown one.
    public void OpenTooltip()
    {
        if (m_tooltip != null)
        {
            Destroy(m_tooltip);
        }
        RectTransform root = UiParts.Rect("UITooltip", null, Vector2.zero, new Vector2(320f, 400f));
        UiParts.Text("Topic", root, new Vector2(0f, 180f), new Vector2(300f, 30f), 20f);
        UiParts.Text("Text", root, new Vector2(0f, -20f), new Vector2(300f, 360f), 16f).alignment = TextAlignmentOptions.TopLeft;
        m_tooltip = root.gameObject;
        UpdateTextElements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTextElements()
    {
        if (m_tooltip == null)
        {
            return;
        }
        Utils.FindChild(m_tooltip.transform, "Topic", Utils.IterativeSearchType.DepthFirst)
            .GetComponent<TMP_Text>().text = Localization.instance.Localize(m_topic);
        Utils.FindChild(m_tooltip.transform, "Text", Utils.IterativeSearchType.DepthFirst)
            .GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }
}
