/*
 * Counts and draws a damage-per-second readout for boss bars, tracks protective bubble shields
 * through the character's networked ZDO, and declares the plugin's config entries, constants and
 * UI fields. SetupBossDps clones a name label under the boss bar and hooks the character's damage
 * event. Each call to UpdateBossDps then feeds damage from that event and from health drops into
 * AddDpsDamage, reads the rate back through CurrentDps and places the label with LayoutBossDps.
 * The per-boss records live in _dpsStates, keyed by the boss UI state, and DestroyBossDps is what
 * unhooks the handler and removes a record. Bubble changes enter through OnShieldChanged, which
 * writes capacity, absorbed damage and expiry to the ZDO when this peer owns the character and
 * refreshes the local HUD bar for the local player. OnCharacterStart and OnOwnerChanged repair
 * those keys when ownership arrives, and HasBubble reads them back.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EnemyHudRework
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "fenlaren.valheim.enemyhudrework";
        public const string PluginName = "Wire's Enemy HUD";
        public const string PluginVersion = "0.8.10";

        /// <summary>
        /// A fight ends once no hit has landed for DpsTimeoutSeconds. The average is always divided
        /// by at least DpsMinimumWindowSeconds so the first hits do not spike the figure. Once the
        /// measured span reaches DpsNormalizeAfterSeconds, CurrentDps folds the total into a
        /// one-second window.
        /// </summary>
        private const float DpsTimeoutSeconds = 3f;
        private const float DpsMinimumWindowSeconds = 1f;
        private const float DpsNormalizeAfterSeconds = 3f;
        private ConfigEntry<string> _bossDpsMode;
        private ConfigEntry<float> _dpsFontScale;

        /// <summary>
        /// Any mode string other than "Off" turns the readout on; UpdateBossDps checks separately
        /// for "On + DPS" to decide whether to append the unit.
        /// </summary>
        private bool BossDpsOn
        {
            get { return _bossDpsMode.Value != "Off"; }
        }

        /// <summary>
        /// Only boss bars with a live character and GUI get a readout. Any earlier readout for the
        /// same state is torn down first, so calling this twice leaves neither two labels nor two
        /// damage handlers attached.
        /// </summary>
        private void SetupBossDps(EnemyUiState state)
        {
            if (state == null || state.Kind != HudKind.Boss || state.Character == null || state.Gui == null)
            {
                return;
            }

            DestroyBossDps(state);

            // The vanilla base HUD's "Name" label is preferred as the style template, with this
            // bar's own name text as the fallback. The clone goes under the bar's name row when
            // one exists, otherwise under the template's parent.
            TMP_Text template = state.NameText;
            EnemyHud hud = EnemyHud.instance;
            if (hud != null && hud.m_baseHud != null)
            {
                Transform hudName = hud.m_baseHud.transform.Find("Name");
                TMP_Text found = hudName != null ? hudName.GetComponent<TMP_Text>() : null;
                if (found != null)
                {
                    template = found;
                }
            }
            if (template == null || template.transform.parent == null)
            {
                return;
            }

            Transform row = state.NameText != null && state.NameText.transform.parent != null
                ? state.NameText.transform.parent : template.transform.parent;
            // Passing false as the third argument keeps the template's local layout relative to
            // the new parent. If the copy lacks a TMP_Text or a RectTransform it is destroyed and
            // no record is kept.
            GameObject dpsObject = UnityEngine.Object.Instantiate(template.gameObject, row, false);
            dpsObject.name = "DpsValue";
            TMP_Text dpsText = dpsObject.GetComponent<TMP_Text>();
            RectTransform dpsRect = dpsObject.transform as RectTransform;
            if (dpsText == null || dpsRect == null)
            {
                UnityEngine.Object.Destroy(dpsObject);
                return;
            }

            // Right alignment with no wrapping and overflow allowed lets the number grow leftward
            // without reflowing. raycastTarget is off so the label takes no pointer raycasts.
            dpsText.text = "";
            dpsText.alignment = TextAlignmentOptions.Right;
            dpsText.enableAutoSizing = false;
            dpsText.textWrappingMode = TextWrappingModes.NoWrap;
            dpsText.overflowMode = TextOverflowModes.Overflow;
            dpsText.raycastTarget = false;

            // LastHealth is seeded with the current health, so the first UpdateBossDps does not
            // count health the boss was already missing as a hit.
            var state2 = new DpsUiState
            {
                TextObject = dpsObject,
                Text = dpsText,
                Rect = dpsRect,
                BaseFontSize = dpsText.fontSize,
                HasLastHealth = true,
                LastHealth = state.Character.GetHealth(),
            };
            // The handler drops damage while the readout is off. It counts only hits above
            // SyncMinimumDelta, rounded with a floor of 1, so 0.4 counts as 1 and 12.6 as 13. It
            // then stores the health read at this moment, so that UpdateBossDps measures later
            // drops from that baseline.
            state2.DamageHandler = delegate(float damage, Character attacker)
            {
                if (!state2.EnabledLastFrame)
                {
                    return;
                }
                if (damage > SyncMinimumDelta)
                {
                    AddDpsDamage(state2, Mathf.Max(1, Mathf.RoundToInt(damage)), Time.realtimeSinceStartup);
                }
                if (state.Character != null)
                {
                    state2.LastHealth = state.Character.GetHealth();
                }
                state2.HasLastHealth = true;
            };
            // The delegate is kept on the record so DestroyBossDps can unsubscribe the same
            // instance. The label starts hidden until UpdateBossDps shows it.
            state.Character.m_onDamaged += state2.DamageHandler;
            dpsObject.SetActive(false);
            _dpsStates[state] = state2;
        }

        /// <summary>
        /// Unhooks the damage handler, destroys the label and forgets the record. A state with no
        /// record is ignored.
        /// </summary>
        private void DestroyBossDps(EnemyUiState state)
        {
            DpsUiState dps;
            if (state == null || !_dpsStates.TryGetValue(state, out dps))
            {
                return;
            }
            if (state.Character != null && dps.DamageHandler != null)
            {
                state.Character.m_onDamaged -= dps.DamageHandler;
            }
            if (dps.TextObject != null)
            {
                UnityEngine.Object.Destroy(dps.TextObject);
            }
            _dpsStates.Remove(state);
        }

        private void DestroyAllBossDps()
        {
            // Iterates over a copy of the keys because DestroyBossDps removes entries from
            // _dpsStates while the loop runs.
            foreach (EnemyUiState boss in new List<EnemyUiState>(_dpsStates.Keys))
            {
                DestroyBossDps(boss);
            }
        }

        private void UpdateBossDps(EnemyUiState state)
        {
            if (state == null || state.Kind != HudKind.Boss || state.Character == null)
            {
                return;
            }

            DpsUiState dps;
            if (!_dpsStates.TryGetValue(state, out dps) || dps.TextObject == null)
            {
                return;
            }

            // When the readout switches between on and off, the fight is reset and the health
            // baseline re-read, so damage dealt while it was off is never counted when it comes
            // back.
            bool enabled = BossDpsOn;
            if (enabled != dps.EnabledLastFrame)
            {
                dps.EnabledLastFrame = enabled;
                dps.Started = false;
                dps.Damage = 0;
                dps.LastHealth = state.Character.GetHealth();
                dps.HasLastHealth = true;
            }

            if (!enabled)
            {
                if (dps.TextObject.activeSelf)
                {
                    dps.TextObject.SetActive(false);
                }
                return;
            }

            // Health lost since the last call also counts as damage, which catches drops that did
            // not arrive through the damage event. For example, LastHealth 500 and health now 480
            // add a 20-point hit at the current time.
            float health = state.Character.GetHealth();
            if (dps.HasLastHealth && dps.LastHealth - health > SyncMinimumDelta)
            {
                AddDpsDamage(dps, Mathf.Max(1, Mathf.RoundToInt(dps.LastHealth - health)), Time.realtimeSinceStartup);
            }
            dps.LastHealth = health;
            dps.HasLastHealth = true;

            // After DpsTimeoutSeconds without a hit the fight ends. CurrentDps then reports 0, and
            // the next hit opens a fresh window.
            float now = Time.realtimeSinceStartup;
            if (dps.Started && now - dps.LastHitTime >= DpsTimeoutSeconds)
            {
                dps.Started = false;
            }

            int dpsNow = CurrentDps(dps, now);
            bool suffix = _bossDpsMode.Value == "On + DPS";
            // The text is rebuilt only when the number or the suffix choice changes. That
            // reassignment also hands LayoutBossDps a new string reference to detect.
            if (dpsNow != dps.ShownValue || suffix != dps.ShownSuffix)
            {
                dps.Text.text = suffix ? dpsNow + " DPS" : dpsNow.ToString();
                dps.ShownValue = dpsNow;
                dps.ShownSuffix = suffix;
            }
            Color white = Color.white;
            if (dps.Text.color != white)
            {
                dps.Text.color = white;
            }
            if (!dps.TextObject.activeSelf)
            {
                dps.TextObject.SetActive(true);
            }

            LayoutBossDps(state, dps);
        }

        /// <summary>
        /// The first hit of a fight opens a window at now with that hit's damage. Later hits add to
        /// the total and move EndTime and LastHitTime forward. Zero or negative amounts are
        /// ignored.
        /// </summary>
        private static void AddDpsDamage(DpsUiState dps, int damage, float now)
        {
            if (damage <= 0)
            {
                return;
            }

            if (dps.Started)
            {
                dps.LastHitTime = now;
                dps.Damage += damage;
                dps.EndTime = now;
            }
            else
            {
                dps.Started = true;
                dps.StartTime = now;
                dps.EndTime = now;
                dps.LastHitTime = now;
                dps.Damage = damage;
            }
        }

        /// <summary>
        /// Returns average damage per second between StartTime and EndTime, never dividing by less
        /// than DpsMinimumWindowSeconds, and 0 outside a fight. The result is truncated to an int.
        /// </summary>
        private static int CurrentDps(DpsUiState dps, float now)
        {
            if (!dps.Started)
            {
                return 0;
            }

            float window = dps.EndTime - dps.StartTime;
            // For example, 300 damage from t=0 to EndTime 3 gives a window of 3, so StartTime
            // becomes now minus 1 and Damage becomes 100. With now at 3.2 the new window is 3 -
            // 2.2 = 0.8, raised to 1, so the result is 100. Later hits add on top of that 100 and
            // are spread over the growing window again.
            if (window >= DpsNormalizeAfterSeconds)
            {
                // Re-anchor instead of discarding so the current average carries over.
                dps.StartTime = now - DpsMinimumWindowSeconds;
                dps.Damage = window > 0f ? (int)(dps.Damage / window) : dps.Damage;
                window = dps.EndTime - dps.StartTime;
            }
            // A single 50-point hit has a zero window. The window is raised to 1 second, so it
            // reads as 50 DPS rather than dividing by zero.
            if (window < DpsMinimumWindowSeconds)
            {
                window = DpsMinimumWindowSeconds;
            }
            return (int)(dps.Damage / window);
        }

        /// <summary>
        /// Sizes the label and places it under the boss health bar, either centred on the bar or,
        /// in tracked mode, right-aligned to the current health edge.
        /// </summary>
        private void LayoutBossDps(EnemyUiState state, DpsUiState dps)
        {
            if (state.HealthRect == null)
            {
                return;
            }

            // Measurement is cached and redone only when the shared layout version changes or when
            // the DPS or HP label string changes. Strings are compared by reference, so an
            // unchanged string skips the preferredWidth and preferredHeight queries.
            bool hasHpText = _bossHealthDisplayMode.Value != "None" && state.HealthValueText != null;
            string hpForLayout = hasHpText ? state.HealthValueText.text : null;
            if (dps.MeasuredLayout != _layoutVersion ||
                !ReferenceEquals(dps.MeasuredText, dps.Text.text) ||
                !ReferenceEquals(dps.MeasuredHp, hpForLayout))
            {
                dps.MeasuredLayout = _layoutVersion;
                dps.MeasuredText = dps.Text.text;
                dps.MeasuredHp = hpForLayout;

                dps.Rect.localScale = Vector3.one;
                // The font is the template size times 0.738 times the user's DPS font scale, so a
                // size-24 template at scale 1 gives about 17.7. Width gets 12 units of padding
                // with a minimum of 80, and height is at least 1.2 times the font size.
                dps.Text.fontSize = dps.BaseFontSize * 0.738f * _dpsFontScale.Value;
                dps.TextWidth = Mathf.Max(80f, dps.Text.preferredWidth + 12f);
                dps.TextHeight = Mathf.Max(dps.Text.preferredHeight, dps.Text.fontSize * 1.2f);
                dps.Rect.sizeDelta = new Vector2(dps.TextWidth, dps.TextHeight);

                // When no HP text is shown, HpHeight falls back to the DPS label's own height.
                dps.HpHeight = hasHpText
                    ? Mathf.Max(state.HealthValueText.preferredHeight, state.HealthValueText.fontSize * 1.2f)
                    : dps.TextHeight;

                // The DPS text is kept at least this far from the left end of the health bar.
                dps.LeftPad = TextWidthIn(dps.Text, dps.Rect, state.HealthRect);
            }
            float textHeight = dps.TextHeight;

            // Untracked, the label centres on the health bar; tracked, its right edge follows the
            // remaining health.
            Rect healthRect = state.HealthRect.rect;
            bool tracked = _bossHealthTextPosition.Value == BossHealthTextPosition.Tracked;
            float textCenterX = healthRect.center.x;
            if (tracked)
            {
                if (state.HealthFastFill != null)
                {
                    // Follows the fast bar
                    Rect fastRect = state.HealthFastFill.rect;
                    // The fast fill's right edge is converted from the fill's own space into the
                    // health rect's space, so both branches yield x in the same coordinates.
                    Vector3 fastEdge = state.HealthFastFill.TransformPoint(
                        new Vector3(fastRect.xMax, fastRect.center.y, 0f));
                    textCenterX = state.HealthRect.InverseTransformPoint(fastEdge).x;
                }
                else
                {
                    // Without a fast fill bar, x comes from the health fraction: 250 of 1000 on a
                    // bar from -100 to 100 gives -50. Max health is at least 1, and the fraction
                    // is clamped to 0..1.
                    float currentHealth = Mathf.Max(0f, state.Character.GetHealth());
                    float maxHealth = Mathf.Max(1f, state.Character.GetMaxHealth());
                    textCenterX = Mathf.Lerp(healthRect.xMin, healthRect.xMax, Mathf.Clamp01(currentHealth / maxHealth));
                }
                // The clamp stops the right-pivoted label from reaching past the left end of the
                // bar as health nears zero.
                textCenterX = Mathf.Max(textCenterX, healthRect.xMin + dps.LeftPad);
            }
            float healthHeight = dps.HpHeight;
            const float gap = 2f;
            // The label sits 2 units below the bar. With HP text shown it drops a further stack
            // below that text, so an HP height of 20 and a DPS height of 16 put its centre 11 + 2
            // + 18 = 31 units below the bar's bottom.
            float centerY = hasHpText ? healthRect.yMin - healthHeight * 0.55f - gap - (healthHeight + textHeight) * 0.5f : healthRect.yMin - textHeight * 0.55f - gap;

            // A right pivot with right alignment makes textCenterX the label's right edge in
            // tracked mode. Pivot and alignment are assigned only when they differ from the
            // current values.
            Vector2 pivot = tracked ? new Vector2(1f, 0.5f) : new Vector2(0.5f, 0.5f);
            if (dps.Rect.pivot != pivot)
            {
                dps.Rect.pivot = pivot;
            }
            TextAlignmentOptions alignment = tracked ? TextAlignmentOptions.Right : TextAlignmentOptions.Center;
            if (dps.Text.alignment != alignment)
            {
                dps.Text.alignment = alignment;
            }
            // The chosen point is in the health rect's local space and is converted to world space
            // for the label.
            dps.Rect.position = state.HealthRect.TransformPoint(new Vector3(textCenterX, centerY, 0f));
        }

        private ConfigEntry<bool> _bubbleWorld;
        private ConfigEntry<bool> _bubbleHud;

        private bool BubbleWorldOn
        {
            get { return _bubbleWorld.Value; }
        }

        private bool BubbleHudOn
        {
            get { return _bubbleHud.Value; }
        }

        /// <summary>
        /// Returns network time in milliseconds, or 0 when no ZNet instance exists; bubble expiry
        /// values are kept on this clock.
        /// </summary>
        private static long WorldMillis()
        {
            return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
        }

        private void BindBubbleConfig(string section)
        {
            _bubbleWorld = Bind(section, "Bubble bar on nameplates", true,
                "A bar above the health bar of anyone inside a protective bubble (Staff of Protection, " +
                "fuling shamans), showing how much it can still take. Purple on friendlies, blue on " +
                "enemies. Other players need Enemy HUD for theirs to show.");
            _bubbleHud = Bind(section, "Bubble bar on your HUD", true,
                "A bar right of your own health bar while you're inside a bubble. The forsaken power " +
                "moves over to make room.");

            // When TakeOrphan yields a "Bubble bars" value from "02 - Enemy Bars", it becomes the
            // two switches. "Both" turns both on, "Nameplates" only the world bar and "Hud" only
            // the HUD bar; any other value turns both off.
            string legacy;
            if (TakeOrphan("02 - Enemy Bars", "Bubble bars", out legacy) && legacy != null)
            {
                legacy = legacy.Trim();
                _bubbleWorld.Value = legacy == "Both" || legacy == "Nameplates";
                _bubbleHud.Value = legacy == "Both" || legacy == "Hud";
            }
            _bubbleWorld.SettingChanged += delegate
            {
                foreach (EnemyUiState state in _states.Values)
                {
                    if (state != null)
                    {
                        state.BubbleSeen = false;
                    }
                }
            };
            _bubbleHud.SettingChanged += delegate { RefreshHudBubble(); };
        }

        /// <summary>
        /// A shield counts as popped only if it ended with absorbed damage above a positive total.
        /// An ending without a pop publishes zeros, which HasBubble reads as no bubble.
        /// </summary>
        internal void OnShieldChanged(SE_Shield se, bool ended)
        {
            Character c = se != null ? SeOwner(se) : null;
            if (c == null)
            {
                return;
            }

            bool popped = ended && ShieldTotal(se) > 0f && ShieldDamage(se) > ShieldTotal(se);
            float total = ended && !popped ? 0f : ShieldTotal(se);
            float absorbed = ended && !popped ? 0f : ShieldDamage(se);

            // A pop expires after BubblePopLinger of world time. An ended or untimed shield gets
            // 0, which means no expiry. A timed shield expires at now plus ttl minus GetDuration,
            // so ttl 60 and a duration of 45 give WorldMillis() + 15000.
            long until = popped ? WorldMillis() + (long)(BubblePopLinger * 1000f) :
                ended || se.m_ttl <= 0f ? 0L :
                WorldMillis() + (long)(Mathf.Max(0f, se.m_ttl - se.GetDuration()) * 1000f);

            // Only the owning peer writes the shared ZDO values; the local HUD update further down
            // runs either way.
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                ZDO zdo = nv.GetZDO();
                SetShared(zdo, BubbleMaxKey, total);
                SetShared(zdo, BubbleDamageKey, absorbed);
                SetShared(zdo, BubbleUntilKey, until);
            }

            // Logs only when a shield ends or when nothing has been absorbed yet, not on each
            // absorbed hit.
            if (ended || absorbed == 0f)
            {
                Logger.LogInfo("Bubble " + (popped ? "popped " : total > 0f ? "on " : "off ") + c.m_name +
                    (nv != null && nv.IsOwner() ? "" : " (not owner)"));
            }

            InvalidatePredictions();

            // For the local player the HUD bar mirrors the same totals. A pop starts the pop
            // effect, and any other change stops one that is still running.
            if (c == Player.m_localPlayer)
            {
                _hudBubbleTotal = total;
                _hudBubbleDamage = absorbed;
                if (popped)
                {
                    StartHudBubblePop();
                }
                else
                {
                    StopHudBubblePop();
                }
                RefreshHudBubble();
            }
        }

        /// <summary>
        /// Acts only for the owner, which first tidies its ZDO keys and then checks the bubble
        /// record. A record with no positive max has its three bubble keys removed. If a shield is
        /// still present its values are republished, and a stale record with no shield is zeroed.
        /// </summary>
        internal void OnCharacterStart(Character c)
        {
            if (c == null)
            {
                return;
            }
            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner())
            {
                return;
            }
            ZDO zdo = nv.GetZDO();
            DropOldCriticalCounter(zdo);
            ResyncStatus(c, zdo);
            DropRanks(zdo);
            if (c.IsPlayer())
            {
                OnResistancesMayChange(c);
            }

            if (zdo.GetFloat(BubbleMaxKey, 0f) <= 0f)
            {
                zdo.RemoveFloat(BubbleMaxKey);
                zdo.RemoveFloat(BubbleDamageKey);
                zdo.RemoveLong(BubbleUntilKey);
                return;
            }
            SE_Shield shield = FindShield(c);
            if (shield != null)
            {
                OnShieldChanged(shield, false);
            }
            else
            {
                zdo.Set(BubbleMaxKey, 0f);
                zdo.Set(BubbleDamageKey, 0f);
                zdo.Set(BubbleUntilKey, 0L);
            }
        }

        /// <summary>
        /// When this peer owns a ZDO that carries a bubble, status or ranks value, the matching
        /// character is found and OnCharacterStart repeats the owner-side tidy-up. ZDOs with none
        /// of these values are skipped before the scene lookup.
        /// </summary>
        internal void OnOwnerChanged(ZDO zdo)
        {
            if (zdo == null || !zdo.IsOwner() || ZNetScene.instance == null)
            {
                return;
            }
            if (zdo.GetFloat(BubbleMaxKey, 0f) <= 0f && zdo.GetInt(StatusKey, 0) == 0 &&
                zdo.GetInt(RanksKey, 0) == 0)
            {
                return;
            }
            ZNetView nv = ZNetScene.instance.FindInstance(zdo);
            Character c = nv != null ? nv.GetComponent<Character>() : null;
            if (c != null)
            {
                OnCharacterStart(c);
            }
        }

        /// <summary>
        /// Returns the first SE_Shield among the character's status effects, or null when there is
        /// none or no SEMan.
        /// </summary>
        private static SE_Shield FindShield(Character c)
        {
            SEMan sem = c != null ? c.GetSEMan() : null;
            if (sem == null)
            {
                return null;
            }
            foreach (StatusEffect se in sem.GetStatusEffects())
            {
                SE_Shield shield = se as SE_Shield;
                if (shield != null)
                {
                    return shield;
                }
            }
            return null;
        }

        /// <summary>
        /// On local spawn the HUD bar is rebuilt from a shield already on the player. Otherwise it
        /// is cleared along with any running pop effect.
        /// </summary>
        internal void OnLocalSpawned(Player p)
        {
            SE_Shield shield = FindShield(p);
            if (shield != null)
            {
                OnShieldChanged(shield, false);
                return;
            }
            StopHudBubblePop();
            _hudBubbleTotal = 0f;
            _hudBubbleDamage = 0f;
            RefreshHudBubble();
        }

        /// <summary>
        /// A bubble counts only with a positive max, absorbed damage not above that max, and an
        /// expiry that is 0 or not yet passed on the world clock. A null ZDO has no bubble.
        /// </summary>
        private static bool HasBubble(ZDO zdo)
        {
            float max = zdo != null ? GetShared(zdo, BubbleMaxKey, 0f) : 0f;
            if (max <= 0f || GetShared(zdo, BubbleDamageKey, 0f) > max)
            {
                return false;
            }
            long until = GetShared(zdo, BubbleUntilKey, 0L);
            return until <= 0L || WorldMillis() <= until;
        }

        /// <summary>
        /// Returns the name label's resting position, raised by the state's BubbleLift.
        /// </summary>
        private Vector2 NameBase(EnemyUiState state)
        {
            return state.NameOriginalPosition + Vector2.up * state.BubbleLift;
        }

        // ---------------------------------------------------------------
        // Bubble bars
        // ---------------------------------------------------------------

        private RectTransform _hudBubble;
        private CanvasGroup _hudBubbleGroup;
        private GuiBar _hudBubbleFast;
        private GuiBar _hudBubbleSlow;
        private RectTransform _gpRoot;
        private Vector2 _gpBase;
        private float _gpShift;
        /// <summary>
        /// Hold the local player's bubble capacity and absorbed amount, as set by OnShieldChanged
        /// and OnLocalSpawned.
        /// </summary>
        private float _hudBubbleTotal;
        private float _hudBubbleDamage;
        private float _hudBubbleAlpha;
        private Coroutine _hudBubbleFade;
        private Coroutine _hudBubblePop;
        private Image _hudBubbleFrame;
        private Color _hudBubbleFrameOriginal;
        /// <summary>
        /// Seconds added to world time to give a popped bubble's record its expiry.
        /// </summary>
        private const float BubblePopLinger = 1f;

        private ConfigEntry<Color> _resistColor;

        /// <summary>
        /// SecPlayer, SecBoss, SecStagger and SecFocus repeat the strings of SecEnemy, SecHud,
        /// SecModded and SecVisibility, so entries bound under either name share one section.
        /// </summary>
        private const string SecGeneral = "01 - General";
        private const string SecEnemy = "02 - Nameplates";
        private const string SecHud = "03 - Boss Bar";
        private const string SecModded = "04 - Custom Bars";
        private const string SecVisibility = "05 - Visibility";
        private const string SecWeak = "06 - Damage Icons";
        private const string SecPredict = "07 - Hit Predictions";
        private const string SecIconColors = "08 - Icon Shapes and Colors";
        private const string SecTuning = "09 - Fine Tuning";
        private const string SecSync = "10 - Multiplayer";
        private const string SecDebug = "11 - Debug";
        private const string SecPlayer = "02 - Nameplates";
        private const string SecBoss = "03 - Boss Bar";
        private const string SecStagger = "04 - Custom Bars";
        private const string SecFocus = "05 - Visibility";
        /// <summary>
        /// The O, L, K and M sets are further section names, distinct from the Sec list; O2 matches
        /// the section BindBubbleConfig reads the "Bubble bars" value from.
        /// </summary>
        private const string O1 = "01 - General";
        private const string O2 = "02 - Enemy Bars";
        private const string O3 = "03 - Weakness Icons";
        private const string O4 = "04 - Stagger Bar";
        private const string O5 = "05 - Boss Bar";
        private const string O6 = "06 - Player Nameplates";
        private const string O7 = "07 - Appearance";
        private const string O8 = "08 - Damage Icons";
        private const string O9 = "09 - Multiplayer";
        private const string O10 = "10 - Debug";
        private const string O11 = "11 - Hit Predictions";
        private const string O12 = "12 - Bubble Bar";
        private const string L3 = "03 - Visibility";
        private const string L4 = "04 - Focus";
        private const string L5 = "05 - Damage Icons";
        private const string L6 = "06 - Icon Shapes and Colors";
        private const string L7 = "07 - Stagger Bar";
        private const string L8 = "08 - Boss Bar";
        private const string L9 = "09 - Player Nameplates";
        private const string L10 = "10 - Hit Predictions";
        private const string L11 = "11 - Fine Tuning";
        private const string K2 = "02 - Creature Bars";
        private const string K3 = "03 - Modded Bars";
        private const string K4 = "04 - Visibility";
        private const string K5 = "05 - Focus";
        private const string K7 = "07 - Boss Bar";
        private const string K8 = "08 - Player Nameplates";
        private const string K9 = "09 - Hit Predictions";
        private const string K10 = "10 - Icon Shapes and Colors";
        private const string K11 = "11 - Fine Tuning";
        private const string K12 = "12 - Multiplayer";
        private const string K13 = "13 - Debug";
        private const string M2 = "02 - In-World Nameplates";
        private const string M3 = "03 - HUD";
        private const string M5 = "05 - Visibility";
        private int _order;

        private static FieldInfo _hoverTimerField;

        private ConfigEntry<bool> _otherEffects;
        private ConfigEntry<bool> _playerEffects;
        private const int MaxOtherEffects = 4;
        private ConfigEntry<bool> _staggerRecoveryEnabled;

        private static Animator _probe;
        private const float ProbeStep = 1f / 60f;
        private const float ProbeLimit = 8f;

        private ConfigEntry<bool> _tooltipIcons;

        /// <summary>
        /// A TextMeshPro space tag that inserts 1.3 em of horizontal space.
        /// </summary>
        private const string TooltipRoom = "<space=1.3em>";

        private ConfigEntry<bool> _transparentBackground;

        private bool _reportedHitReveal;
        private bool _reportedViewportClamp;

        internal static EnemyHudReworkPlugin Instance;
        private Harmony _harmony;

        private ConfigEntry<bool> _showOnDamage;
        private ConfigEntry<bool> _showOnParry;

        private ConfigEntry<bool> _keepNameplatesOnScreen;
        private ConfigEntry<bool> _farHover;
        private ConfigEntry<bool> _criticalHitFlash;
        private ConfigEntry<float> _hpFontScale;

        private bool _reportedHpFont;

        private const float DamageShowSeconds = 3f;
        private const string CriticalRpc = "WireEnemyHUD_Crit";

        private const float HudBubbleGap = 8f;
        private const float HudBubbleFadeTime = 0.25f;

        private ConfigEntry<IconStyle> _iconStyle;

        private const float HealthHeightMultiplier = 2f;
        private const float PlayerLikeHideDelay = 1f;
        private ConfigEntry<EnemyHudReworkPlugin.NameColorMode> _nameColorMode;
        private ConfigEntry<bool> _uppercaseNames;
        private ConfigEntry<bool> _doubleEnemyHealthBar;
        private ConfigEntry<string> _enemyHealthDisplayMode;
        private ConfigEntry<string> _bossHealthDisplayMode;
        private ConfigEntry<EnemyHudReworkPlugin.BossHealthTextPosition> _bossHealthTextPosition;
        private ConfigEntry<EnemyHudReworkPlugin.BossNameColorMode> _bossNameColorMode;
        private ConfigEntry<bool> _doublePlayerHealthBar;
        private ConfigEntry<string> _playerHealthDisplayMode;
        private ConfigEntry<bool> _debugBossHealthBar;
        private ConfigEntry<bool> _debugSeeOwnHealthBar;
        private GameObject _debugBossGui;
        private EnemyHudReworkPlugin.EnemyUiState _debugBossState;
        private ConfigEntry<bool> _syncStaggerForMultiplayer;
        private const float SyncInterval = 0.1f;
        /// <summary>
        /// The smallest change treated as real; the DPS counter ignores damage and health drops at
        /// or below it.
        /// </summary>
        private const float SyncMinimumDelta = 0.01f;
        private const float FadedAlpha = 0.1f;
        private ConfigEntry<bool> _staggerBarEnabled;

        private ConfigEntry<bool> _dynamicHp;
        private ConfigEntry<bool> _starCount;
        private ConfigEntry<bool> _enemyAimFade;
        private ConfigEntry<bool> _playerDynamicHp;
        private ConfigEntry<float> _playerAimDelay;
        private ConfigEntry<float> _lookAwayDelay;
        private ConfigEntry<float> _dynamicHpDelay;

        private ConfigEntry<bool> _dynamicMode;

        private ConfigEntry<EnemyHudReworkPlugin.WeaponFocus> _limitedMode;

        private const float HighlightSize = 1.1f;

        private int _limitedNow;
        private int _limitedShown;
        private ConfigEntry<float> _dynamicDelay;
        private ConfigEntry<float> _limitedDelay;

        private ConfigEntry<int> _iconsPerRow;
        private ConfigEntry<float> _iconScale, _bossIconHeight, _bossIconSpacing;
        private const int DamageKinds = 10;
        private const int Immune = -4;

        private ConfigEntry<bool> _hitResponse;

        private const string TypeHitRpc = "WireEnemyHUD_TypeHit";
        private ConfigEntry<EnemyHudReworkPlugin.ImmunityShow> _immunityShow;

        private const float BossCapHeight = 0.7f;
        private const float BossIconToCap = 0.8f;
        private static bool _spritesLoaded;

        private const string PredictPrimary = "Primary, secondary while using it";
        private const string PredictSecondary = "Secondary, primary while using it";
        private ConfigEntry<bool> _hitPredictions;
        private ConfigEntry<string> _predictionAttack;

        private int _attackKind;
        private bool _baseValid;
        private HitData.DamageTypes _baseDamage;
        private ConfigEntry<bool> _predictionHighContrast;
        private ConfigEntry<string> _predictionRoll;
        private const string RollTypical = "Typical hit";
        private const string RollMinimum = "Weakest possible hit";

        private ConfigEntry<bool> _playerNameplateAimFade;
        private static GameCamera _crosshairCameraOwner;

        private static Camera _crosshairCamera;

        private ConfigEntry<string> _preset;
        private bool _applyingPreset;
        private const int RanksPresent = 1 << 30;

        private const string StaggerZdoKey = "EnemyHudRework_Stagger";

        private ConfigEntry<float> _staggerVerticalOffset;
        private ConfigEntry<float> _starRowHeight;
        private ConfigEntry<EnemyHudReworkPlugin.IconShow> _enemyIconShow;
        private ConfigEntry<EnemyHudReworkPlugin.IconShow> _bossIconShow;
        private ConfigEntry<bool> _playerIcons;

        private bool _hadPlayerNameplate;
        private const float StarRowHeightDefault = -2f;
        private Character _looked;

        private static uint _localRevision;
        private ConfigEntry<bool> _statusEffects;
    }
}
