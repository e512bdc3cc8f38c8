/*
 * Builds, places and tints the row of damage-type icons that shows what an enemy or boss is weak
 * or resistant to. SetupWeaknessIcons creates one hidden outline image with a child fill image per
 * damage kind and records the set both in _weaknessUi and on the state. UpdateWeaknessIcons is
 * then called repeatedly: it only re-lays the icons when the set is marked dirty or its visibility
 * key changes, and passes enemies and bosses to separate layout methods. Both layouts read the
 * ranks once, place icons in rank order through Place, and finally switch slot objects on or off
 * through ApplyShown. Icon sprites come either from PNG resources embedded in the assembly or from
 * the game's own skill and status-effect icons. DestroyWeaknessIcons tears the set down and clears
 * both references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework;

public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Per-damage-kind settings, indexed by the DamageKind value like every other per-kind array
    /// here.
    /// </summary>
    private ConfigEntry<IconShape>[] _iconShape = new ConfigEntry<IconShape>[DamageKinds];
    private ConfigEntry<Color>[] _iconColor = new ConfigEntry<Color>[DamageKinds];
    private readonly Dictionary<EnemyUiState, DpsUiState> _dpsStates = [];
    private float _hudBubbleLength = -1f;
    private readonly List<RectTransform> _bubbleNotches = [];

    /// <summary>
    /// For each damage kind, the index into DamageBack and DamageFill whose shape Place draws, so
    /// one kind can borrow another kind's sprite pair.
    /// </summary>
    private int[] _shapeOf = new int[DamageKinds];
    /// <summary>
    /// Fill colour for each kind when the target is weak to it; resistant and immune ranks use the
    /// two shared tints below instead.
    /// </summary>
    private Color[] _tintOf = new Color[DamageKinds];
    private Color _resistTint = ResistTint;
    private Color _immuneTint = ResistTint;
    private Dictionary<EnemyUiState, NativePalette> _nativePalettes = [];

    private int[] _otherWork = new int[MaxOtherEffects];
    private int[] _otherPrio = new int[MaxOtherEffects];

    private int _predictionVersion = 1;

    private float _baseStaggerMultiplier = 1f;
    private float _baseBackstab = 1f;

    private readonly HitData _scratchHit = new();

    private float _chainBonus = 1f;
    private Dictionary<Player, PlayerEffectCycle> _playerEffectsByOwner = [];

    private List<Player> _goneEffectPlayers = [];

    private HashSet<Character> _ranksPending = [];

    private List<Character> _ranksWork = [];

    private Dictionary<Character, EnemyUiState> _states = [];

    private Dictionary<int, StaggerSyncState> _syncStates = [];

    private List<LookedAway> _lookedAway = [];
    private int _layoutVersion = 1;

    /// <summary>
    /// Looks up and caches the game's own icon for a kind. A failed lookup stores null, which the
    /// cache check treats as missing, so the search runs again on the next call.
    /// </summary>
    private static Sprite FindGameIcon(int kind)
    {
        if (GameIcon[kind] != null)
            return GameIcon[kind];

        Sprite icon = null;
        var skill = Skills.SkillType.None;
        string status = null;
        switch ((DamageKind)kind)
        {
            case DamageKind.Blunt:
                skill = Skills.SkillType.Clubs;
                break;
            case DamageKind.Slash:
                skill = Skills.SkillType.Swords;
                break;
            case DamageKind.Pierce:
                skill = Skills.SkillType.Spears;
                break;
            case DamageKind.Pickaxe:
                skill = Skills.SkillType.Pickaxes;
                break;
            case DamageKind.Chop:
                skill = Skills.SkillType.Axes;
                break;
            case DamageKind.Fire:
                status = "Burning";
                break;
            case DamageKind.Frost:
                status = "Frost";
                break;
            case DamageKind.Lightning:
                status = "Lightning";
                break;
            case DamageKind.Poison:
                status = "Poison";
                break;
        }

        // Weapon kinds take their icon from the local player's skill list, so they stay null until
        // a local player exists. Kinds with no skill mapping keep skill at None and fall through to
        // the status-effect branch.
        if (skill != Skills.SkillType.None)
        {
            // Unity's object truth test, so a destroyed player counts as absent.
            var skills = Player.m_localPlayer ? Player.m_localPlayer.GetSkills() : null;
            if (skills != null && skills.m_skills != null)
                foreach (var def in skills.m_skills)
                    if (def != null && def.m_skill == skill)
                    {
                        icon = def.m_icon;
                        break;
                    }
        }
        else if (ObjectDB.instance != null)
        {
            // Status effects are looked up by the stable hash of their name; Spirit has no status
            // name, so it reaches the Ectoplasm lookup with icon still null.
            var effect = status != null ? ObjectDB.instance.GetStatusEffect(status.GetStableHashCode()) : null;
            icon = effect ? effect.m_icon : null;
            // For spirit, the first Ectoplasm item icon replaces any status-effect icon.
            if (kind == (int)DamageKind.Spirit)
            {
                var prefab = ObjectDB.instance.GetItemPrefab("Ectoplasm");
                var ectoplasm = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (ectoplasm != null && ectoplasm.m_itemData.m_shared.m_icons is { Length: > 0 })
                    icon = ectoplasm.m_itemData.m_shared.m_icons[0];
            }
        }

        GameIcon[kind] = icon;
        return icon;
    }

    /// <summary>
    /// Loads every kind's sprite pair at most once per process. The flag is set before loading, so
    /// a missing or broken resource is not retried and leaves that entry null.
    /// </summary>
    private static void LoadDamageSprites()
    {
        if (_spritesLoaded)
            return;
        _spritesLoaded = true;
        for (var kind = 0; kind < DamageKinds; kind++)
        {
            // Each kind has a back (outline) sprite and a matching fill sprite whose resource name
            // adds the suffix _16.
            DamageBack[kind] = LoadSprite(DamageAsset[kind]);
            DamageFill[kind] = LoadSprite(DamageAsset[kind] + "_16");
        }
    }

    /// <summary>
    /// Reads an embedded PNG named EnemyHudRework.Assets.&lt;name&gt;.png into a sprite. It returns
    /// null when the resource is missing, the decode fails, or any exception is thrown, which is
    /// logged as a warning.
    /// </summary>
    private static Sprite LoadSprite(string name)
    {
        try
        {
            using var stream =
                typeof(EnemyHudReworkPlugin).Assembly.GetManifestResourceStream("EnemyHudRework.Assets." + name +
                    ".png");
            if (stream == null)
                return null;
            var bytes = new byte[stream.Length];
            var total = 0;
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading until the
            // buffer is full or the stream ends.
            while (total < bytes.Length)
            {
                var read = stream.Read(bytes, total, bytes.Length - total);
                if (read <= 0)
                    break;
                total += read;
            }

            // The 2x2 size is a placeholder; decoding the PNG resizes the texture to the image's
            // real dimensions.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // The decoder is reached through the LoadImage method handle as a static call; a
            // missing handle or a false result means no sprite.
            if (LoadImage == null || !(bool)LoadImage.Invoke(null, [tex, bytes, true]))
                return null;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // HideAndDontSave keeps the texture and sprite out of the hierarchy, out of saved
            // scenes and out of automatic unused-asset unloading.
            tex.hideFlags = HideFlags.HideAndDontSave;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[EnemyHUD] Could not load icon " + name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Rank scale shared with ui.RankOf: 1 to 3 is weak (3 strongest), -1 to -3 is resistant, -4 is
    /// immune or ignored, and 0 is normal.
    /// </summary>
    private static int Classify(HitData.DamageModifier modifier)
    {
        switch (modifier)
        {
            case HitData.DamageModifier.VeryWeak:
                return 3;
            case HitData.DamageModifier.Weak:
                return 2;
            case HitData.DamageModifier.SlightlyWeak:
                return 1;
            case HitData.DamageModifier.SlightlyResistant:
                return -1;
            case HitData.DamageModifier.Resistant:
                return -2;
            case HitData.DamageModifier.VeryResistant:
                return -3;
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore:
                return Immune;
            // Normal and any other modifier count as rank 0.
            default:
                return 0;
        }
    }

    private static HitData.DamageModifier Modifier(HitData.DamageModifiers modifiers, DamageKind kind)
    {
        switch (kind)
        {
            case DamageKind.Blunt:
                return modifiers.m_blunt;
            case DamageKind.Slash:
                return modifiers.m_slash;
            case DamageKind.Pierce:
                return modifiers.m_pierce;
            case DamageKind.Fire:
                return modifiers.m_fire;
            case DamageKind.Frost:
                return modifiers.m_frost;
            case DamageKind.Lightning:
                return modifiers.m_lightning;
            case DamageKind.Poison:
                return modifiers.m_poison;
            case DamageKind.Spirit:
                return modifiers.m_spirit;
            case DamageKind.Pickaxe:
                return modifiers.m_pickaxe;
            // Chop and any value not listed above read the chop modifier.
            default:
                return modifiers.m_chop;
        }
    }

    /// <summary>
    /// Builds the icon objects for one HUD state, once. It does nothing without a Gui, when a set
    /// already exists, or when the anchor the later layout needs is missing: the name text for
    /// bosses, the health bar for everyone else.
    /// </summary>
    private void SetupWeaknessIcons(EnemyUiState state)
    {
        if (state == null || state.Gui == null || _weaknessUi.ContainsKey(state) ||
            (state.Kind == HudKind.Boss ? state.NameText == null : state.HealthRect == null))
            return;

        var ui = new WeaknessUi();
        var root = new GameObject("WireWeaknessIcons", typeof(RectTransform));
        ui.Root = (RectTransform)root.transform;
        ui.Root.SetParent(state.Gui.transform, false);
        // The root is a zero-size point centred on its parent; the update methods move it, and
        // every slot's anchoredPosition is an offset from it.
        ui.Root.anchorMin = ui.Root.anchorMax = new Vector2(0.5f, 0.5f);
        ui.Root.pivot = new Vector2(0.5f, 0.5f);
        ui.Root.sizeDelta = Vector2.zero;
        for (var kind = 0; kind < DamageKinds; kind++)
        {
            var go = new GameObject("Damage_" + DamageAsset[kind], typeof(RectTransform), typeof(Image));
            var kindRect = (RectTransform)go.transform;
            kindRect.SetParent(ui.Root, false);
            kindRect.anchorMin = kindRect.anchorMax = new Vector2(0.5f, 0.5f);
            kindRect.pivot = new Vector2(0.5f, 0.5f);
            var outline = go.GetComponent<Image>();
            outline.raycastTarget = false;
            // The back sprite is drawn black as an outline, with the coloured fill image as a
            // child centred on top of it.
            outline.color = Color.black;
            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            var fillRect = (RectTransform)fillGo.transform;
            fillRect.SetParent(kindRect, false);
            fillRect.pivot = new Vector2(0.5f, 0.5f);
            fillRect.anchorMin = fillRect.anchorMax = new Vector2(0.5f, 0.5f);
            var fill = fillGo.GetComponent<Image>();
            fill.raycastTarget = false;
            // Slots start inactive and only ApplyShown turns them on, so kinds that never get
            // placed stay hidden.
            go.SetActive(false);
            ui.Slots[kind] = outline;
            ui.Fills[kind] = fill;
        }

        root.SetActive(false);
        _weaknessUi[state] = ui;
        state.Weakness = ui;
    }

    /// <summary>
    /// Finds the star image that sets the enemy icon size and vertical line. It prefers Level2 over
    /// IconRow; if that row has no image with a sprite, it takes the first Image in the first child
    /// that has one, including inactive ones. A null result hides the enemy icons.
    /// </summary>
    private static RectTransform StarRect(EnemyUiState state)
    {
        var row = state.Level2 != null ? state.Level2 : state.IconRow;
        if (row == null)
            return null;
        var star = row.GetComponent<Image>();
        if (star == null || star.sprite == null)
        {
            star = null;
            foreach (Transform child in row)
                if ((star = child.GetComponentInChildren<Image>(true)) != null)
                    break;
        }
        return star != null ? star.rectTransform : null;
    }

    /// <summary>
    /// Checks activeSelf first so repeated calls don't re-send SetActive every frame.
    /// </summary>
    private static void HideWeaknessIcons(WeaknessUi ui)
    {
        if (ui.Root.gameObject.activeSelf)
            ui.Root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Ranks are read from the character only on the first call for a set; KindsReady must be
    /// cleared for ReadKinds to run again.
    /// </summary>
    private static void RefreshWeaknessKinds(WeaknessUi ui, Character character)
    {
        if (ui.KindsReady)
            return;
        ui.KindsReady = true;
        ReadKinds(ui, character);
    }

    private void UpdateWeaknessIcons(EnemyUiState state, bool isEnemy)
    {
        var ui = state != null ? state.Weakness : null;
        if (ui == null || ui.Root == null)
            return;
        // The key captures the one visibility input that changes between frames (name text active
        // for bosses, enemy flag otherwise). Example: an enemy updated with isEnemy true each
        // frame keeps key 1, so after the first layout every call returns early until Dirty is
        // set.
        var shownKey = state.Kind == HudKind.Boss
            ? (state.NameText != null && state.NameText.gameObject.activeInHierarchy ? 1 : 0)
            : (isEnemy ? 1 : 0);
        if (!ui.Dirty && shownKey == ui.LastKey)
            return;
        ui.LastKey = shownKey;
        ui.Dirty = false;
        if (state.Kind == HudKind.Boss)
        {
            UpdateBossWeaknessIcons(state, ui);
            return;
        }

        UpdateEnemyWeaknessIcons(state, ui, isEnemy);
    }

    private void UpdateEnemyWeaknessIcons(EnemyUiState state, WeaknessUi ui, bool isEnemy)
    {
        var starRect = StarRect(state);
        var player = state.Kind == HudKind.Player;
        var show = _enemyIconShow.Value;
        // Hides the row when both icon kinds are switched off, player icons are disabled for a
        // player or the target is not an enemy, the character is gone or tamed, no star exists, or
        // dynamic icons are on and the character was not looked at within the delay.
        if ((show == IconShow.Off && _immunityShow.Value == ImmunityShow.Off) ||
            (player ? !_playerIcons.Value : !isEnemy) || state.Character == null ||
            (!player && state.Character.IsTamed()) || starRect == null ||
            (_dynamicIcons.Value && !LookedAtRecently(state.Character, _dynamicDelay.Value)))
        {
            HideWeaknessIcons(ui);
            return;
        }
        LoadDamageSprites();
        RefreshWeaknessKinds(ui, state.Character);
        if (!ui.Root.gameObject.activeSelf)
            ui.Root.gameObject.SetActive(true);
        // Converts the star's world height into the root's local units; the floor on the divisor
        // avoids dividing by zero under a collapsed scale. Example: star height 20, star scale
        // 0.5, root scale 1, icon scale 1.2 gives icon 12.
        var rootScale = Mathf.Max(0.0001f, ui.Root.lossyScale.y);
        var icon = starRect.rect.height * starRect.lossyScale.y / rootScale * _iconScale.Value;
        var fillRatio = BossIconToCap;
        // The fill-to-outline ratio is copied from the star's first child relative to the star,
        // with BossIconToCap when no usable child exists.
        if (starRect.childCount > 0)
        {
            var outlineRect = starRect.GetChild(0) as RectTransform;
            if (outlineRect != null && starRect.rect.height > 0.01f)
                fillRatio = outlineRect.rect.height / starRect.rect.height;
        }
        // Pitch leaves a gap of one fifteenth of an icon: icon 12 gives pitch 12.8.
        var iconPitch = icon * 16f / 15f;
        var healthRect = state.HealthRect;
        var healthEdge = healthRect.TransformPoint(
            new Vector3(healthRect.rect.xMax, healthRect.rect.center.y, 0f));
        var starCenter = starRect.TransformPoint(starRect.rect.center);
        // The root sits at the right edge of the health bar horizontally and at the star's centre
        // vertically.
        ui.Root.position = new Vector3(healthEdge.x, starCenter.y, ui.Root.position.z);
        // Icons grow leftward and then downward from the root. Example with 3 per row: the fifth
        // placed icon (groupCount 4) is column 1, row 1, at x = startX - pitch and y = -pitch.
        var startX = -icon * 0.5f;
        var shown = ui.Show;
        for (var i = 0; i < DamageKinds; i++)
            shown[i] = false;
        var groupCount = 0;
        foreach (var wantedRank in EnemyOrder)
            for (var kind = 0; kind < DamageKinds; kind++)
            {
                // Player HUDs skip the KindAllowed filter; everyone else needs the kind allowed
                // and the rank enabled by the show setting.
                if (ui.RankOf[kind] != wantedRank || (!player && !KindAllowed(kind)) ||
                    !RankShown(wantedRank, kind, show))
                    continue;
                var perRow = Mathf.Max(1, _iconsPerRow.Value);
                var x = startX - groupCount % perRow * iconPitch;
                var y = -(groupCount / perRow) * iconPitch;
                var size = Highlighted(kind) ? icon * HighlightSize : icon;
                var tint = IconTint(kind, wantedRank);
                var placed = Highlighted(kind) ? Brighter(tint) : tint;
                shown[kind] = Place(ui, kind, x, y, size, fillRatio, placed, Color.black, false);
                // Only icons that actually got a sprite advance the grid, so a missing sprite
                // leaves no hole.
                if (shown[kind]) groupCount++;
            }

        ApplyShown(ui);
    }

    /// <summary>
    /// Lays boss icons beside the name text: weak kinds to the left, resistant and immune kinds to
    /// the right, both on a line just above the text baseline.
    /// </summary>
    private void UpdateBossWeaknessIcons(EnemyUiState state, WeaknessUi ui)
    {
        var text = state.NameText;
        var bossShow = _bossIconShow.Value;
        if ((bossShow == IconShow.Off && _immunityShow.Value == ImmunityShow.Off) ||
            text == null || state.Character == null || !text.gameObject.activeInHierarchy)
        {
            HideWeaknessIcons(ui);
            return;
        }
        var textBounds = text.textBounds;
        // Text with no measured width is not laid out yet; marking the set dirty makes the next
        // update try again even if the key has not changed.
        if (textBounds.size.x <= 0.01f)
        {
            HideWeaknessIcons(ui);
            ui.Dirty = true;
            return;
        }
        LoadDamageSprites();
        RefreshWeaknessKinds(ui, state.Character);
        if (!ui.Root.gameObject.activeSelf)
            ui.Root.gameObject.SetActive(true);
        var textRect = text.rectTransform;
        var localScaleX = textRect.lossyScale.x / Mathf.Max(0.0001f, ui.Root.lossyScale.x);
        var localScaleY = textRect.lossyScale.y / Mathf.Max(0.0001f, ui.Root.lossyScale.y);
        var capHeight = text.fontSize * BossCapHeight;
        // Uses the first line's baseline when TextMeshPro has line data, otherwise the bottom of
        // the text bounds.
        var baseline = text.textInfo != null && text.textInfo.lineCount > 0
            ? text.textInfo.lineInfo[0].baseline
            : textBounds.min.y;
        var textPoint = textRect.TransformPoint(new Vector3(textBounds.center.x, baseline, 0f));
        ui.Root.position = new Vector3(textPoint.x, textPoint.y, ui.Root.position.z);
        // Icon size follows the font's cap height, converted from the text's scale into the root's
        // local scale.
        var icon = capHeight * BossIconToCap * localScaleY * _iconScale.Value;
        var iconPitch = icon * 16f / 15f;
        var half = textBounds.extents.x * localScaleX;
        // Clearance from the text centre is half the text width plus 1.1 icons plus the spacing
        // setting. Example: half width 100, icon 20, spacing 0 gives gap 122, so the second weak
        // icon sits at x = -(122 + 21.33).
        var gap = half + icon * 0.5f + icon * 0.6f + _bossIconSpacing.Value;
        var y = icon * 0.5f + _bossIconHeight.Value;
        var shown = ui.Show;
        for (var i = 0; i < DamageKinds; i++)
            shown[i] = false;
        var weakPlaced = 0;
        var resistPlaced = 0;
        // Side 0 walks WeakOrder and side 1 ResistOrder, but the x direction and counter are
        // chosen by the rank's sign, not by the side.
        for (var side = 0; side < 2; side++)
        foreach (var wantedRank in side == 0 ? WeakOrder : ResistOrder)
            for (var kind = 0; kind < DamageKinds; kind++)
            {
                if (ui.RankOf[kind] != wantedRank || !KindAllowed(kind) || !RankShown(wantedRank, kind, bossShow))
                    continue;
                var x = wantedRank > 0 ? -(gap + weakPlaced * iconPitch) : gap + resistPlaced * iconPitch;
                var size = Highlighted(kind) ? icon * HighlightSize : icon;
                var tint = IconTint(kind, wantedRank);
                var placed = Highlighted(kind) ? Brighter(tint) : tint;
                shown[kind] = Place(ui, kind, x, y, size, BossIconToCap, placed, Color.black, false);
                if (shown[kind])
                    if (wantedRank > 0) weakPlaced++; else resistPlaced++;
            }

        ApplyShown(ui);
    }

    /// <summary>
    /// Syncs each slot's active state to Show, touching only slots whose state differs.
    /// </summary>
    private static void ApplyShown(WeaknessUi ui)
    {
        for (var i = 0; i < DamageKinds; i++)
        {
            var go = ui.Slots[i].gameObject;
            if (go.activeSelf != ui.Show[i]) go.SetActive(ui.Show[i]);
        }
    }

    /// <summary>
    /// Configures one slot and reports whether it can be shown. Every property is written only when
    /// it differs, which avoids needless UI rebuilds on repeated layouts.
    /// </summary>
    private bool Place(WeaknessUi ui, int kind, float x, float y, float size, float fillRatio, Color color,
        Color outline, bool silhouette)
    {
        var outlineImage = ui.Slots[kind];
        var fill = ui.Fills[kind];

        // Game icons are used only in the GameIcons style and only when one is found; otherwise
        // the embedded shape sprites are used.
        var game = _iconStyle.Value == IconStyle.GameIcons ? FindGameIcon(kind) : null;
        if (game != null)
        {
            if (outlineImage.sprite != game) outlineImage.sprite = game;
            if (!outlineImage.preserveAspect) outlineImage.preserveAspect = true;
            if (fill.enabled) fill.enabled = false;
            var gameSize = new Vector2(size, size);
            var gamePosition = new Vector2(x, y);
            var rect = outlineImage.rectTransform;
            if (rect.sizeDelta != gameSize) rect.sizeDelta = gameSize;
            if (rect.anchoredPosition != gamePosition) rect.anchoredPosition = gamePosition;
            // Game icons keep their own colours for weak ranks and take the shared immune or
            // resist tint otherwise.
            var gameTint = ui.RankOf[kind] > 0 ? Color.white :
                ui.RankOf[kind] == Immune ? _immuneTint : _resistTint;
            if (Highlighted(kind))
                gameTint = Brighter(gameTint);
            if (outlineImage.color != gameTint) outlineImage.color = gameTint;
            return true;
        }

        // Shape sprites must stretch to the square slot, undoing the aspect lock a game icon may
        // have set earlier.
        if (outlineImage.preserveAspect) outlineImage.preserveAspect = false;
        var source = _shapeOf[kind];
        var back = DamageBack[source];
        var mask = DamageFill[source];
        // Without both sprites of the chosen shape the slot cannot be drawn, and the false result
        // keeps it hidden.
        if (back == null || mask == null)
            return false;
        if (outlineImage.sprite != back) outlineImage.sprite = back;
        if (fill.sprite != mask) fill.sprite = mask;
        var outlineRect = outlineImage.rectTransform;
        var slotSize = new Vector2(size, size);
        var slotPosition = new Vector2(x, y);
        if (outlineRect.sizeDelta != slotSize) outlineRect.sizeDelta = slotSize;
        if (outlineRect.anchoredPosition != slotPosition) outlineRect.anchoredPosition = slotPosition;
        // The fill is scaled down inside the outline by fillRatio so the black back shows as a
        // border.
        var fillSize = slotSize * fillRatio;
        if (fill.rectTransform.sizeDelta != fillSize) fill.rectTransform.sizeDelta = fillSize;
        if (silhouette)
        {
            if (outlineImage.color != color) outlineImage.color = color;
            if (fill.enabled) fill.enabled = false;
            return true;
        }

        if (!fill.enabled) fill.enabled = true;
        // Color is a struct, so this changes only the local copy: a translucent tint fades the
        // outline by the same alpha.
        outline.a *= color.a;
        if (outlineImage.color != outline) outlineImage.color = outline;
        if (fill.color != color) fill.color = color;
        return true;
    }

    /// <summary>
    /// Positive ranks use the kind's own colour; the Immune rank and other non-positive ranks use
    /// the immune or resist tint.
    /// </summary>
    private Color IconTint(int kind, int rank)
    {
        return rank > 0 ? _tintOf[kind] : rank == Immune ? _immuneTint : _resistTint;
    }

    /// <summary>
    /// Destroying the root also destroys every slot and fill under it; both the dictionary entry
    /// and the state's reference are cleared.
    /// </summary>
    private void DestroyWeaknessIcons(EnemyUiState state)
    {
        if (state == null || !_weaknessUi.TryGetValue(state, out var ui))
            return;
        if (ui.Root != null)
            Destroy(ui.Root.gameObject);
        _weaknessUi.Remove(state);
        state.Weakness = null;
    }

    private List<int> _staleSync = [];

    private readonly Dictionary<Character, HealthSample> _healthSamples = [];
    private readonly Dictionary<Character, float> _lastCriticalHits = [];
    private readonly Dictionary<EnemyUiState, HealthOutline> _healthOutlines = [];
    private readonly List<Character> _pendingHits = [];
    private readonly List<Character> _staleCharacters = [];

    private readonly List<EnemyUiState> _flashingIcons = [];

    /// <summary>
    /// Maps each HUD state to its icon set; SetupWeaknessIcons uses it to build each set only once
    /// and DestroyWeaknessIcons to find the set to remove.
    /// </summary>
    private readonly Dictionary<EnemyUiState, WeaknessUi> _weaknessUi = [];
}
