// Plain stand-in for the game's EnemyHud (the nameplates over creatures, bosses and other players):
// only what the plugin calls, patches or reads by name. Its three templates are built in code in
// Awake (no scene, no art); nameplates are copies of them under m_hudRoot, placed in screen pixels.
// Host: add to a GameObject; LateUpdate runs the nameplates for Player.m_localPlayer each frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public GuiBar m_healthFast;
        public GuiBar m_healthSlow;
        public GuiBar m_healthFastFriendly;
        public RectTransform m_level2;
        public RectTransform m_level3;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public TextMeshProUGUI m_name;
        // Seconds since the character was last hovered; starts far past m_hoverShowDuration.
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance;

    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public GameObject m_baseHudPlayer;
    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 60f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
        m_hudRoot = UiParts.Rect("HudRoot", transform, Vector2.zero, Vector2.zero).gameObject;
        m_baseHud = BuildTemplate("BaseHud", 100f, 8f, 14f, true);
        m_baseHudBoss = BuildTemplate("BaseHudBoss", 300f, 12f, 20f, true);
        m_baseHudPlayer = BuildTemplate("BaseHudPlayer", 100f, 8f, 14f, false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        UpdateHuds(Player.m_localPlayer, null, Time.deltaTime);
    }

    /// <summary>
    /// In this stub the sadle argument is never read and LateUpdate always passes null. In Valheim
    /// the game passes the Sadle the local player is riding, and that mount's nameplate is shown
    /// through it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        // If there is no camera, this stub carries on and treats every character as in view.
        // Valheim's UpdateHuds returns at once when there is no main camera.
        Camera camera = Utils.GetMainCamera();
        Character hovered = player != null ? player.GetHoverCreature() : null;
        foreach (HudData hud in m_huds.Values)
        {
            hud.m_hoverTimer = hud.m_character == hovered ? 0f : hud.m_hoverTimer + dt;
        }

        // The local player gets no nameplate of its own here.
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != player && !c.IsDead() && TestShow(c, IsVisible(camera, c)))
            {
                ShowHud(c, false);
            }
        }

        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> entry in m_huds)
        {
            Character c = entry.Value.m_character;
            if (c == null || c.IsDead() || !TestShow(c, IsVisible(camera, c)))
            {
                gone.Add(entry.Key);
                continue;
            }
            UpdateHud(entry.Value, player, camera);
        }
        foreach (Character c in gone)
        {
            RemoveHud(c);
        }
    }

    // Shown within m_maxShowDistance of the player while in view, or (out of view) while hovered in
    // the last m_hoverShowDuration seconds; never farther away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        if (c == null || player == null || c.m_hideHud
            || Vector3.Distance(player.transform.position, c.transform.position) > m_maxShowDistance)
        {
            return false;
        }
        return isVisible || (m_huds.TryGetValue(c, out HudData hud) && hud.m_hoverTimer < m_hoverShowDuration);
    }

    /// <summary>
    /// This stub ignores isMount. In Valheim it marks the nameplate of the mount the local player
    /// is riding.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c))
        {
            return;
        }
        GameObject template = c.IsBoss() ? m_baseHudBoss : c.IsPlayer() ? m_baseHudPlayer : m_baseHud;
        GameObject gui = Instantiate(template, m_hudRoot.transform);
        gui.SetActive(true);
        Transform t = gui.transform;
        HudData hud = new HudData
        {
            m_character = c,
            m_ai = c.GetBaseAI(),
            m_gui = gui,
            m_healthFast = t.Find("Health/health_fast").GetComponent<GuiBar>(),
            m_healthSlow = t.Find("Health/health_slow").GetComponent<GuiBar>(),
            m_healthFastFriendly = t.Find("Health/health_fast_friendly").GetComponent<GuiBar>(),
            m_level2 = t.Find("level_2") as RectTransform,
            m_level3 = t.Find("level_3") as RectTransform,
            m_alerted = t.Find("Alerted") as RectTransform,
            m_aware = t.Find("Aware") as RectTransform,
            m_name = t.Find("Name").GetComponent<TextMeshProUGUI>()
        };
        hud.m_name.text = Localization.instance.Localize(c.GetHoverName());
        int level = c.GetLevel();
        if (hud.m_level2 != null)
        {
            hud.m_level2.gameObject.SetActive(level == 2);
        }
        hud.m_level3.gameObject.SetActive(level == 3);
        m_huds.Add(c, hud);
    }

    public void RemoveCharacterHud(Character character)
    {
        if (m_huds.ContainsKey(character))
        {
            RemoveHud(character);
        }
    }

    private void RemoveHud(Character key)
    {
        Destroy(m_huds[key].m_gui);
        m_huds.Remove(key);
    }

    private static bool IsVisible(Camera camera, Character c)
    {
        return camera == null || Utils.WorldToScreenPointScaled(camera, c.GetTopPoint()).z > 0f;
    }

    private void UpdateHud(HudData hud, Player player, Camera camera)
    {
        Character c = hud.m_character;
        float health = c.GetHealthPercentage();
        bool friendly = player != null && !BaseAI.IsEnemy(player, c);
        SetActive(hud.m_healthFast.gameObject, !friendly);
        SetActive(hud.m_healthFastFriendly.gameObject, friendly);
        hud.m_healthFast.SetValue(health);
        hud.m_healthFastFriendly.SetValue(health);
        hud.m_healthSlow.SetValue(health);

        bool alerted = hud.m_ai != null && hud.m_ai.IsAlerted();
        SetActive(hud.m_alerted.gameObject, alerted);
        SetActive(hud.m_aware.gameObject, !alerted && hud.m_ai != null && hud.m_ai.HaveTarget());

        // A boss bar stays at the top of the screen; other nameplates sit over the character.
        if (c.IsBoss())
        {
            hud.m_gui.transform.position = new Vector3(Screen.width * 0.5f, Screen.height - 100f, 0f);
            return;
        }
        if (camera == null)
        {
            return;
        }
        Vector3 screen = Utils.WorldToScreenPointScaled(camera, c.GetTopPoint());
        SetActive(hud.m_gui, screen.z > 0f);
        if (screen.z > 0f)
        {
            hud.m_gui.transform.position = screen;
        }
    }

    private static void SetActive(GameObject go, bool active)
    {
        if (go.activeSelf != active)
        {
            go.SetActive(active);
        }
    }

    // Root > Name, Alerted, Aware, Health (bkg, health_slow, health_fast, health_fast_friendly,
    // darken), level_2 (star), level_3 (star, star (1)); kept inactive as a template.
    private GameObject BuildTemplate(string name, float width, float height, float fontSize, bool withLevel2)
    {
        RectTransform root = UiParts.Rect(name, transform, Vector2.zero, new Vector2(width + 40f, 60f));
        UiParts.Text("Name", root, new Vector2(0f, height * 0.5f + fontSize * 0.75f), new Vector2(width + 100f, fontSize * 1.5f), fontSize);
        RectTransform alerted = UiParts.Rect("Alerted", root, new Vector2(0f, height * 0.5f + fontSize * 2f), new Vector2(16f, 16f));
        UiParts.Image(alerted, new Color(1f, 0.2f, 0.2f, 1f));
        alerted.gameObject.SetActive(false);
        RectTransform aware = UiParts.Rect("Aware", root, new Vector2(0f, height * 0.5f + fontSize * 2f), new Vector2(16f, 16f));
        UiParts.Image(aware, new Color(1f, 0.85f, 0.2f, 1f));
        aware.gameObject.SetActive(false);

        RectTransform health = UiParts.Rect("Health", root, Vector2.zero, new Vector2(width, height));
        UiParts.Image(UiParts.Fill("bkg", health), new Color(0f, 0f, 0f, 0.75f));
        Vector2 fill = new Vector2(width, height);
        UiParts.Bar("health_slow", health, fill, new Color(1f, 0.8482759f, 0f, 1f), true);
        UiParts.Bar("health_fast", health, fill, new Color(1f, 0.333f, 0.333f, 1f), false);
        UiParts.Bar("health_fast_friendly", health, fill, new Color(0.333f, 1f, 0.333f, 1f), false).gameObject.SetActive(false);
        UiParts.Image(UiParts.Fill("darken", health), new Color(0f, 0f, 0f, 1f));

        Vector2 starRow = new Vector2(0f, -(height * 0.5f + 10f));
        Color starColor = new Color(1f, 0.82f, 0.34f, 1f);
        if (withLevel2)
        {
            RectTransform level2 = UiParts.Rect("level_2", root, starRow, new Vector2(16f, 16f));
            UiParts.Image(UiParts.Rect("star", level2, Vector2.zero, new Vector2(16f, 16f)), starColor);
            level2.gameObject.SetActive(false);
        }
        RectTransform level3 = UiParts.Rect("level_3", root, starRow, new Vector2(32f, 16f));
        UiParts.Image(UiParts.Rect("star", level3, new Vector2(-8f, 0f), new Vector2(16f, 16f)), starColor);
        UiParts.Image(UiParts.Rect("star (1)", level3, new Vector2(8f, 0f), new Vector2(16f, 16f)), starColor);
        level3.gameObject.SetActive(false);

        root.gameObject.SetActive(false);
        return root.gameObject;
    }
}
