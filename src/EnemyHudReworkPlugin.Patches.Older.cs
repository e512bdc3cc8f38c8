/*
 * Holds the static lookup tables, private-field accessors and per-HUD state records used by the
 * rest of this partial plugin class, plus the Harmony postfixes that connect the game's own code
 * to it. When the game shows a HUD for a character, SetupHud runs. UpdateHuds then drives
 * UpdateEnemyHuds each frame, and LateUpdate is followed first by UpdateDebugHuds and then by
 * ApplyDamageRevealAfterHudUpdate. Character.UpdateStagger feeds SyncOwnedStagger, and equipment
 * setup on players feeds OnResistancesMayChange. Each postfix does nothing while Instance is null.
 * The field accessors and reflection handles below are resolved once, when the class is first
 * initialized.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// GetStableHashCode gives the same int for the same string on every run and machine, so
        /// these fixed strings give keys that agree between clients.
        /// </summary>
        private static readonly int BubbleMaxKey = "orrin.enemyhud.bubble.max".GetStableHashCode();
        private static readonly int BubbleDamageKey = "orrin.enemyhud.bubble.dmg".GetStableHashCode();
        private static readonly int BubbleUntilKey = "orrin.enemyhud.bubble.until".GetStableHashCode();
        /// <summary>
        /// BubbleColorFoe uses the same channel values as StaggerLoud below, and BubbleTrail
        /// matches StaggerQuiet, so the bubble and stagger bars can share a look.
        /// </summary>
        private static readonly Color BubbleColor = new Color(1f, 0.2941177f, 0.9387633f, 1f), BubbleTrail = new Color(0.5f, 0.5f, 0.5f, 1f), BubbleColorFoe = new Color(0.3759732f, 0.659875f, 0.8970588f, 1f);
        /// <summary>
        /// Harmony field refs give read and write access by reference to the private shield fields.
        /// Each is built once here instead of being looked up on every access.
        /// </summary>
        private static readonly AccessTools.FieldRef<SE_Shield, float> ShieldTotal = AccessTools.FieldRefAccess<SE_Shield, float>("m_totalAbsorbDamage");
        private static readonly AccessTools.FieldRef<SE_Shield, float> ShieldDamage = AccessTools.FieldRefAccess<SE_Shield, float>("m_damage");
        /// <summary>
        /// Reaches the private m_character field on any status effect, so code that only has the
        /// effect can find the character it belongs to.
        /// </summary>
        private static readonly AccessTools.FieldRef<StatusEffect, Character> SeOwner = AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");
        /// <summary>
        /// Three fractions of the bar's range, at one quarter, one half and three quarters.
        /// </summary>
        private static readonly float[] BubbleQuarters = { 0.25f, 0.5f, 0.75f };

        /// <summary>
        /// Postfix on Humanoid.SetupEquipment, which runs after the game has applied equipment.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
        private static class SetupEquipmentRanksPatch
        {
            /// <summary>
            /// Only player instances are passed on. Other humanoids that set up equipment are
            /// ignored here.
            /// </summary>
            private static void Postfix(Humanoid __instance)
            { if (Instance != null && __instance is Player) Instance.OnResistancesMayChange(__instance); }
        }

#region configuration

        /// <summary>
        /// The BepInEx ConfigurationManager reads these property names by convention from the tags
        /// object of a config entry, so the names must stay as they are.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public int Order { get; set; }
            public string Category { get; set; }
            public Func<bool> ReadOnlyProvider { get; set; }
            public bool? IsAdvanced { get; set; }
            /// <summary>
            /// Computed on each read. With no provider set, the entry counts as editable, and
            /// otherwise the provider's current answer decides.
            /// </summary>
            public bool ReadOnly => ReadOnlyProvider != null && ReadOnlyProvider();
        }


#endregion


#region boss bar configuration

        /// <summary>
        /// Ten damage type names. DamageAsset, DamageTint and the DamageBack/DamageFill/GameIcon
        /// sprite arrays below use the same index for the same type, so index 3 is Fire in all of
        /// them.
        /// </summary>
        private static readonly string[] DamageNames = { "Blunt", "Slash", "Pierce", "Fire", "Frost", "Lightning", "Poison", "Spirit", "Pickaxe", "Chop" };

        /// <summary>
        /// Display choices for HP text, in a fixed order. An index into this array selects one
        /// mode.
        /// </summary>
        private static readonly string[] HealthTextModes = { "Current HP", "Current HP/Max HP", "Percentage", "None" };

#endregion

        /// <summary>
        /// Each row is a flat list of section/key pairs naming one setting, with even entries being
        /// sections and odd entries being keys. Rows hold between two and six pairs, for example
        /// the "Hover delay" row holds six. The first pair of a row names one location, and the
        /// following pairs name other sections and keys for the same setting. Adding a pair to a
        /// row means adding both strings, or every later pair in that row is misread.
        /// </summary>
        private static readonly string[][] Moves = {
            new[] { "02 - Nameplates", "Transparent background", "07 - Appearance", "Transparent bar background", "02 - Enemy Bars", "Transparent bar background", "02 - Creature Bars", "Transparent background", "02 - In-World Nameplates", "Transparent background" },
            new[] { "02 - Nameplates", "Creature HP numbers", "02 - Enemy Bars", "Health display", "02 - Creature Bars", "HP numbers", "02 - In-World Nameplates", "Creature HP numbers" },
            new[] { "02 - Nameplates", "Double size creature bars", "02 - Enemy Bars", "Double size", "02 - Creature Bars", "Double size", "02 - In-World Nameplates", "Double size creature bars" },
            new[] { "02 - Nameplates", "Uppercase creature names", "02 - Enemy Bars", "Uppercase names", "02 - Creature Bars", "Uppercase names", "02 - In-World Nameplates", "Uppercase names" },
            new[] { "02 - Nameplates", "Star count past two stars", "02 - Enemy Bars", "Star count past two stars", "02 - Creature Bars", "Star count past two stars", "02 - In-World Nameplates", "Star count past two stars" },
            new[] { "02 - Nameplates", "Critical hit flash", "02 - Enemy Bars", "Critical hit flash", "02 - Creature Bars", "Critical hit flash", "02 - In-World Nameplates", "Critical hit flash" },
            new[] { "02 - Nameplates", "Status effects", "02 - Enemy Bars", "Status effects", "02 - Creature Bars", "Status effects", "02 - In-World Nameplates", "Status effects" },
            new[] { "02 - Nameplates", "Awareness display", "02 - Enemy Bars", "Awareness display", "02 - Creature Bars", "Awareness display", "02 - In-World Nameplates", "Awareness display" },
            new[] { "02 - Nameplates", "Player HP numbers", "06 - Player Nameplates", "Health display", "09 - Player Nameplates", "Health display", "08 - Player Nameplates", "HP numbers", "02 - In-World Nameplates", "Player HP numbers" },
            new[] { "02 - Nameplates", "Double size player bars", "06 - Player Nameplates", "Double size", "09 - Player Nameplates", "Double size", "08 - Player Nameplates", "Double size", "02 - In-World Nameplates", "Double size player bars" },
            new[] { "03 - Boss Bar", "HP numbers", "05 - Boss Bar", "Health display", "08 - Boss Bar", "Health display", "07 - Boss Bar", "HP numbers", "03 - HUD", "Boss HP numbers" },
            new[] { "03 - Boss Bar", "HP numbers position", "05 - Boss Bar", "Health text position", "08 - Boss Bar", "Health text position", "07 - Boss Bar", "HP numbers position", "03 - HUD", "Boss HP numbers position" },
            new[] { "03 - Boss Bar", "DPS", "05 - Boss Bar", "DPS", "08 - Boss Bar", "DPS", "07 - Boss Bar", "DPS", "03 - HUD", "Boss DPS" },
            new[] { "03 - Boss Bar", "Name color", "05 - Boss Bar", "Name color", "08 - Boss Bar", "Name color", "07 - Boss Bar", "Name color", "03 - HUD", "Boss name color" },
            new[] { "04 - Custom Bars", "Stagger bar", "04 - Stagger Bar", "Enabled", "07 - Stagger Bar", "Enabled", "03 - Modded Bars", "Stagger bar" },
            new[] { "04 - Custom Bars", "Stagger recovery overlay", "04 - Stagger Bar", "Recovery overlay", "07 - Stagger Bar", "Recovery overlay", "03 - Modded Bars", "Stagger recovery overlay" },
            new[] { "04 - Custom Bars", "Bubble bar on nameplates", "12 - Bubble Bar", "Bubble bar on nameplates", "03 - Modded Bars", "Bubble bar on nameplates" },
            new[] { "04 - Custom Bars", "Bubble bar on your HUD", "12 - Bubble Bar", "Bubble bar on your HUD", "03 - Modded Bars", "Bubble bar on your HUD" },
            new[] { "05 - Visibility", "Reveal on hit or parry", "03 - Visibility", "Reveal on hit or parry", "04 - Visibility", "Reveal on hit or parry" },
            new[] { "05 - Visibility", "Keep nameplates on screen", "02 - Enemy Bars", "Keep bars on screen", "03 - Visibility", "Keep bars on screen", "04 - Visibility", "Keep bars on screen", "05 - Visibility", "Keep bars on screen" },
            new[] { "05 - Visibility", "Creature HP numbers only on hover", "02 - Enemy Bars", "Dynamic HP numbers", "04 - Focus", "Dynamic HP numbers", "05 - Focus", "Creature HP numbers only on focus" },
            new[] { "05 - Visibility", "Player HP numbers only on hover", "06 - Player Nameplates", "Dynamic HP numbers", "04 - Focus", "Player HP numbers", "05 - Focus", "Player HP numbers only on focus" },
            new[] { "05 - Visibility", "Damage icons only on hover", "03 - Weakness Icons", "Dynamic mode", "04 - Focus", "Dynamic icons", "05 - Focus", "Damage icons only on focus" },
            new[] { "05 - Visibility", "Fade creature nameplates unless hovered", "02 - Enemy Bars", "Fade unless looked at", "04 - Focus", "Fade unless looked at", "05 - Focus", "Fade creatures out of focus", "05 - Visibility", "Fade creatures unless hovered" },
            new[] { "05 - Visibility", "Fade player nameplates unless hovered", "06 - Player Nameplates", "Fade unless aimed at", "04 - Focus", "Fade players unless aimed at", "05 - Focus", "Fade players out of focus", "05 - Visibility", "Fade players unless hovered" },
            new[] { "06 - Damage Icons", "Nameplate icons", "05 - Damage Icons", "Enemy icons", "06 - Damage Icons", "Creature icons" },
            new[] { "06 - Damage Icons", "Boss icons", "05 - Damage Icons", "Boss icons" },
            new[] { "06 - Damage Icons", "Immunities", "05 - Damage Icons", "Immunities" },
            new[] { "06 - Damage Icons", "Limited mode", "03 - Weakness Icons", "Limited mode", "05 - Damage Icons", "Limited mode" },
            new[] { "06 - Damage Icons", "Hit response", "05 - Damage Icons", "Hit response" },
            new[] { "06 - Damage Icons", "Icon style", "08 - Damage Icons", "Icon style", "05 - Damage Icons", "Icon style" },
            new[] { "09 - Fine Tuning", "Text size", "07 - Appearance", "HP text size", "11 - Fine Tuning", "Text size" },
            new[] { "09 - Fine Tuning", "Star row height", "02 - Enemy Bars", "Star row height", "11 - Fine Tuning", "Star row height" },
            new[] { "09 - Fine Tuning", "Stagger bar gap", "04 - Stagger Bar", "Gap below health bar", "11 - Fine Tuning", "Stagger bar gap" },
            new[] { "09 - Fine Tuning", "Icon size", "03 - Weakness Icons", "Icon size", "11 - Fine Tuning", "Icon size" },
            new[] { "09 - Fine Tuning", "Icons per row", "03 - Weakness Icons", "Icons per row", "11 - Fine Tuning", "Icons per row" },
            new[] { "09 - Fine Tuning", "Boss icon height", "03 - Weakness Icons", "Boss icon height", "11 - Fine Tuning", "Boss icon height" },
            new[] { "09 - Fine Tuning", "Boss icon spacing", "03 - Weakness Icons", "Boss icon spacing", "11 - Fine Tuning", "Boss icon spacing" },
            new[] { "09 - Fine Tuning", "Hover delay", "03 - Weakness Icons", "Dynamic mode delay", "06 - Player Nameplates", "Delay", "02 - Enemy Bars", "Delay", "11 - Fine Tuning", "Look-away delay", "11 - Fine Tuning", "Focus delay" },
            new[] { "09 - Fine Tuning", "Limited mode delay", "03 - Weakness Icons", "Limited mode delay", "11 - Fine Tuning", "Limited mode delay" },
            new[] { "10 - Multiplayer", "Sync info", "09 - Multiplayer", "Sync stagger", "12 - Multiplayer", "Sync info" }
        };
#region boss bar file

        /// <summary>
        /// Mutable per-HUD record for the boss DPS readout. It holds the text object and the
        /// running damage window, and it caches measurements so the text is only re-laid out when
        /// its content or layout changes.
        /// </summary>
        private sealed class DpsUiState
        {
            public GameObject TextObject;
            public TMP_Text Text;
            public RectTransform Rect;
            public float BaseFontSize;
            public bool EnabledLastFrame;
            public bool HasLastHealth;
            public float LastHealth;
            /// <summary>
            /// Kept so that the same delegate instance can be detached later, because unsubscribing
            /// needs the exact delegate that was added.
            /// </summary>
            public Action<float, Character> DamageHandler;
            public bool Started;
            public float StartTime;
            public float EndTime;
            public float LastHitTime;
            public int Damage;
            public bool ShownSuffix;
            public string MeasuredText;
            public string MeasuredHp;
            public float TextWidth;
            public float TextHeight;
            public float HpHeight;
            public float LeftPad;
            /// <summary>
            /// -1 marks that no value has been shown and no layout has been measured yet, so the
            /// first update does not match a cached value.
            /// </summary>
            public int ShownValue = -1;
            public int MeasuredLayout = -1;
        }

        /// <summary>
        /// Postfix on EnemyHud.ShowHud, which lets the plugin attach its own UI after the game has
        /// created or refreshed the HUD for character c.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        private static class EnemyHudShowHudPatch
        {
            private static void Postfix(EnemyHud __instance, Character c, bool isMount)
            {
                if (Instance != null) Instance.SetupHud(__instance, c, isMount);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        private static class EnemyHudUpdateHudsPatch
        {
            /// <summary>
            /// Priority.Last makes this postfix run after other postfixes on UpdateHuds, so it sees
            /// the HUD state those have already changed.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(EnemyHud __instance, Player player, Sadle sadle, float dt)
            {
                if (Instance != null) Instance.UpdateEnemyHuds(player, dt);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
        private static class EnemyHudLateUpdatePatch
        {
            /// <summary>
            /// Also ordered last among postfixes on LateUpdate, for the same reason as the
            /// UpdateHuds patch.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(EnemyHud __instance)
            {
                if (Instance != null)
                {
                    // Debug HUDs are updated before the damage reveal, so the reveal is applied
                    // last and sees the HUD state as this frame leaves it.
                    Instance.UpdateDebugHuds(__instance);
                    Instance.ApplyDamageRevealAfterHudUpdate(__instance);
                }
            }
        }

#endregion


#region bubble bar

        /// <summary>
        /// Private GuiBar fields for the trailing bar's smoothed value, its delay before catching
        /// up, and its width. These let the plugin drive the slow bar directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<GuiBar, float> SlowSmoothValue = AccessTools.FieldRefAccess<GuiBar, float>("m_smoothValue");
        private static readonly AccessTools.FieldRef<GuiBar, float> SlowDelayTimer = AccessTools.FieldRefAccess<GuiBar, float>("m_delayTimer");
        private static readonly AccessTools.FieldRef<GuiBar, float> SlowBarWidth = AccessTools.FieldRefAccess<GuiBar, float>("m_width");

        /// <summary>
        /// UI handles for one bubble bar. Fast is the immediate fill and Slow is the trailing fill.
        /// FrameOriginal keeps the frame's starting color so a tint can be undone.
        /// </summary>
        private sealed class BubbleUi
        {
            public GameObject Root;
            public RectTransform Rect;
            public GuiBar Fast;
            public GuiBar Slow;
            public Image Frame;
            public Color FrameOriginal;
        }

        /// <summary>
        /// Keeps the health and stagger frame images together with their original colors, so
        /// recolored frames can be restored.
        /// </summary>
        private sealed class NativePalette
        {
            public Image HealthFrame;
            public Image StaggerFrame;
            public Color HealthFrameOriginal;
            public Color StaggerFrameOriginal;
        }

#endregion

#region damage icons

        /// <summary>
        /// Up to four effect icons on one HUD. Icons and Hashes are parallel arrays, one slot each,
        /// matching the four OtherKeys entries.
        /// </summary>
        internal sealed class EffectUi
        {
            public RectTransform Root;
            public bool Any;
            public readonly Image[] Icons = new Image[4];
            public readonly int[] Hashes = new int[4];
            /// <summary>
            /// uint.MaxValue and -1 serve as initial markers, so the first refresh does not match a
            /// stored revision or layout.
            /// </summary>
            public uint Revision = uint.MaxValue;
            public int Layout = -1;
        }

        /// <summary>
        /// Four fixed per-slot keys, index-aligned with EffectUi.Icons and EffectUi.Hashes.
        /// </summary>
        private static readonly int[] OtherKeys =
        {
            "orrin.enemyhud.se0".GetStableHashCode(),
            "orrin.enemyhud.se1".GetStableHashCode(),
            "orrin.enemyhud.se2".GetStableHashCode(),
            "orrin.enemyhud.se3".GetStableHashCode()
        };

        /// <summary>
        /// Shared by every HUD and keyed by an int hash, so each sprite is held once rather than
        /// once per HUD.
        /// </summary>
        private static readonly Dictionary<int, Sprite> EffectIcons = new Dictionary<int, Sprite>();

#endregion

#region backgrounds

        /// <summary>
        /// Black at alpha 123 of 255, which is about 48 percent opacity.
        /// </summary>
        private static readonly Color TransparentBackground = new Color32(0, 0, 0, 123);

#endregion

#region hit prediction

        /// <summary>
        /// Per-HUD state for drawing the predicted outcome of a hit over the health, stagger and
        /// bubble bars. The cached Health, MaxHealth, Stagger and Version values let unchanged
        /// frames be skipped.
        /// </summary>
        private sealed class HitPredictionUi
        {
            public Image HealthOverlay;
            public RectTransform HealthBar;
            public Image StaggerGhost;
            public Image BubbleOverlay;
            public RectTransform BubbleBar;
            public bool BubbleShown;
            public float BubbleMax;
            public float BubbleTaken;
            public RectTransform StaggerBar;
            public bool Alerted;
            public bool Bubbled;
            public int Version = -1;
            public uint Revision;
            public ZNetView View;
            /// <summary>
            /// The negative starting values act as initial markers, so the first comparison with
            /// real values differs.
            /// </summary>
            public float Stagger = -2f;
            public float Health = -1f;
            public float MaxHealth = -1f;
            public bool Staggering;
            public bool Enemy;
            public bool HealthShown;
            public bool StaggerShown;
            public float Fade;
        }

#endregion


#region hide at full HP



#endregion


#region critical flash


#endregion


#region stagger bar

        /// <summary>
        /// Per-character throttle for sending stagger values. NextSendTime holds the earliest next
        /// send, and LastSent starts at -1 so the first value counts as new.
        /// </summary>
        private sealed class StaggerSyncState
        {
            public float NextSendTime;
            public float LastSent = -1f;
        }

        /// <summary>
        /// Private Character and CharacterAnimEvent fields, giving access to the animator and to
        /// the animation pause timer and speed when reading stagger progress.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, CharacterAnimEvent> CharacterAnimEvents = AccessTools.FieldRefAccess<Character, CharacterAnimEvent>("m_animEvent");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseTimer = AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseTimer");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, float> PauseSpeed = AccessTools.FieldRefAccess<CharacterAnimEvent, float>("m_pauseSpeed");
        /// <summary>
        /// Hash of the name "stagger" made through ZSyncAnimation.GetHash.
        /// </summary>
        private static readonly int StaggerTag = ZSyncAnimation.GetHash("stagger");
        private static readonly Color StaggerQuiet = new Color(0.5f, 0.5f, 0.5f, 1f), StaggerLoud = new Color(0.3759732f, 0.659875f, 0.8970588f, 1f);


#endregion

        /// <summary>
        /// Reaches a character's private network view. The LocalKey dictionaries below are keyed by
        /// ZDOID and int key pairs.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        /// <summary>
        /// Static side stores for float, long and int values per object and key. Every HUD shares
        /// them.
        /// </summary>
        private static readonly Dictionary<LocalKey, float> LocalFloats = new Dictionary<LocalKey, float>();
        private static readonly Dictionary<LocalKey, long> LocalLongs = new Dictionary<LocalKey, long>();
        private static readonly Dictionary<LocalKey, int> LocalInts = new Dictionary<LocalKey, int>();
        /// <summary>
        /// Two keys are equal only when both the object id and the int key match.
        /// </summary>
        private struct LocalKey : IEquatable<LocalKey>
        { public ZDOID Id; public int Key; public bool Equals(LocalKey o) { return Id == o.Id && Key == o.Key; } }

#region status icons


        /// <summary>
        /// Parallel arrays of five entries. StatusHashes names the game's burning, frost,
        /// lightning, poison and spirit effects, StatusIcon holds a sprite for each, and StatusKind
        /// gives the matching DamageNames index: Burning maps to 3 (Fire), and so on up to Spirit
        /// at 7.
        /// </summary>
        private static readonly int StatusKey = "orrin.enemyhud.status".GetStableHashCode();
        private static readonly int[] StatusHashes = { SEMan.s_statusEffectBurning, SEMan.s_statusEffectFrost, SEMan.s_statusEffectLightning, SEMan.s_statusEffectPoison, SEMan.s_statusEffectSpirit };
        private static readonly Sprite[] StatusIcon = new Sprite[5];
        private static readonly int[] StatusKind = { 3, 4, 5, 6, 7 };
#endregion

#region status tooltips

        /// <summary>
        /// Game localization tokens for the first eight damage types, in DamageNames order.
        /// TooltipKinds maps each token to the same index, 0 to 7.
        /// </summary>
        private static readonly string[] TooltipTokens = { "$inventory_blunt", "$inventory_slash", "$inventory_pierce", "$inventory_fire", "$inventory_frost", "$inventory_lightning", "$inventory_poison", "$inventory_spirit" };
        private static readonly int[] TooltipKinds = { 0, 1, 2, 3, 4, 5, 6, 7 };
        /// <summary>
        /// Static field ref to UITooltip's private shared tooltip object, which is a single
        /// GameObject reached without an instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameObject> TooltipObject = AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));


#endregion

        /// <summary>
        /// Another fixed-string stable-hash key, built the same way as the other keys above.
        /// </summary>
        private static readonly int OldCriticalCounterKey = "orrin.enemyhud.critical_id".GetStableHashCode();
        /// <summary>
        /// Reads a character's private backstab time field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> BackstabTime = AccessTools.FieldRefAccess<Character, float>("m_backstabTime");
        private static readonly System.Func<object, float> HoverTimer = MakeHoverTimer();


        /// <summary>
        /// Mask state for one trail. Shown and Layout start at -1 so the first update does not
        /// match a cached value. Bubble tells whether the trail belongs to the bubble bar.
        /// </summary>
        private sealed class TrailClip { public RectMask2D Mask; public bool Bubble; public float Shown = -1f; public int Layout = -1; }

#region weakness icons

        /// <summary>
        /// Postfix on Character.UpdateStagger, which passes each stagger update on to
        /// SyncOwnedStagger.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateStagger")]
        private static class CharacterUpdateStaggerPatch
        {
            private static void Postfix(Character __instance)
            {
                if (Instance != null) Instance.SyncOwnedStagger(__instance);
            }
        }

        /// <summary>
        /// Private fields for the current attack, its chain level, and the unarmed weapon of a
        /// humanoid.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Attack, int> ChainLevel = AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop> UnarmedWeapon = AccessTools.FieldRefAccess<Humanoid, ItemDrop>("m_unarmedWeapon");
        
        /// <summary>
        /// EnemyOrder is WeakOrder followed by ResistOrder in the same sequence.
        /// </summary>
        private static readonly int[] WeakOrder = { 3, 2, 1 };
        private static readonly int[] ResistOrder = { -1, -2, -3, -4 };
        private static readonly int[] EnemyOrder = { 3, 2, 1, -1, -2, -3, -4 };
        /// <summary>
        /// Lowercase names in DamageNames order.
        /// </summary>
        private static readonly string[] DamageAsset = { "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit", "pickaxe", "chop" };
        /// <summary>
        /// One tint per damage type in DamageNames order. The three physical types share one color,
        /// and pickaxe and chop share another.
        /// </summary>
        private static readonly Color[] DamageTint =
        {
            new Color32(232, 232, 232, 255), new Color32(232, 232, 232, 255), new Color32(232, 232, 232, 255),
            new Color32(255, 140, 40, 255), new Color32(80, 155, 255, 255), new Color32(165, 225, 255, 255),
            new Color32(120, 210, 70, 255), new Color32(90, 255, 200, 255), new Color32(80, 68, 98, 255), new Color32(80, 68, 98, 255)
        };
        /// <summary>
        /// Color32 alpha 153 of 255 makes this tint 60 percent opaque.
        /// </summary>
        private static readonly Color ResistTint = new Color32(124, 124, 124, 153);
        /// <summary>
        /// Three ten-slot sprite arrays indexed like DamageNames. A slot stays null until a sprite
        /// is loaded into it.
        /// </summary>
        private static readonly Sprite[] DamageBack = new Sprite[10], DamageFill = new Sprite[10], GameIcon = new Sprite[10];
        /// <summary>
        /// Looks up Unity's ImageConversion.LoadImage(Texture2D, byte[], bool) by reflection. The
        /// null-conditional gives null when the module type cannot be found, so callers must check
        /// for null before invoking it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

#endregion

        /// <summary>
        /// Reusable raycast buffer. A non-allocating cast into it reports at most 64 hits.
        /// </summary>
        private static readonly RaycastHit[] CrosshairHits = new RaycastHit[64];
        private static readonly int RanksKey = "orrin.enemyhud.ranks".GetStableHashCode();
        /// <summary>
        /// EnemyHud.m_huds, its private nested HudData type and that type's m_gui field are reached
        /// by reflection because they are not public. HudDataGuiField is null when the inner type
        /// is not found.
        /// </summary>
        private static readonly System.Reflection.FieldInfo EnemyHudHudsField = AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static readonly Type HudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
        private static readonly System.Reflection.FieldInfo HudDataGuiField = HudDataType == null ? null : AccessTools.Field(HudDataType, "m_gui");
        /// <summary>
        /// Handle to EnemyHud.ShowHud, so it can be invoked by reflection.
        /// </summary>
        private static readonly System.Reflection.MethodInfo EnemyHudShowHudMethod = AccessTools.Method(typeof(EnemyHud), "ShowHud");
        private static readonly UnityEngine.Color StarYellow = new UnityEngine.Color(1f, 0.8174443f, 0.3382353f, 1f);

#region star flash

        /// <summary>
        /// -1 marks that no duration has been stored yet.
        /// </summary>
        private static float _flashDuration = -1f;

#endregion

        /// <summary>
        /// Mutable state the plugin keeps for one HUD. It holds references to the game's UI parts,
        /// the objects the plugin added, the original positions, sizes and colors needed to restore
        /// them, and cached values used to skip redundant updates.
        /// </summary>
        private sealed class EnemyUiState
        {
            public WeaknessUi Weakness;
            public BubbleUi Bubble;
            public uint BubbleRevision = uint.MaxValue;
            public float BubbleLift;
            public ZNetView BubbleView;
            /// <summary>
            /// A BubbleFlashStart of -1 means no flash has started.
            /// </summary>
            public float BubbleMax, BubbleDamage, BubbleFlashStart = -1f, BubbleFlashShown;
            public bool BubbleFoe, BubbleSeen, BubbleTimed;
            public long BubbleUntil;
            public HitPredictionUi Prediction;
            public bool PredictShowStagger;
            public float StaggerFlashAlpha, CritFlashAlpha, StaggerFlashShown, CritFlashShown;
            /// <summary>
            /// NaN compares unequal to every value, including itself, so the first star position
            /// never matches this cache.
            /// </summary>
            public float LastStarY = float.NaN;
            public int ScaleLayout = -1;
            public float PlayerOriginalAlpha = 1f;
            /// <summary>
            /// Timestamps of -999 lie far in the past, so at startup the HUD does not count as
            /// recently aimed at and no flash is active.
            /// </summary>
            public float LastAimedAt = -999f;
            public Character Character;
            public BaseAI Ai;
            public GameObject Gui;
            /// <summary>
            /// -1 marks star level, scale layout and background application as not done yet, so the
            /// first update applies them.
            /// </summary>
            public int StarLevel = -1;
            public object HudRecord;
            public float StaggerBegan = -1f;
            public bool HpDrawn;
            public int HpA, HpB, HpLayout;
            /// <summary>
            /// StaggerSpeed starts at 1, a neutral multiplier until another value is set.
            /// </summary>
            public float HpLift, StaggerSpeed = 1f;
            public string HpName;
            public float ScaleHeight;
            public string UpperSource, UpperValue;
            public bool ClampKnown;
            public Bounds ClampBounds;
            public int BkgApplied = -1;
            public float HideTimer = 1f;
            public HudKind Kind;
            public bool IsDebug;
            public CanvasGroup PlayerOpacityGroup;
            public bool PlayerFadeGroupAdded;
            public TrailClip[] Trails;
            public bool TrailsHidden;
            public Graphic NameGraphic;
            public TMP_Text NameText;
            public RectTransform NameRect;
            /// <summary>
            /// The original position, scale, height and text are stored so the plugin's resizing
            /// and renaming can be undone on the game's objects.
            /// </summary>
            public Vector2 NameOriginalPosition;
            public string OriginalNameText;
            public Color NormalNameColor;
            public float FlashStarted = -999f, FlashUntil = -999f;
            public GameObject HealthValueObject;
            public TMP_Text HealthValueText;
            public RectTransform HealthValueRect;
            public float HealthValueBaseFontSize;
            public GameObject AlertedIcon;
            public GameObject AwareIcon;
            public Graphic[] IconGraphics;
            public bool IconsHidden;
            public RectTransform HealthRect;
            public Vector2 HealthOriginalPosition;
            public Vector3 HealthOriginalScale;
            /// <summary>
            /// Original fill heights are stored for each health fill, so every fill can be scaled
            /// and restored on its own.
            /// </summary>
            public float HealthOriginalHeight;
            public RectTransform HealthFastFill;
            public RectTransform HealthSlowFill;
            public RectTransform HealthFriendlyFill;
            public float HealthFastOriginalHeight;
            public float HealthSlowOriginalHeight;
            public float HealthFriendlyOriginalHeight;
            public GameObject StaggerRoot;
            public RectTransform StaggerRect;
            public GuiBar StaggerFast;
            public GuiBar StaggerBackground;
            public RectTransform Level2;
            public TMP_Text LevelNumber;
            public GameObject LevelSecondStar;
            /// <summary>
            /// Stars beyond the second star object, kept so they can be hidden or shown as a group.
            /// </summary>
            public GameObject[] OtherStars;
            public StatusUi Status;
            public EffectUi Effects;
            public RectTransform Level3;
            public Vector2 Level2Original;
            public Vector2 Level3Original;
            public bool HasLevel2;
            public bool HasLevel3;
            public RectTransform IconRow;
            public Vector2 IconRowOriginal;
            public Image RecoveryOverlay;
            public Animator StaggerAnimator;
            public float StaggerEnd;
            public float StaggerChecked;
            public Image HealthBkg;
            public Image StaggerBkg;
            /// <summary>
            /// Original background colors, kept so transparency settings can be switched off again.
            /// </summary>
            public Color HealthBkgOriginal;
            public Color StaggerBkgOriginal;
            public float LastStaggerPercentage;
            public bool WasStaggering;
        }
    }
}
