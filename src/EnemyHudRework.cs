/*
 * Connects game events to the plugin instance through Harmony patches and lays out damage-type
 * icons in tooltips. Patches on blocking, damage, HUD visibility and shields pass their findings
 * to the plugin. Patches on status effects, skills and equipment make it rebuild its predictions.
 * Most patches do nothing while Instance is null. TooltipDamageIcons keeps a pool of icon images
 * and puts one to the left of each tooltip line that begins with a given label.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Description attribute on each value holds a readable label for it.
        /// </summary>
        private enum IconStyle { [Description("Shapes")] Shapes, [Description("Game icons (not recommended)")] GameIcons }
        private enum IconShape { [Description("Circle")] Circle, [Description("Diamond")] Diamond,
            [Description("Chevron")] Chevron, [Description("Triangle")] Triangle,
            [Description("Hexagon")] Hexagon, [Description("Slanted rhombus")] SlantedRhombus,
            [Description("Upside-down triangle")] UpsideDownTriangle, [Description("Square")] Square,
            [Description("Upside-down chevron")] UpsideDownChevron, [Description("Sideways triangle")] SidewaysTriangle }
        public enum BossNameColorMode { Pastel, Vanilla, White }
        public enum NameColorMode { Pastel, Normal, Icons, None }
        public enum BossHealthTextPosition { Tracked, Centered }
        private enum IconShow { [Description("Weaknesses and resistances")] Both, [Description("Weaknesses only")] WeaknessesOnly,
            [Description("Resistances only")] ResistancesOnly, [Description("Off")] Off }
        private enum ImmunityShow { [Description("Off")] Off, [Description("Notable only")] Notable, [Description("All")] All }
        private enum WeaponFocus { Off, Highlight, Limited }
        /// <summary>
        /// Ten members, matching the ten -1f entries that WeaknessUi.FlashStart starts with.
        /// </summary>
        private enum DamageKind { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit, Pickaxe, Chop }
        private enum HudKind { Enemy, Boss, Player }
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class ParryVisibility
        {
            /// <summary>
            /// Built once as a field accessor, so reading the private m_blockTimer costs no
            /// reflection per call.
            /// </summary>
            private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
            /// <summary>
            /// A delegate bound to the private GetCurrentBlocker method, created once and called
            /// directly on each block.
            /// </summary>
            private static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));

            /// <summary>
            /// Runs before BlockAttack, so the blocker and timer are read as they are when the
            /// block starts; the parry verdict goes to Postfix through __state.
            /// </summary>
            private static void Prefix(Humanoid __instance, out bool __state)
            {
                __state = false;
                // Only the local player is checked, and only while the show-on-parry option is on.
                if (Instance == null || !Instance._showOnParry.Value || __instance != Player.m_localPlayer)
                    return;
                var blocker = CurrentBlocker(__instance);
                float blockTimer = BlockTimer(__instance);
                // A parry needs a blocker with a timed block bonus above 1, a timer that is not
                // -1, and a timer below 0.25 s.
                __state = blocker != null
                    && blocker.m_shared.m_timedBlockBonus > 1f
                    && blockTimer != -1f
                    && blockTimer < 0.25f;
            }

            /// <summary>
            /// Reports a parry only if Prefix saw parry conditions, BlockAttack returned true and
            /// there is an attacker.
            /// </summary>
            private static void Postfix(Character attacker, bool __result, bool __state)
            {
                if (__state && __result && attacker != null)
                    Instance?.OnLocalParry(attacker);
            }
        }
        /// <summary>
        /// Targets the ZRoutedRpc constructor that takes a bool, so the critical-hit RPC is
        /// registered on every router created that way.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new[] { typeof(bool) })]
        private static class RegisterRpcs { private static void Postfix(ZRoutedRpc __instance) { RegisterCriticalRpc(__instance); } }
        /// <summary>
        /// Can only turn a hidden HUD visible; a true result is never changed back to false.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        private static class DamageAdditionalVisibility
        {
            private static void Postfix(Character c, ref bool __result)
            {
                if (__result || Instance == null || c == null)
                    return;
                // The sample count is checked first, so ForceShowOnDamage is not called while no
                // health samples exist.
                if (Instance._healthSamples.Count > 0 && Instance.ForceShowOnDamage(c))
                {
                    __result = true;
                    return;
                }
                // Looking at a target keeps its HUD visible for ordinary enemies only; players and
                // bosses are left to the game's own rule.
                if (Instance._farHover != null && Instance._farHover.Value
                    && !c.IsPlayer() && !c.IsBoss()
                    && Instance.LookedAtRecently(c, Instance._lookAwayDelay.Value))
                    __result = true;
            }
        }
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class RememberLocalOutgoingDamage
        {
            /// <summary>
            /// Runs before Character.Damage, so the plugin sees the outgoing hit before any damage
            /// is applied.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData hit)
            {
                Instance?.NoteOutgoingLocalHit(__instance, hit);
            }
        }
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ActualCriticalHit
        {
            /// <summary>
            /// Carries values from Prefix to Postfix. Snapshot packs three numbers into a Vector3:
            /// x is health before the hit, y the backstab time, z is 1 if the target was
            /// staggering. Active stays false when Instance was null.
            /// </summary>
            private struct HitState
            {
                internal Vector3 Snapshot;
                internal bool LocalAttacker;
                internal bool Active;
                internal int Types;
            }

            private static void Prefix(Character __instance, HitData hit, out HitState __state)
            {
                __state = default(HitState);
                if (Instance == null)
                    return;
                float started = BackstabTime(__instance);
                __state = new HitState
                {
                    Active = true,
                    Snapshot = new Vector3(__instance.GetHealth(), started, __instance.IsStaggering() ? 1f : 0f),
                    LocalAttacker = IsLocalPlayerHit(hit),
                    Types = hit != null && hit.GetAttacker() is Player ? MaskOf(hit.m_damage) : 0
                };
            }

            private static void Postfix(Character __instance, HitState __state)
            {
                Vector3 pre = __state.Snapshot;
                // The type hit is sent to living non-player targets even when health did not drop,
                // so it comes before the damage check.
                if (__state.Active && Instance != null && __state.Types != 0 && !__instance.IsPlayer() && __instance.GetHealth() > 0f)
                    Instance.SendTypeHit(__instance, __state.Types);
                // Ignores hits that lowered health by less than 0.01, so tiny float
                // drift is not counted as damage.
                if (!__state.Active || Instance == null || !IsOrdinaryEnemy(__instance) || __instance.GetHealth() >= pre.x - 0.01f)
                    return;
                // Only the local player's damage is recorded, with the health values from before
                // and after the hit.
                if (__state.LocalAttacker)
                    Instance.RecordDamage(__instance, pre.x, __instance.GetHealth());
                // The hit counts as critical if the backstab time changed during RPC_Damage or the
                // target was already staggering. Example: y is 10 before and 10 after, z is 0, so
                // it returns; with z = 1 it goes on to mark the hit.
                if (BackstabTime(__instance) == pre.y && pre.z <= 0.5f)
                    return;
                // A hit that kills the target is not marked as critical.
                if (__instance.GetHealth() > 0f)
                    Instance.MarkCriticalHit(__instance);
            }
        }
        /// <summary>
        /// Per-HUD state for the weakness icon row: slot and fill images, rank and visibility for
        /// each damage kind, and flash start times.
        /// </summary>
        private sealed class WeaknessUi
        {
            public RectTransform Root;
            public Image[] Slots = new Image[DamageKinds];
            public Image[] Fills = new Image[DamageKinds];
            public int[] RankOf = new int[DamageKinds];
            public bool[] Show = new bool[DamageKinds];
            public float[] FlashStart = new[] { -1f, -1f, -1f, -1f, -1f, -1f, -1f, -1f, -1f, -1f };
            public bool Flashing;
            public bool KindsReady;
            public uint RanksRevision = uint.MaxValue;
            public int Ranks = -1;
            public bool Dirty = true;
            public int LastKey = -1;
        }
        /// <summary>
        /// Records a character the player looked away from, when that happened and whether its
        /// icons were showing.
        /// </summary>
        private struct LookedAway { public Character Character; public float At; public bool IconsShown; }
    }

    internal static class BubblePatches
    {
        /// <summary>
        /// Reads Instance on every access, so each patch sees the current plugin or null.
        /// </summary>
        private static EnemyHudReworkPlugin P => EnemyHudReworkPlugin.Instance;

        [HarmonyPatch(typeof(Hud), "Awake")]
        private static class HudAwake { [HarmonyPriority(Priority.First)] private static void Postfix(Hud __instance) { if (P != null) P.BuildHudBubble(__instance); } }
        [HarmonyPatch(typeof(Hud), "SetHealthBarSize")]
        private static class HealthSize { private static void Postfix(Hud __instance) { if (P != null && __instance.m_healthBarRoot != null) P.OnHealthBarSize(__instance.m_healthBarRoot.rect.width); } }
        [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
        private static class OwnerChanged { private static void Postfix(ZDO __instance) { P?.OnOwnerChanged(__instance); } }
        [HarmonyPatch(typeof(Character), "Start")]
        private static class CharacterStart { private static void Postfix(Character __instance) { P?.OnCharacterStart(__instance); } }
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawned { private static void Postfix(Player __instance) { if (P != null && __instance == Player.m_localPlayer) P.OnLocalSpawned(__instance); } }
        [HarmonyPatch(typeof(SE_Shield), "SetLevel")]
        private static class ShieldSet { private static void Postfix(SE_Shield __instance) { P?.OnShieldChanged(__instance, false); } }
        [HarmonyPatch(typeof(SE_Shield), "OnDamaged")]
        private static class ShieldHit { private static void Postfix(SE_Shield __instance) { P?.OnShieldChanged(__instance, false); } }
        /// <summary>
        /// Stop is patched for every StatusEffect and then filtered to shields. The true argument
        /// marks a shield ending, while SetLevel and OnDamaged pass false.
        /// </summary>
        [HarmonyPatch(typeof(StatusEffect), "Stop")]
        private static class ShieldEnd
        {
            private static void Postfix(StatusEffect __instance)
            {
                if (__instance is SE_Shield shield) P?.OnShieldChanged(shield, true);
            }
        }
    }

    /// <summary>
    /// Passes the local player's attack start and stop to the plugin and makes it rebuild
    /// predictions when status effects, skills or the player object change.
    /// </summary>
    internal static class HitPredictionPatches
    {
        private static EnemyHudReworkPlugin P => EnemyHudReworkPlugin.Instance;
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<SEMan, Character> SeCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class StartAttack
        {
            private static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
            {
                // Only attacks that StartAttack reports as started, and only the local player's.
                if (__result && P != null && __instance == Player.m_localPlayer) P.OnLocalAttackStarted(__instance, secondaryAttack);
            }
        }
        [HarmonyPatch(typeof(Attack), "Stop")]
        private static class StopAttack
        {
            private static void Postfix(Attack __instance)
            {
                // The attacker comes from Attack's private m_character field, read through the
                // accessor above.
                if (P != null && AttackCharacter(__instance) == Player.m_localPlayer)
                    P.OnLocalAttackStopped();
            }
        }
        /// <summary>
        /// Shared by the five SEMan patches; only the local player's status effects trigger a
        /// rebuild.
        /// </summary>
        private static void OnEffectsChanged(SEMan se)
        {
            if (P != null && se != null && SeCharacter(se) == Player.m_localPlayer)
                P.InvalidatePredictions();
        }
        /// <summary>
        /// AddStatusEffect and RemoveStatusEffect each have two overloads, so each patch names its
        /// overload by parameter types.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class AddSeHash { private static void Postfix(SEMan __instance) { OnEffectsChanged(__instance); } }
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class AddSe { private static void Postfix(SEMan __instance) { OnEffectsChanged(__instance); } }
        [HarmonyPatch(typeof(SEMan), "RemoveStatusEffect", new Type[] { typeof(int), typeof(bool) })]
        private static class RemoveSeHash { private static void Postfix(SEMan __instance) { OnEffectsChanged(__instance); } }
        [HarmonyPatch(typeof(SEMan), "RemoveStatusEffect", new Type[] { typeof(StatusEffect), typeof(bool) })]
        private static class RemoveSe { private static void Postfix(SEMan __instance) { OnEffectsChanged(__instance); } }
        [HarmonyPatch(typeof(SEMan), "RemoveAllStatusEffects")]
        private static class RemoveAllSe { private static void Postfix(SEMan __instance) { OnEffectsChanged(__instance); } }
        /// <summary>
        /// Player Start, OnDestroy and RaiseSkill rebuild predictions for any player or skill set,
        /// not just the local one.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Start")]
        private static class PlayerStart { private static void Postfix() { if (P != null) P.InvalidatePredictions(); } }
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerGone { private static void Postfix() { if (P != null) P.InvalidatePredictions(); } }
        [HarmonyPatch(typeof(Skills), "RaiseSkill")]
        private static class Raise { private static void Postfix() { if (P != null) P.InvalidatePredictions(); } }
    }

    /// <summary>
    /// Tells the plugin about equipment changes and then rebuilds predictions, in that order,
    /// whenever the local player's gear or inventory changes.
    /// </summary>
    internal static class LimitedModePatches
    {
        private static void Notify(object who)
        {
            if (EnemyHudReworkPlugin.Instance != null && who != null && who == Player.m_localPlayer)
            {
                EnemyHudReworkPlugin.Instance.OnLocalEquipmentChanged();
                EnemyHudReworkPlugin.Instance.InvalidatePredictions();
            }
        }
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class Equip { private static void Postfix(Humanoid __instance) { Notify(__instance); } }
        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        private static class Unequip { private static void Postfix(Humanoid __instance) { Notify(__instance); } }
        [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
        private static class Hide { private static void Postfix(Humanoid __instance) { Notify(__instance); } }
        [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
        private static class Show { private static void Postfix(Humanoid __instance) { Notify(__instance); } }
        /// <summary>
        /// Player.OnSpawned is also patched in BubblePatches; both postfixes run.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Spawned { private static void Postfix(Player __instance) { Notify(__instance); } }
        [HarmonyPatch(typeof(Inventory), "Changed")]
        private static class InventoryChanged
        {
            private static void Postfix(Inventory __instance)
            {
                Player player = Player.m_localPlayer;
                // Inventory.Changed fires for every inventory; only the local player's is passed
                // on.
                if (player != null && player.GetInventory() == __instance)
                    Notify(player);
            }
        }
    }

    internal static class StatusPatches
    {
        [HarmonyPatch(typeof(StatusEffect), "Setup")]
        private static class Started { private static void Postfix(StatusEffect __instance) { EnemyHudReworkPlugin.Instance?.OnStatusChanged(__instance, true); } }
        [HarmonyPatch(typeof(StatusEffect), "Stop")]
        private static class Ended { private static void Postfix(StatusEffect __instance) { EnemyHudReworkPlugin.Instance?.OnStatusChanged(__instance, false); } }
    }

    internal sealed class TooltipDamageIcons : MonoBehaviour
    {
        private readonly List<int> _kinds = new List<int>();
        private readonly List<string> _labels = new List<string>();
        private readonly List<Image[]> _icons = new List<Image[]>();
        private EnemyHudReworkPlugin _plugin;
        private TMP_Text _text;
        private bool _busy;

        /// <summary>
        /// kinds and labels are parallel lists: labels[i] is the line prefix that marks where the
        /// icon for kinds[i] goes. Both are copied, so later edits by the caller have no effect
        /// until Set is called again.
        /// </summary>
        internal void Set(EnemyHudReworkPlugin plugin, TMP_Text text, List<int> kinds, List<string> labels)
        {
            _plugin = plugin;
            _text = text;
            _kinds.Clear();
            _kinds.AddRange(kinds);
            _labels.Clear();
            _labels.AddRange(labels);
            Layout();
        }

        private void OnEnable()
        {
            Layout();
        }

        private void OnRectTransformDimensionsChange()
        {
            // Lays out again only while active and enabled.
            if (isActiveAndEnabled)
                Layout();
        }

        /// <summary>
        /// Grows the pool until index i exists. Entry [0] is the background image and [1] its fill
        /// child. Both are centre-anchored and ignore raycasts, so the icons do not block pointer
        /// input on the tooltip.
        /// </summary>
        private Image[] Icon(int i)
        {
            while (_icons.Count <= i)
            {
                var root = new GameObject("TooltipDamageIcon", typeof(RectTransform), typeof(Image));
                root.transform.SetParent(transform, false);
                var back = root.GetComponent<Image>();
                back.raycastTarget = false;
                var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
                fill.transform.SetParent(root.transform, false);
                var image = fill.GetComponent<Image>();
                image.raycastTarget = false;
                RectTransform backRect = back.rectTransform, rect = image.rectTransform;
                backRect.pivot = backRect.anchorMin = backRect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                _icons.Add(new Image[] { back, image });
            }
            return _icons[i];
        }

        private void Layout()
        {
            // _busy stops Layout from starting again while it is already running, for example
            // through the size-change callback.
            if (_busy || _text == null || _plugin == null)
                return;
            _busy = true;
            try
            {
                // Forces a text rebuild so textInfo and the parsed text match the current contents
                // before they are indexed.
                _text.ForceMeshUpdate(true);
                TMP_TextInfo info = _text.textInfo;
                string parsed = _text.GetParsedText();
                int used = 0;
                for (int i = 0; i < _kinds.Count; i++)
                {
                    int start = -1;
                    // A label counts only at the start of a line, at index 0 or just after '\n';
                    // otherwise the search goes on one character later. Example: in "Blunt
                    // 2\nFrost 3", "Frost" is found at 8 after a newline, so start is 8.
                    for (int search = 0; ;)
                    {
                        int found = parsed.IndexOf(_labels[i], search, StringComparison.Ordinal);
                        if (found < 0)
                            break;
                        if (found == 0 || parsed[found - 1] == '\n')
                        {
                            start = found;
                            break;
                        }
                        search = found + 1;
                    }
                    // Labels that are not found, or that fall past the rendered character count,
                    // get no icon.
                    if (start < 0 || start >= info.characterCount)
                        continue;
                    TMP_CharacterInfo character = info.characterInfo[start];
                    TMP_LineInfo line = info.lineInfo[character.lineNumber];
                    // The icon is 85% of the line height and its fill 80% of the icon. Example:
                    // ascender 20 and descender -5 give h = 21.25 and a fill of 17.
                    float h = (line.ascender - line.descender) * 0.85f;
                    Image[] icon = Icon(used++);
                    _plugin.StyleTooltipIcon(icon[0], icon[1], _kinds[i]);
                    RectTransform root = icon[0].rectTransform;
                    root.sizeDelta = new Vector2(h, h);
                    icon[1].rectTransform.sizeDelta = new Vector2(h, h) * 0.8f;
                    // The icon centre sits half a size plus a 10% gap left of the first character,
                    // so its right edge ends 0.1h before the text. It is centred vertically on the
                    // line. Example: h = 20 and bottomLeft.x = 0 put the centre at -12 and the
                    // right edge at -2.
                    root.localPosition = new Vector3(character.bottomLeft.x - h * 0.5f - h * 0.1f,
                        (line.ascender + line.descender) * 0.5f, 0f);
                    if (!root.gameObject.activeSelf)
                        root.gameObject.SetActive(true);
                }
                // Pooled icons that were not used this pass are hidden rather than destroyed, so
                // later layouts can reuse them.
                for (int i = used; i < _icons.Count; i++)
                {
                    if (_icons[i][0].gameObject.activeSelf)
                        _icons[i][0].gameObject.SetActive(false);
                }
            }
            finally
            {
                // Reset in finally, so an exception does not leave Layout blocked for good.
                _busy = false;
            }
        }
    }
}
