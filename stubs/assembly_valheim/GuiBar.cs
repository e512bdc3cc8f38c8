// Plain stand-in for the game's GuiBar (a fill bar): only what the plugin calls or reads by name.
// The fill m_bar is sized to m_width * value; with m_smoothDrain (or m_smoothFill) the shown value
// follows the set value after m_changeDelay, at m_smoothSpeed per second.
using UnityEngine;
using UnityEngine.UI;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public bool m_smoothDrain;
    public bool m_smoothFill;
    public float m_smoothSpeed = 1f;
    public float m_changeDelay;
    [SerializeField]
    private float m_width;
    private float m_value = 1f;
    private float m_smoothValue = 1f;
    private float m_delayTimer;
    private bool m_firstSet = true;

    private void Update()
    {
        if (m_smoothValue == m_value)
        {
            return;
        }
        if (m_delayTimer > 0f)
        {
            m_delayTimer -= Time.deltaTime;
            return;
        }
        m_smoothValue = Mathf.MoveTowards(m_smoothValue, m_value, m_smoothSpeed * Time.deltaTime);
        SetBar(m_smoothValue);
    }

    // The first value is shown at once; later ones smooth when the bar drains or fills smoothly.
    public void SetValue(float value)
    {
        value = Mathf.Clamp01(value);
        bool smooth = value < m_smoothValue ? m_smoothDrain : m_smoothFill;
        if (value != m_value)
        {
            m_delayTimer = m_changeDelay;
        }
        m_value = value;
        if (m_firstSet || !smooth)
        {
            m_firstSet = false;
            m_smoothValue = value;
            m_delayTimer = 0f;
        }
        SetBar(m_smoothValue);
    }

    public float GetSmoothValue()
    {
        return m_smoothValue;
    }

    public void SetWidth(float width)
    {
        m_width = width;
        SetBar(m_smoothValue);
    }

    public void SetColor(Color color)
    {
        Image image = m_bar != null ? m_bar.GetComponent<Image>() : null;
        if (image != null)
        {
            image.color = color;
        }
    }

    public Color GetColor()
    {
        Image image = m_bar != null ? m_bar.GetComponent<Image>() : null;
        return image != null ? image.color : Color.white;
    }

    private void SetBar(float value)
    {
        if (m_bar != null)
        {
            m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_width * value);
        }
    }
}
