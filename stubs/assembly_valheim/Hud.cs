// Plain stand-in for the game's Hud (the player's own health, eitr and stagger bars): only what the
// plugin calls, patches or reads. Its UI is built in code in Awake (no scene, no art).
// Host: add to a GameObject; each frame it sizes the health bar to the local player's max health.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public RectTransform m_healthPanel;
    public RectTransform m_healthBarRoot;
    public GuiBar m_eitrBarFast;
    public RectTransform m_gpRoot;
    public Animator m_staggerAnimator;
    public GuiBar m_staggerProgress;
    public bool m_userHidden;
    private GuiBar m_healthBarFast;
    private GuiBar m_healthBarSlow;

    // HealthPanel > HealthBar (bkg, health_slow, health_fast), EitrBar (bkg, eitr_slow, eitr_fast,
    // darken, EitrText); GuardianPower; StaggerBar (an Animator) > stagger_progress.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_healthPanel = UiParts.Rect("HealthPanel", transform, new Vector2(120f, 80f), new Vector2(200f, 60f));
        m_healthBarRoot = UiParts.Rect("HealthBar", m_healthPanel, new Vector2(0f, 10f), new Vector2(100f, 16f));
        UiParts.Image(UiParts.Fill("bkg", m_healthBarRoot), new Color(0f, 0f, 0f, 0.75f));
        m_healthBarSlow = UiParts.Bar("health_slow", m_healthBarRoot, new Vector2(100f, 16f), new Color(1f, 0.8482759f, 0f, 1f), true);
        m_healthBarFast = UiParts.Bar("health_fast", m_healthBarRoot, new Vector2(100f, 16f), new Color(1f, 0.333f, 0.333f, 1f), false);

        RectTransform eitr = UiParts.Rect("EitrBar", m_healthPanel, new Vector2(0f, -14f), new Vector2(100f, 10f));
        UiParts.Image(UiParts.Fill("bkg", eitr), new Color(0f, 0f, 0f, 0.75f));
        UiParts.Bar("eitr_slow", eitr, new Vector2(100f, 10f), new Color(1f, 0.8482759f, 0f, 1f), true);
        m_eitrBarFast = UiParts.Bar("eitr_fast", eitr, new Vector2(100f, 10f), new Color(0.6f, 0.4f, 1f, 1f), false);
        UiParts.Image(UiParts.Fill("darken", eitr), new Color(0f, 0f, 0f, 1f));
        UiParts.Text("EitrText", eitr, Vector2.zero, new Vector2(100f, 10f), 10f);

        m_gpRoot = UiParts.Rect("GuardianPower", transform, new Vector2(60f, 160f), new Vector2(64f, 64f));

        RectTransform stagger = UiParts.Rect("StaggerBar", transform, new Vector2(960f, 200f), new Vector2(200f, 8f));
        m_staggerAnimator = stagger.gameObject.AddComponent<Animator>();
        m_staggerProgress = UiParts.Bar("stagger_progress", stagger, new Vector2(200f, 8f), new Color(1f, 1f, 1f, 1f), true);
        m_staggerProgress.m_smoothFill = true;
        m_staggerProgress.m_smoothSpeed = 2f;
        // Stagger drains every frame; a change delay would hold the bar still.
        m_staggerProgress.m_changeDelay = 0f;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (Player.m_localPlayer != null)
        {
            SetHealthBarSize(Player.m_localPlayer.GetMaxHealth());
        }
    }

    // One unit of width per point of max health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetHealthBarSize(float size)
    {
        m_healthBarRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
        m_healthBarFast.SetWidth(size);
        m_healthBarSlow.SetWidth(size);
    }

    public static bool IsUserHidden()
    {
        return instance != null && instance.m_userHidden;
    }
}
