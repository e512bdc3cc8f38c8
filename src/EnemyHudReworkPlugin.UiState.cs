/*
 * Hooks the game's enemy HUD, health, stagger, equipment and tooltip methods through Harmony
 * patches and forwards each hook to an instance method on the plugin's shared Instance, so every
 * patch does nothing while Instance is null. LateUpdate is patched twice: the prefix samples
 * health before the game's LateUpdate body runs, then the postfix updates debug HUDs and applies
 * damage reveal in that order. Per-creature UI objects, cached original values and change markers
 * live in small state classes, so later updates can skip unchanged work and restore the originals.
 * Static tables give field accessors for private game fields, deterministic ZDO keys, colors,
 * damage-type lookups and a table of setting section/key pairs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework {
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin {
        /// <summary>
        /// Property bag for a setting's display options. ReadOnly calls the provider on every read,
        /// so a setting can lock or unlock while the game runs. It is false when no provider is
        /// set.
        /// </summary>
        sealed class ConfigurationManagerAttributes {
            public int Order { get; set; }
            public string Category { get; set; }
            public Func<bool> ReadOnlyProvider { get; set; }
            public bool? IsAdvanced { get; set; }
            public bool ReadOnly => ReadOnlyProvider != null && ReadOnlyProvider();
        }

        /// <summary>
        /// SetHealth has already stored the new value when this postfix runs. Only a non-player
        /// whose health reached zero or below is passed on, and the null-conditional makes this a
        /// no-op before Instance exists.
        /// </summary>
        [HarmonyPatch(typeof(Character), "SetHealth")]
        static class EnemyDeathInstantHide {
            static void Postfix(Character __instance, float health) {
                if (health <= 0f && __instance != null &&
                    !__instance.IsPlayer())
                    Instance?.HideDeadHud(__instance);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        static class EnemyHudShowHudPatch {
            /// <summary>
            /// Returning false skips the game's ShowHud, so a non-player at zero or below health
            /// gets no HUD. A null character or a player always falls through to the original.
            /// Harmony still runs the postfix after a skipped original, so SetupHud is reached for
            /// these characters too.
            /// </summary>
            static bool Prefix(Character c, bool isMount) {
                return c == null || c.IsPlayer() || c.GetHealth() > 0f;
            }

            static void Postfix(EnemyHud __instance, Character c, bool isMount) {
                if (Instance != null)
                    Instance.SetupHud(__instance, c, isMount);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        static class EnemyHudUpdateHudsPatch {
            /// <summary>
            /// Priority.Last places this postfix after postfixes at default priority, so
            /// UpdateEnemyHuds sees what other patches left on the HUDs.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(EnemyHud __instance, Player player, Sadle sadle, float dt) {
                if (Instance != null)
                    Instance.UpdateEnemyHuds(player, dt);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
        static class EnemyHudLateUpdatePatch {
            [HarmonyPriority(Priority.Last)]
            static void Postfix(EnemyHud __instance) {
                // Debug HUDs are updated before damage reveal, so the reveal pass works on HUDs
                // that have already been refreshed this frame.
                if (Instance != null) {
                    Instance.UpdateDebugHuds(__instance);
                    Instance.ApplyDamageRevealAfterHudUpdate(__instance);
                }
            }
        }

        [HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
        static class SetupEquipmentRanksPatch {
            static void Postfix(Humanoid __instance) {
                // Equipment setup is passed on only for players. The name suggests resistances may
                // change with gear; other humanoids are ignored.
                if (Instance != null && __instance is Player)
                    Instance.OnResistancesMayChange(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateStagger")]
        static class CharacterUpdateStaggerPatch {
            /// <summary>
            /// Runs after every character's stagger update, players included, with no filtering
            /// here.
            /// </summary>
            static void Postfix(Character __instance) {
                if (Instance != null)
                    Instance.SyncOwnedStagger(__instance);
            }
        }

        /// <summary>
        /// Per-creature HUD state. Many fields start at a value a real reading can't match, so the
        /// first update sees a change: uint.MaxValue revisions, -1 layouts and levels, NaN star
        /// height, and -999 or -1 times that lie before any game time.
        /// </summary>
        sealed class EnemyUiState {
            public WeaknessUi Weakness;
            public BubbleUi Bubble;
            public float BubbleLift;
            public ZNetView BubbleView;
            /// <summary>
            /// uint.MaxValue marks that no revision has been read yet.
            /// </summary>
            public uint BubbleRevision = uint.MaxValue;
            public float BubbleMax;
            public float BubbleDamage;
            public bool BubbleFoe;
            public bool BubbleSeen, BubbleTimed;
            public long BubbleUntil;
            /// <summary>
            /// -1 stands for no flash start recorded, since game time is never negative.
            /// </summary>
            public float BubbleFlashStart = -1f, BubbleFlashShown;
            public HitPredictionUi Prediction;
            public bool PredictShowStagger;
            public float StaggerFlashAlpha, CritFlashAlpha;
            public float StaggerFlashShown, CritFlashShown;
            public Character Character;
            public BaseAI Ai;
            public GameObject Gui;
            public object HudRecord;
            public bool HpDrawn;
            public int HpValue, HpMaxOrMode;
            public int HpLayout;
            public float HpLift;
            public string HpName;
            /// <summary>
            /// NaN compares unequal to every float, itself included, so the first comparison with a
            /// measured star Y always reports a change.
            /// </summary>
            public float LastStarY = float.NaN;
            public float ScaleHeight;
            public int ScaleLayout = -1;
            public string UpperSource, UpperValue;
            public bool ClampKnown;
            public Bounds ClampBounds;
            public HudKind Kind;
            public bool IsDebug;
            public CanvasGroup OpacityGroup;
            public bool FadeGroupAdded;
            public float OriginalAlpha = 1f;
            /// <summary>
            /// -999 lies far in the past, so any check of time since last aimed at starts out as
            /// long expired.
            /// </summary>
            public float LastAimedAt = -999f;
            public int StarLevel = -1;
            /// <summary>
            /// StaggerSpeed starts at 1 so that a multiplier taken from it leaves time unchanged
            /// until a real speed is stored.
            /// </summary>
            public float StaggerBegan = -1f, StaggerSpeed = 1f;
            public float HideTimer = 1f;
            public TrailClip[] Trails;
            public bool TrailsHidden;
            public Graphic NameGraphic;
            public TMP_Text NameText;
            public RectTransform NameRect;
            public Vector2 NameOriginalPosition;
            public string OriginalNameText;
            public string RawName;
            public Color NormalNameColor;
            public GameObject HealthValueObject;
            public TMP_Text HealthValueText;
            public RectTransform HealthValueRect;
            public float HealthValueBaseFontSize;
            public GameObject AlertedIcon, AwareIcon;
            public Graphic[] IconGraphics;
            public bool IconsHidden;
            public RectTransform HealthRect;
            public Vector2 HealthOriginalPosition;
            public Vector3 HealthOriginalScale;
            public float HealthOriginalHeight;
            public RectTransform HealthFastFill, HealthSlowFill, HealthFriendlyFill;
            public float HealthFastOriginalHeight;
            public float HealthSlowOriginalHeight;
            public float HealthFriendlyOriginalHeight;
            public GameObject StaggerRoot;
            public RectTransform StaggerRect;
            public GuiBar StaggerFast, StaggerBackground;
            public RectTransform Level2, Level3;
            public TMP_Text LevelNumber;
            public GameObject LevelSecondStar;
            public GameObject[] OtherStars;
            public StatusUi Status;
            public EffectUi Effects;
            public Vector2 Level2Original, Level3Original;
            public bool HasLevel2, HasLevel3;
            public RectTransform IconRow;
            public Vector2 IconRowOriginal;
            public Image RecoveryOverlay;
            public Animator StaggerAnimator;
            public float StaggerEnd, StaggerChecked;
            public Image HealthBkg, StaggerBkg;
            /// <summary>
            /// -1 means no background style has been applied yet, so the first pass always applies
            /// one.
            /// </summary>
            public int BkgApplied = -1;
            public Color HealthBkgOriginal, StaggerBkgOriginal;
            public GuiBar BossFastBar;
            public bool BossFastLooked;
            public GuiBar[] OwnBars;
            public float LastStaggerPercentage;
            public bool WasStaggering;
            /// <summary>
            /// Both times start far in the past, so no flash counts as active until FlashStarted
            /// and FlashUntil are set.
            /// </summary>
            public float FlashStarted = -999f, FlashUntil = -999f;
        }

        /// <summary>
        /// UI pieces for one bubble bar. FrameOriginal keeps the frame color that was there before
        /// any tint, so it can be put back.
        /// </summary>
        sealed class BubbleUi {
            public GameObject Root;
            public RectTransform Rect;
            public GuiBar Fast, Slow;
            public Image Frame;
            public Color FrameOriginal;
        }

        /// <summary>
        /// Holds the health and stagger frame images together with the colors they had when
        /// captured, so the palette can be restored.
        /// </summary>
        sealed class NativePalette {
            public Image HealthFrame;
            public Image StaggerFrame;
            public Color HealthFrameOriginal;
            public Color StaggerFrameOriginal;
        }

        /// <summary>
        /// DPS text state. ShownValue and MeasuredLayout start at -1 so the first frame always
        /// writes and measures the text. Measured strings and sizes are kept so layout runs again
        /// only when the text or the HP line changes.
        /// </summary>
        sealed class DpsUiState {
            public GameObject TextObject;
            public TMP_Text Text;
            public RectTransform Rect;
            public float BaseFontSize;
            public int ShownValue = -1;
            public int MeasuredLayout = -1;
            public bool EnabledLastFrame;
            public bool HasLastHealth;
            public float LastHealth;
            public Action<float, Character> DamageHandler;
            public bool Started;
            public float StartTime, EndTime, LastHitTime;
            public int Damage;
            public bool ShownSuffix;
            public string MeasuredText;
            public string MeasuredHp;
            public float TextWidth;
            public float TextHeight;
            public float HpHeight;
            public float LeftPad;
        }

        /// <summary>
        /// ZDO keys are built by hashing fixed strings with GetStableHashCode, which gives every
        /// peer the same int for the same string.
        /// </summary>
        static readonly int BubbleMaxKey = "wire.enemyhud.bubble.max".GetStableHashCode();
        static readonly int BubbleDamageKey = "wire.enemyhud.bubble.dmg".GetStableHashCode();
        static readonly int BubbleUntilKey = "wire.enemyhud.bubble.until".GetStableHashCode();
        static readonly Color BubbleColor = new Color(
            1f, 75f / 255f, 0.9387633f, 1f);
        /// <summary>
        /// BubbleTrail uses the same gray as StaggerQuiet, and BubbleColorFoe uses the same color
        /// as StaggerLoud.
        /// </summary>
        static readonly Color BubbleTrail = new Color(0.5f, 0.5f, 0.5f, 1f);
        static readonly Color BubbleColorFoe = new Color(
            0.3759732f, 0.659875f, 0.8970588f, 1f);
        /// <summary>
        /// FieldRefAccess builds a by-reference delegate to a private field once. Reads and writes
        /// go through it each frame with no further reflection.
        /// </summary>
        static readonly AccessTools.FieldRef<SE_Shield, float> ShieldTotal =
            AccessTools.FieldRefAccess<SE_Shield, float>(
                "m_totalAbsorbDamage");
        static readonly AccessTools.FieldRef<SE_Shield, float> ShieldDamage =
            AccessTools.FieldRefAccess<SE_Shield, float>("m_damage");
        /// <summary>
        /// Reads the character that a status effect is attached to.
        /// </summary>
        static readonly AccessTools.FieldRef<StatusEffect, Character> SeOwner =
            AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");

        /// <summary>
        /// Draw state for hit-prediction overlays. Version, Stagger, Health and MaxHealth start
        /// negative, a value a real reading can't take, so the first update always counts as a
        /// change and redraws.
        /// </summary>
        sealed class HitPredictionUi {
            public int Version = -1;
            public float Stagger = -2f;
            public float Health = -1f;
            public float MaxHealth = -1f;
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
            public uint Revision;
            public ZNetView View;
            public bool Staggering;
            public bool Enemy;
            public bool HealthShown;
            public bool StaggerShown;
            public float Fade;
        }
        /// <summary>
        /// Three interior fractions that split a bar into four equal parts.
        /// </summary>
        static readonly float[] BubbleQuarters = { 0.25f, 0.5f, 0.75f };

        /// <summary>
        /// Hash of the name "Player", compared against prefab hashes.
        /// </summary>
        static readonly int PlayerPrefabHash =
            "Player".GetStableHashCode();
        /// <summary>
        /// Private GuiBar fields for the smoothed trailing value, its delay timer and the bar
        /// width. They let code read the slow bar's state or set it directly.
        /// </summary>
        static readonly AccessTools.FieldRef<GuiBar, float> SlowSmoothValue =
            AccessTools.FieldRefAccess<GuiBar, float>("m_smoothValue");
        static readonly AccessTools.FieldRef<GuiBar, float>
            SlowDelayTimer = AccessTools.FieldRefAccess<GuiBar, float>(
                "m_delayTimer");
        static readonly AccessTools.FieldRef<GuiBar, float> SlowBarWidth =
            AccessTools.FieldRefAccess<GuiBar, float>("m_width");

        /// <summary>
        /// Four ZDO keys, one per extra status-effect slot, indices 0 to 3.
        /// </summary>
        static readonly int[] OtherKeys = {
            "wire.enemyhud.se0".GetStableHashCode(),
            "wire.enemyhud.se1".GetStableHashCode(),
            "wire.enemyhud.se2".GetStableHashCode(),
            "wire.enemyhud.se3".GetStableHashCode()
        };
        /// <summary>
        /// Cache of effect sprites keyed by an int hash, shared by all HUDs.
        /// </summary>
        static readonly Dictionary<int, Sprite> EffectIcons =
            new Dictionary<int, Sprite>();
        /// <summary>
        /// Black at alpha 123 of 255, about 48 percent opaque.
        /// </summary>
        static readonly Color TransparentBackground =
            new Color32(0, 0, 0, 123);

        static readonly AccessTools.FieldRef<Character, Animator>
            CharacterAnimator = AccessTools.FieldRefAccess<Character,
                Animator>("m_animator");
        static readonly AccessTools.FieldRef<Character, CharacterAnimEvent>
            CharacterAnimEvents = AccessTools.FieldRefAccess<Character,
                CharacterAnimEvent>("m_animEvent");
        static readonly AccessTools.FieldRef<CharacterAnimEvent, float>
            PauseTimer = AccessTools.FieldRefAccess<CharacterAnimEvent,
                float>("m_pauseTimer");
        static readonly AccessTools.FieldRef<CharacterAnimEvent, float>
            PauseSpeed = AccessTools.FieldRefAccess<CharacterAnimEvent,
                float>("m_pauseSpeed");
        /// <summary>
        /// Animator hash of the "stagger" tag, compared with the current animator state to tell
        /// whether a creature is in its stagger animation.
        /// </summary>
        static readonly int StaggerTag = ZSyncAnimation.GetHash("stagger");
        static readonly Color StaggerQuiet =
            new Color(0.5f, 0.5f, 0.5f, 1f);
        static readonly Color StaggerLoud =
            new Color(0.3759732f, 0.659875f, 0.8970588f, 1f);

        /// <summary>
        /// Reach a humanoid's current attack and its chain level. The second string must match the
        /// private field's name character for character, because the lookup is by name.
        /// </summary>
        static readonly AccessTools.FieldRef<Humanoid, Attack>
            CurrentAttack = AccessTools.FieldRefAccess<Humanoid,
                Attack>("m_currentAttack");
        static readonly AccessTools.FieldRef<Attack, int>
            ChainLevel = AccessTools.FieldRefAccess<Attack,
                int>("m_currentAttackCainLevel");
        /// <summary>
        /// One shared buffer for a non-allocating raycast, so a single cast reports at most 64 hits
        /// and no array is allocated per frame.
        /// </summary>
        static readonly RaycastHit[] CrosshairHits = new RaycastHit[64];

        static readonly int RanksKey =
            "wire.enemyhud.ranks".GetStableHashCode();
        /// <summary>
        /// Ten damage types. DamageAsset and DamageTint use the same index order, so index 3 is
        /// "Fire", "fire" and the orange tint.
        /// </summary>
        static readonly string[] DamageNames = {
            "Blunt", "Slash", "Pierce", "Fire", "Frost",
            "Lightning", "Poison", "Spirit", "Pickaxe", "Chop"
        };

        /// <summary>
        /// HudDataGuiField is left null when the nested HudData type can't be found, so static
        /// setup doesn't fail on a null type.
        /// </summary>
        static readonly FieldInfo EnemyHudHudsField =
            AccessTools.Field(typeof(EnemyHud), "m_huds");
        static readonly Type HudDataType =
            AccessTools.Inner(typeof(EnemyHud), "HudData");
        static readonly FieldInfo HudDataGuiField = HudDataType != null
            ? AccessTools.Field(HudDataType, "m_gui") : null;
        /// <summary>
        /// The game's ShowHud, for calling it by reflection. Its parameters are the character and
        /// an isMount flag, the same pair that ShowHudArgs holds.
        /// </summary>
        static readonly MethodInfo EnemyHudShowHudMethod =
            AccessTools.Method(typeof(EnemyHud), "ShowHud");

        /// <summary>
        /// Four display mode labels, in this order.
        /// </summary>
        static readonly string[] HealthTextModes = {
            "Current HP", "Current HP/Max HP", "Percentage", "None"
        };
        static readonly Color StarYellow = new Color(
            1f, 0.8174443f, 0.3382353f, 1f);
        static float _flashDuration = -1f;
        static readonly AccessTools.FieldRef<Character, ZNetView>
            CharacterView = AccessTools.FieldRefAccess<Character,
                ZNetView>("m_nview");
        static readonly Dictionary<LocalKey, float> LocalFloats =
            new Dictionary<LocalKey, float>();
        static readonly Dictionary<LocalKey, long> LocalLongs =
            new Dictionary<LocalKey, long>();
        static readonly Dictionary<LocalKey, int> LocalInts =
            new Dictionary<LocalKey, int>();
        static readonly List<LocalKey> Gone = new List<LocalKey>();
        static readonly int StatusKey =
            "wire.enemyhud.status".GetStableHashCode();
        /// <summary>
        /// Five status effects in a fixed order. StatusKind maps each slot to a damage index: slot
        /// 0, burning, maps to 3, which is "Fire" in DamageNames, and slot 4, spirit, maps to 7,
        /// "Spirit". StatusIcon and the five StatusUi slots follow the same order.
        /// </summary>
        static readonly int[] StatusHashes = {
            SEMan.s_statusEffectBurning, SEMan.s_statusEffectFrost,
            SEMan.s_statusEffectLightning, SEMan.s_statusEffectPoison,
            SEMan.s_statusEffectSpirit
        };
        static readonly Sprite[] StatusIcon = new Sprite[5];
        static readonly int[] StatusKind = {
            3, 4, 5,
            6, 7
        };
        /// <summary>
        /// Localization tokens for the first eight damage types. TooltipKinds pairs each token with
        /// its index, so "$inventory_frost" at position 4 maps to damage index 4, "Frost".
        /// </summary>
        static readonly string[] TooltipTokens = {
            "$inventory_blunt", "$inventory_slash", "$inventory_pierce",
            "$inventory_fire", "$inventory_frost", "$inventory_lightning",
            "$inventory_poison", "$inventory_spirit"
        };
        static readonly int[] TooltipKinds = {
            0, 1, 2, 3, 4,
            5, 6, 7
        };
        /// <summary>
        /// Static accessor for UITooltip's shared tooltip object.
        /// </summary>
        static readonly AccessTools.FieldRef<GameObject> TooltipObject =
            AccessTools.StaticFieldRefAccess<GameObject>(
                AccessTools.Field(typeof(UITooltip), "m_tooltip"));
        static readonly int OldCriticalCounterKey =
            "wire.enemyhud.critical_id".GetStableHashCode();
        static readonly AccessTools.FieldRef<Character, float>
            BackstabTime = AccessTools.FieldRefAccess<Character, float>(
                "m_backstabTime");
        /// <summary>
        /// One argument array reused for reflected ShowHud calls, shaped as a character slot then
        /// an isMount flag, so no new array is built per call.
        /// </summary>
        static readonly object[] ShowHudArgs = { null, false };
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop>
            UnarmedWeapon = AccessTools.FieldRefAccess<Humanoid, ItemDrop>(
                "m_unarmedWeapon");

        /// <summary>
        /// Mask and markers for one bar trail. Shown and Layout start at -1 so the first update
        /// always applies.
        /// </summary>
        sealed class TrailClip {
            public RectMask2D Mask;
            public bool Bubble;
            public float Shown = -1f;
            public int Layout = -1;
        }

        sealed class StaggerSyncState {
            /// <summary>
            /// LastSent starts at -1 so the first stagger value is never treated as already sent.
            /// </summary>
            public float NextSendTime, LastSent = -1f;
        }

        /// <summary>
        /// Extra effect icons with their effect hashes. Revision and Layout start at values that
        /// force a first rebuild.
        /// </summary>
        internal sealed class EffectUi {
            public RectTransform Root;
            public readonly Image[] Icons = new Image[MaxOtherEffects];
            public readonly int[] Hashes = new int[MaxOtherEffects];
            public uint Revision = uint.MaxValue;
            public int Layout = -1;
        }

        /// <summary>
        /// Groups the visible effects on one player's ZDO into six lists, so the power, potion-buff
        /// and cooldown groups can each be cycled through by index.
        /// </summary>
        sealed class PlayerEffectCycle {
            public ZDO Zdo;
            public readonly List<int>[] Groups = new List<int>[6];
            public readonly int[] Visible = new int[MaxOtherEffects];
            public readonly HashSet<int> Seen = new HashSet<int>();
            public int PowerIndex, PotionBuffIndex, CooldownIndex;
            public bool CyclePower, CyclePotionBuff, CycleCooldown;
            /// <summary>
            /// All six group lists are created here, so Groups never holds a null entry.
            /// </summary>
            public PlayerEffectCycle() {
                for (int i = 0; i < Groups.Length; i++)
                    Groups[i] = new List<int>();
            }
            /// <summary>
            /// Empties the groups and the seen set and rewinds the three indices to 0. Zdo, Visible
            /// and the Cycle flags are kept.
            /// </summary>
            public void Clear() {
                for (int i = 0; i < Groups.Length; i++)
                    Groups[i].Clear();
                Seen.Clear();
                PowerIndex = PotionBuffIndex = CooldownIndex = 0;
            }
            public bool NeedsCycles {
                get {
                    // True when at least one of the three groups has to be cycled.
                    return CyclePower || CyclePotionBuff || CycleCooldown;
                }
            }
        }

        partial struct LocalKey : IEquatable<LocalKey> {
            public ZDOID Id;
            public int Key;
            public bool Equals(LocalKey o) {
                // Two keys are equal only when both the ZDO id and the int key match.
                return Id == o.Id && Key == o.Key;
            }
            /// <summary>
            /// Any object that is not a LocalKey, null included, is unequal.
            /// </summary>
            public override bool Equals(object o) { if (o is LocalKey a) { return Equals(a); } return false; }
            /// <summary>
            /// Multiplication binds tighter than ^, so this is (hash * 397) ^ Key. For an id hash
            /// of 1 and Key 5, the result is 397 ^ 5 = 392. Overflow wraps in the default unchecked
            /// context.
            /// </summary>
            public override int GetHashCode() { return Id.GetHashCode() * 397 ^ Key; }
        }

        /// <summary>
        /// Per-creature health sample with the times used to decide when the HUD is shown.
        /// PendingLocalHitUntil starts far in the past, so no local hit is pending at first.
        /// </summary>
        private sealed class HealthSample
        {
            public float LastHp, SeenAt, ShowUntil, ParryUntil;
            public float TrailBeforeShare;
            public bool TrailSeedPending;
            public float TrailSeedUntil;
            public float PendingLocalHitUntil = -999f;
        }

        [HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
        private static class WatchHealthBeforeHudCreation
        {
            /// <summary>
            /// As a prefix this runs before the game's LateUpdate body, and so before the
            /// LateUpdate postfix above. Health is therefore sampled before HUDs are refreshed this
            /// frame.
            /// </summary>
            private static void Prefix()
            { Instance?.SampleHealthForVisibility(); }
        }

        /// <summary>
        /// Times for a health outline flash. -999 keeps every window closed until it is set.
        /// </summary>
        private sealed class HealthOutline
        {
            public float StartsAt = -999f;
            public float EndsAt = -999f;
            public float ObservedCriticalUntil = -999f;
        }

        /// <summary>
        /// Five status icons and fill images, one per StatusHashes slot. Revision, Mask and Layout
        /// start at values that force the first redraw.
        /// </summary>
        private sealed class StatusUi { public RectTransform Root; public readonly Image[] Icons = new Image[5], Fills = new Image[5]; public uint Revision = uint.MaxValue; public int Mask = -1, Layout = -1; }

        [HarmonyPatch(typeof(UITooltip), "UpdateTextElements")]
        private static class TooltipTextPatch
        {
            /// <summary>
            /// Runs after the tooltip has written its text elements, so DecorateTooltip works on
            /// the finished text.
            /// </summary>
            private static void Postfix()
            { Instance?.DecorateTooltip(); }
        }

        /// <summary>
        /// Display order for weakness ranks, strongest first. ResistOrder lists resistance ranks
        /// from -1 down, then Immune, and EnemyOrder is WeakOrder followed by ResistOrder.
        /// </summary>
        static readonly int[] WeakOrder = {
            3, 2, 1
        };
        static readonly int[] ResistOrder = {
            -1, -2,
            -3, Immune
        };
        static readonly int[] EnemyOrder = {
            3, 2, 1,
            -1, -2, -3,
            Immune
        };
        static readonly string[] DamageAsset = {
            "blunt", "slash", "pierce", "fire", "frost",
            "lightning", "poison", "spirit", "pickaxe", "chop"
        };
        /// <summary>
        /// One tint per damage index. Indices 0 to 2 share one light gray, and 8 and 9 share one
        /// dark tint.
        /// </summary>
        static readonly Color[] DamageTint = {
            new Color32(232, 232, 232, 255),
            new Color32(232, 232, 232, 255),
            new Color32(232, 232, 232, 255),
            new Color32(255, 140, 40, 255),
            new Color32(80, 155, 255, 255),
            new Color32(165, 225, 255, 255),
            new Color32(120, 210, 70, 255),
            new Color32(90, 255, 200, 255),
            new Color32(80, 68, 98, 255),
            new Color32(80, 68, 98, 255)
        };
        /// <summary>
        /// Gray at alpha 153 of 255, which is 60 percent opaque.
        /// </summary>
        static readonly Color ResistTint =
            new Color32(124, 124, 124, 153);
        /// <summary>
        /// Sprite caches sized by DamageKinds and indexed the same way as DamageNames.
        /// </summary>
        static readonly Sprite[] DamageBack = new Sprite[DamageKinds];
        static readonly Sprite[] DamageFill = new Sprite[DamageKinds];
        static readonly Sprite[] GameIcon = new Sprite[DamageKinds];
        /// <summary>
        /// ImageConversion.LoadImage is found by name at runtime. The null-conditional leaves this
        /// null when the type can't be resolved.
        /// </summary>
        static readonly MethodInfo LoadImage =
            Type.GetType("UnityEngine.ImageConversion, " +
                "UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] {
                typeof(Texture2D), typeof(byte[]), typeof(bool)
            });
        /// <summary>
        /// Each row names one setting under several headings, as a flat list of section/key pairs:
        /// even positions hold the section and odd positions the key. The first row holds five
        /// pairs, and its pair 0 is "02 - Nameplates" with "Transparent background". Every row has
        /// an even count, and rows differ in length from two to six pairs.
        /// </summary>
        static readonly string[][] Moves = {
            new[] {
                "02 - Nameplates", "Transparent background",
                "07 - Appearance", "Transparent bar background",
                "02 - Enemy Bars", "Transparent bar background",
                "02 - Creature Bars", "Transparent background",
                "02 - In-World Nameplates", "Transparent background"
            }, new[] {
                "02 - Nameplates", "Creature HP numbers",
                "02 - Enemy Bars", "Health display",
                "02 - Creature Bars", "HP numbers",
                "02 - In-World Nameplates", "Creature HP numbers"
            }, new[] {
                "02 - Nameplates", "Double size creature bars",
                "02 - Enemy Bars", "Double size",
                "02 - Creature Bars", "Double size",
                "02 - In-World Nameplates", "Double size creature bars"
            }, new[] {
                "02 - Nameplates", "Uppercase creature names",
                "02 - Enemy Bars", "Uppercase names",
                "02 - Creature Bars", "Uppercase names",
                "02 - In-World Nameplates", "Uppercase names"
            }, new[] {
                "02 - Nameplates", "Star count past two stars",
                "02 - Enemy Bars", "Star count past two stars",
                "02 - Creature Bars", "Star count past two stars",
                "02 - In-World Nameplates", "Star count past two stars"
            }, new[] {
                "02 - Nameplates", "Critical hit flash",
                "02 - Enemy Bars", "Critical hit flash",
                "02 - Creature Bars", "Critical hit flash",
                "02 - In-World Nameplates", "Critical hit flash"
            }, new[] {
                "02 - Nameplates", "Status effects",
                "02 - Enemy Bars", "Status effects",
                "02 - Creature Bars", "Status effects",
                "02 - In-World Nameplates", "Status effects"
            }, new[] {
                "02 - Nameplates", "Awareness display",
                "02 - Enemy Bars", "Awareness display",
                "02 - Creature Bars", "Awareness display",
                "02 - In-World Nameplates", "Awareness display"
            }, new[] {
                "02 - Nameplates", "Player HP numbers",
                "06 - Player Nameplates", "Health display",
                "09 - Player Nameplates", "Health display",
                "08 - Player Nameplates", "HP numbers",
                "02 - In-World Nameplates", "Player HP numbers"
            }, new[] {
                "02 - Nameplates", "Double size player bars",
                "06 - Player Nameplates", "Double size",
                "09 - Player Nameplates", "Double size",
                "08 - Player Nameplates", "Double size",
                "02 - In-World Nameplates", "Double size player bars"
            }, new[] {
                "03 - Boss Bar", "HP numbers",
                "05 - Boss Bar", "Health display",
                "08 - Boss Bar", "Health display",
                "07 - Boss Bar", "HP numbers",
                "03 - HUD", "Boss HP numbers"
            }, new[] {
                "03 - Boss Bar", "HP numbers position",
                "05 - Boss Bar", "Health text position",
                "08 - Boss Bar", "Health text position",
                "07 - Boss Bar", "HP numbers position",
                "03 - HUD", "Boss HP numbers position"
            }, new[] {
                "03 - Boss Bar", "DPS",
                "05 - Boss Bar", "DPS",
                "08 - Boss Bar", "DPS",
                "07 - Boss Bar", "DPS",
                "03 - HUD", "Boss DPS"
            }, new[] {
                "03 - Boss Bar", "Name color",
                "05 - Boss Bar", "Name color",
                "08 - Boss Bar", "Name color",
                "07 - Boss Bar", "Name color",
                "03 - HUD", "Boss name color"
            }, new[] {
                "04 - Custom Bars", "Stagger bar",
                "04 - Stagger Bar", "Enabled",
                "07 - Stagger Bar", "Enabled",
                "03 - Modded Bars", "Stagger bar"
            }, new[] {
                "04 - Custom Bars", "Stagger recovery overlay",
                "04 - Stagger Bar", "Recovery overlay",
                "07 - Stagger Bar", "Recovery overlay",
                "03 - Modded Bars", "Stagger recovery overlay"
            }, new[] {
                "04 - Custom Bars",
                "Bubble bar on nameplates",
                "12 - Bubble Bar",
                "Bubble bar on nameplates",
                "03 - Modded Bars", "Bubble bar on nameplates"
            }, new[] {
                "04 - Custom Bars", "Bubble bar on your HUD",
                "12 - Bubble Bar", "Bubble bar on your HUD",
                "03 - Modded Bars", "Bubble bar on your HUD"
            }, new[] {
                "05 - Visibility", "Reveal on hit or parry",
                "03 - Visibility", "Reveal on hit or parry",
                "04 - Visibility", "Reveal on hit or parry"
            }, new[] {
                "05 - Visibility", "Keep nameplates on screen",
                "02 - Enemy Bars", "Keep bars on screen",
                "03 - Visibility", "Keep bars on screen",
                "04 - Visibility", "Keep bars on screen",
                "05 - Visibility", "Keep bars on screen"
            }, new[] {
                "05 - Visibility",
                "Creature HP numbers only on hover",
                "02 - Enemy Bars", "Dynamic HP numbers",
                "04 - Focus", "Dynamic HP numbers",
                "05 - Focus", "Creature HP numbers only on focus"
            }, new[] {
                "05 - Visibility",
                "Player HP numbers only on hover",
                "06 - Player Nameplates", "Dynamic HP numbers",
                "04 - Focus", "Player HP numbers",
                "05 - Focus", "Player HP numbers only on focus"
            }, new[] {
                "05 - Visibility",
                "Damage icons only on hover",
                "03 - Weakness Icons", "Dynamic mode",
                "04 - Focus", "Dynamic icons",
                "05 - Focus", "Damage icons only on focus"
            }, new[] {
                "05 - Visibility",
                "Fade creature nameplates unless hovered",
                "02 - Enemy Bars", "Fade unless looked at",
                "04 - Focus", "Fade unless looked at",
                "05 - Focus", "Fade creatures out of focus",
                "05 - Visibility", "Fade creatures unless hovered"
            }, new[] {
                "05 - Visibility",
                "Fade player nameplates unless hovered",
                "06 - Player Nameplates", "Fade unless aimed at",
                "04 - Focus", "Fade players unless aimed at",
                "05 - Focus", "Fade players out of focus",
                "05 - Visibility", "Fade players unless hovered"
            }, new[] {
                "06 - Damage Icons", "Nameplate icons",
                "05 - Damage Icons", "Enemy icons",
                "06 - Damage Icons", "Creature icons"
            }, new[] {
                "06 - Damage Icons", "Boss icons",
                "05 - Damage Icons", "Boss icons"
            }, new[] {
                "06 - Damage Icons", "Immunities",
                "05 - Damage Icons", "Immunities"
            }, new[] {
                "06 - Damage Icons", "Limited mode",
                "03 - Weakness Icons", "Limited mode",
                "05 - Damage Icons", "Limited mode"
            }, new[] {
                "06 - Damage Icons", "Hit response",
                "05 - Damage Icons", "Hit response"
            }, new[] {
                "06 - Damage Icons", "Icon style",
                "08 - Damage Icons", "Icon style",
                "05 - Damage Icons", "Icon style"
            }, new[] {
                "09 - Fine Tuning", "Text size",
                "07 - Appearance", "HP text size",
                "11 - Fine Tuning", "Text size"
            }, new[] {
                "09 - Fine Tuning", "Star row height",
                "02 - Enemy Bars", "Star row height",
                "11 - Fine Tuning", "Star row height"
            }, new[] {
                "09 - Fine Tuning", "Stagger bar gap",
                "04 - Stagger Bar", "Gap below health bar",
                "11 - Fine Tuning", "Stagger bar gap"
            }, new[] {
                "09 - Fine Tuning", "Icon size",
                "03 - Weakness Icons", "Icon size",
                "11 - Fine Tuning", "Icon size"
            }, new[] {
                "09 - Fine Tuning", "Icons per row",
                "03 - Weakness Icons", "Icons per row",
                "11 - Fine Tuning", "Icons per row"
            }, new[] {
                "09 - Fine Tuning", "Boss icon height",
                "03 - Weakness Icons",
                "Boss icon height", "11 - Fine Tuning",
                "Boss icon height"
            }, new[] {
                "09 - Fine Tuning", "Boss icon spacing",
                "03 - Weakness Icons",
                "Boss icon spacing", "11 - Fine Tuning",
                "Boss icon spacing"
            }, new[] {
                "09 - Fine Tuning", "Hover delay",
                "03 - Weakness Icons", "Dynamic mode delay",
                "06 - Player Nameplates", "Delay",
                "02 - Enemy Bars", "Delay",
                "11 - Fine Tuning", "Look-away delay",
                "11 - Fine Tuning", "Focus delay"
            }, new[] {
                "09 - Fine Tuning", "Limited mode delay",
                "03 - Weakness Icons", "Limited mode delay",
                "11 - Fine Tuning", "Limited mode delay"
            }, new[] {
                "10 - Multiplayer", "Sync info",
                "09 - Multiplayer", "Sync stagger",
                "12 - Multiplayer", "Sync info"
            }
        };
    }
}
