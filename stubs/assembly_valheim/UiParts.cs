// Plain stand-in plumbing, not a game type: builds the pieces of the stand-in's UI (EnemyHud, Hud,
// UITooltip) in code, since there is no scene and no art.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class UiParts
{
    internal static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)go.transform;
        if (parent != null)
        {
            rect.SetParent(parent, false);
        }
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    // A rect that covers its parent.
    internal static RectTransform Fill(string name, Transform parent)
    {
        RectTransform rect = Rect(name, parent, Vector2.zero, Vector2.zero);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        return rect;
    }

    internal static Image Image(RectTransform rect, Color color)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    internal static TextMeshProUGUI Text(string name, Transform parent, Vector2 position, Vector2 size, float fontSize)
    {
        RectTransform rect = Rect(name, parent, position, size);
        TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.fontSize = fontSize;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        return text;
    }

    // A GuiBar covering its parent, with a left-anchored fill "bar" of the given size.
    internal static GuiBar Bar(string name, Transform parent, Vector2 size, Color color, bool smoothDrain)
    {
        RectTransform root = Fill(name, parent);
        RectTransform fill = Rect("bar", root, Vector2.zero, size);
        fill.anchorMin = new Vector2(0f, 0.5f);
        fill.anchorMax = new Vector2(0f, 0.5f);
        fill.pivot = new Vector2(0f, 0.5f);
        fill.anchoredPosition = Vector2.zero;
        Image(fill, color);
        GuiBar bar = root.gameObject.AddComponent<GuiBar>();
        bar.m_bar = fill;
        bar.m_smoothDrain = smoothDrain;
        bar.m_changeDelay = smoothDrain ? 0.5f : 0f;
        bar.SetWidth(size.x);
        return bar;
    }
}
