/*
 * Keeps the enemy HUD's extra displays in sync with the game. It publishes up to four of a
 * character's other status effects as name hashes in four shared ZDO slots, and reads them back to
 * draw icons to the right of the health bar. It also drains a yellow overlay across the stagger
 * bar as the stagger animation plays out. That remaining time is measured by replaying the
 * character's animator state on a hidden probe animator. Finally, it builds a cached base hit for
 * the local player's weapon, which PredictHit turns into per-target health and stagger
 * predictions.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Chooses which other effects to publish and writes them to the ZDO. Effects are
        /// insertion-sorted by ascending OtherPriority, and only the lowest four are kept. An equal
        /// priority goes after the earlier entry, so arrival order breaks ties. Example: with kept
        /// priorities [1,3,5,7] and a new 2, pos walks back to 1, the entries shift to [1,3,3,5],
        /// and the 2 is placed, giving [1,2,3,5] with the 7 dropped.
        /// </summary>
        private void ShareOtherEffects(Character c, ZDO zdo, StatusEffect leaving)
        {
            var count = 0;
            var man = c.GetSEMan();
            if ((object)man != null)
            {
                foreach (var effect in man.GetStatusEffects())
                {
                    // The effect passed as leaving is skipped, so an effect being removed is not
                    // published again.
                    if (!((UnityEngine.Object)effect == (UnityEngine.Object)null) && (object)effect != (object)leaving && CountsAsOther(effect, c))
                    {
                        var hash = effect.NameHash();
                        var duplicate = false;
                        // Duplicates are matched by name hash, and the first copy seen wins even
                        // if a later copy would sort earlier.
                        for (var i = 0; i < count; i++) if (_otherWork[i] == hash) duplicate = true;
                        if (duplicate) continue;
                        var prio = OtherPriority(effect, c);
                        var pos = count;
                        while (pos > 0 && _otherPrio[pos - 1] > prio) pos--;
                        // With four kept entries that all sort at or before this one, it has no
                        // place and is dropped.
                        if (pos >= 4) continue;
                        // Shifting starts at index 3 at most, so when the list is full the last
                        // entry falls off instead of running past the four slots.
                        for (var i = Mathf.Min(count, 3); i > pos; i--) { _otherWork[i] = _otherWork[i - 1]; _otherPrio[i] = _otherPrio[i - 1]; }
                        _otherWork[pos] = hash; _otherPrio[pos] = prio;
                        if (count < 4) count++;
                    }
                }
            }

            // Unused slots are written as 0, which UpdateOtherEffects reads as empty, so stale
            // hashes from an earlier call are cleared.
            for (var i = 0; i < 4; i++) SetSharedInt(zdo, OtherKeys[i], i < count ? _otherWork[i] : 0);
        }

        /// <summary>
        /// Turns the four shared hashes into icons. Work is skipped while both the data revision
        /// and the layout version are unchanged.
        /// </summary>
        private void UpdateOtherEffects(EnemyUiState state, ZDO zdo, uint revision)
        {
            var row = state.Effects;
            if (!_otherEffects.Value || (state.Kind == HudKind.Player && !_playerEffects.Value))
            {
                if (row != null && row.Root != null && row.Root.gameObject.activeSelf) row.Root.gameObject.SetActive(false);
                // uint.MaxValue marks the row as stale, so turning the feature back on redraws it
                // instead of hitting the early return below.
                if (row != null) row.Revision = uint.MaxValue;
                return;
            }
            if (row == null) row = state.Effects = new EffectUi();
            if (row.Revision == revision && row.Layout == _layoutVersion) return;
            row.Revision = revision;
            row.Layout = _layoutVersion;

            var any = false;
            // Any nonzero slot means at least one icon could show. This controls whether the
            // container is built and whether it is active.
            for (var i = 0; i < 4; i++) if (GetSharedInt(zdo, OtherKeys[i]) != 0) { any = true; break; }
            if (row.Root == null)
            {
                // No effects now, so nothing needs building until one appears.
                if (!any) return;
                var go = new GameObject("WireOtherEffects", typeof(RectTransform));
                row.Root = (RectTransform)go.transform;
                row.Root.SetParent(state.Gui.transform, false);
                row.Root.anchorMin = row.Root.anchorMax = row.Root.pivot = new Vector2(0.5f, 0.5f);
                row.Root.sizeDelta = Vector2.zero;
            }
            if (row.Root.gameObject.activeSelf != any) row.Root.gameObject.SetActive(any);
            if (!any) return;

            var healthRect = state.HealthRect;
            // The right end of the health bar, where the icons grow from.
            row.Root.position = healthRect.TransformPoint(new Vector3(healthRect.rect.xMax, healthRect.rect.center.y, 0f));
            var starRect = StarRect(state);
            // Icon size follows the star rect's height, or 15 when there is none. Boss bars use at
            // least 1.6 times the health bar height.
            var height = starRect != null ? starRect.rect.height : 15f;
            if (state.Kind == HudKind.Boss) height = Mathf.Max(height, healthRect.rect.height * 1.6f);
            var gap = height + 2f;
            var shown = 0;
            for (var i = 0; i < 4; i++)
            {
                var hash = GetSharedInt(zdo, OtherKeys[i]);
                // A hash with no known icon yields a null sprite, and that slot is then hidden
                // like an empty one.
                Sprite sprite = hash != 0 ? EffectIcon(hash) : null;
                var image = row.Icons[i];
                // Image objects are only created once a slot actually has a sprite, and they are
                // reused afterwards.
                if (sprite != null && image == null)
                {
                    var go = new GameObject("Effect", typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(row.Root, false);
                    image = row.Icons[i] = go.GetComponent<Image>();
                    image.raycastTarget = false;
                    image.preserveAspect = true;
                    image.rectTransform.pivot = image.rectTransform.anchorMax = image.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                }
                if (image == null) continue;
                var show = sprite != null;
                if (image.gameObject.activeSelf != show) image.gameObject.SetActive(show);
                if (!show) continue;
                image.sprite = sprite;
                image.rectTransform.sizeDelta = new Vector2(height, height);
                // Only visible icons advance the shown count, so the icons pack leftward without
                // gaps. With height 15 the gap is 17, and centers fall at 10.5, 27.5 and 44.5,
                // leaving a 3-unit margin before the first.
                image.rectTransform.anchoredPosition = new Vector2(3f + height * 0.5f + shown * gap, 0f);
                shown++;
            }
        }

        /// <summary>
        /// Caches icons per hash. A lookup is cached only when the status effect definition was
        /// found, even if its icon is null. An unknown hash, or a call before ObjectDB exists, is
        /// tried again next time.
        /// </summary>
        private static Sprite EffectIcon(int hash)
        {
            if (EffectIcons.TryGetValue(hash, out var cached)) return cached;
            var def = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(hash) : null;
            var sprite = def != null ? def.m_icon : null;
            if (def != null) EffectIcons[hash] = sprite;
            return sprite;
        }

        /// <summary>
        /// Only enemy HUDs get the recovery overlay. It is a new sibling of the game's stagger bar
        /// with the same anchors, pivot, position and size.
        /// </summary>
        private void SetupEnhancedEffects(EnemyUiState state)
        {
            if (state == null || state.Kind != HudKind.Enemy) return;

            if (state.StaggerFast != null && state.StaggerFast.m_bar != null)
            {
                var bar = state.StaggerFast.m_bar;
                var source = bar.GetComponent<Image>();
                var overlayGo = new GameObject("WireStaggerRecovery", typeof(RectTransform), typeof(Image));
                var overlayRt = overlayGo.GetComponent<RectTransform>();
                overlayRt.SetParent(bar.parent, false);
                overlayRt.anchorMin = bar.anchorMin;
                overlayRt.anchorMax = bar.anchorMax;
                overlayRt.pivot = bar.pivot;
                overlayRt.anchoredPosition = bar.anchoredPosition;
                overlayRt.sizeDelta = bar.sizeDelta;

                var overlay = overlayGo.GetComponent<Image>();
                if (source != null)
                {
                    overlay.sprite = source.sprite;
                    overlay.material = source.material;
                    overlay.preserveAspect = source.preserveAspect;
                }
                // A left-origin horizontal fill lets fillAmount shrink the bar from its right end
                // as the stagger runs out.
                overlay.type = Image.Type.Filled;
                overlay.fillMethod = Image.FillMethod.Horizontal;
                overlay.fillOrigin = (int)Image.OriginHorizontal.Left;
                overlay.fillAmount = 1f;
                overlay.color = new Color32(255, 243, 75, 255); // the mod's own color for it
                overlay.raycastTarget = false;
                overlayRt.SetAsLastSibling(); // drawn over the game's bar
                // The overlay starts hidden. UpdateEnhancedEffects shows it only while a stagger
                // is under way.
                overlayGo.SetActive(false);
                state.RecoveryOverlay = overlay;
                state.StaggerAnimator = state.Character != null ? CharacterAnimator(state.Character) : null;
            }
        }

        // The animator's own speed; while the game holds the animation back, the speed it resumes at,
        // with hold telling how much of that pause is still to come.
        private static float PlaySpeed(Character c, Animator a, out float hold)
        {
            hold = 0f;
            var speed = a.speed;
            // Speeds below SyncMinimumDelta are taken as a pause imposed by the game. In that case
            // the animation events supply the resume speed and the pause time left.
            if (speed >= SyncMinimumDelta) return speed;
            var events = CharacterAnimEvents(c);
            if (events != null)
            {
                hold = Mathf.Max(0f, PauseTimer(events));
                speed = PauseSpeed(events);
            }
            // Falls back to 1 when even the resume speed is too small, so callers that divide by
            // this speed never divide by zero or a tiny value.
            return speed >= SyncMinimumDelta ? speed : 1f;
        }

        // Twin of the real state, driven by hand: no root motion, so a standing enemy stays put.
        private static Animator Probe()
        {
            // A single probe is shared by all HUDs and created on first use. It is hidden, not
            // saved, and kept across scene loads.
            if (_probe == null)
            {
                var go = new GameObject("WireStaggerProbe");
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _probe = go.AddComponent<Animator>();
                _probe.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _probe.applyRootMotion = false;
                // Speed is held at zero between measurements. StaggerTimeLeft raises it only while
                // stepping and restores zero in its finally block.
                _probe.speed = 0f;
            }
            return _probe;
        }

        private static bool ProbeStaggering(Animator a)
        {
            // Mid-blend counts too: a boundary decided on the settled state alone ended the clip
            // while the blend-out was still showing it.
            if (a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).tagHash == StaggerTag) return true;
            return a.GetCurrentAnimatorStateInfo(0).tagHash == StaggerTag;
        }

        // Returns how long the stagger animation still runs (seconds, play speed already applied) by playing
        // out a rootless clone of the character's own clip with its parameters and speed copied over, and
        // measuring until the stagger tag leaves. -1 when the character is not on the tag after all.
        private static float StaggerTimeLeft(Character c, Animator real, out float elapsed, out float speed)
        {
            elapsed = 0f;
            speed = 1f;
            // -1 means no estimate. Restagger then schedules a new check one SyncInterval later.
            if (real == null || !real.isActiveAndEnabled || real.runtimeAnimatorController == null) return -1f;

            float hold;
            speed = PlaySpeed(c, real, out hold);
            var info = real.GetCurrentAnimatorStateInfo(0);
            var blending = real.IsInTransition(0);
            AnimatorStateInfo target;
            // When blending into a stagger state, the measurement targets the incoming state.
            // Elapsed is then taken from that state at the check further down.
            if (blending && real.GetNextAnimatorStateInfo(0).tagHash == StaggerTag) target = real.GetNextAnimatorStateInfo(0);
            else if (info.tagHash == StaggerTag)
            {
                // Elapsed is divided by play speed to give wall-clock seconds. A 2 s clip at
                // normalized time 0.5 and speed 0.5 has run for 2 s.
                elapsed = info.normalizedTime * info.length / speed;
                if (blending)
                {
                    // Blending back into whatever comes next: only the rest of the transition is left,
                    // over the transition's own length (seconds, or a fraction of this clip).
                    var trans = real.GetAnimatorTransitionInfo(0);
                    // Example: a normalized duration of 0.25 on a 2 s clip gives a 0.5 s window.
                    // At transition time 0.4 and speed 1, 0.3 s remain, plus any hold.
                    var window = trans.durationUnit == DurationUnit.Normalized ? trans.duration * info.length : trans.duration;
                    return hold + Mathf.Max(0f, (1f - trans.normalizedTime) * window / speed);
                }
                target = info;
            }
            else return -1f;
            if (elapsed <= 0f) elapsed = target.normalizedTime * target.length / speed;

            var probe = Probe();
            try
            {
                // The controller is assigned only when it differs, because reassigning it would
                // reset the probe's state.
                if (probe.runtimeAnimatorController != real.runtimeAnimatorController) probe.runtimeAnimatorController = real.runtimeAnimatorController;
                foreach (var p in real.parameters)
                {
                    switch (p.type)
                    {
                        case AnimatorControllerParameterType.Float: probe.SetFloat(p.nameHash, real.GetFloat(p.nameHash)); break;
                        case AnimatorControllerParameterType.Int: probe.SetInteger(p.nameHash, real.GetInteger(p.nameHash)); break;
                        case AnimatorControllerParameterType.Bool: probe.SetBool(p.nameHash, real.GetBool(p.nameHash)); break;
                        // The default branch covers triggers. They are cleared instead of copied,
                        // so the probe does not fire a transition the real animator already
                        // consumed.
                        default: probe.ResetTrigger(p.nameHash); break;
                    }
                }
                probe.speed = speed;
                probe.Play(target.fullPathHash, 0, target.normalizedTime);
                // A zero-length update applies Play and the copied parameters before the tag is
                // checked, without advancing time.
                probe.Update(0f);
                if (!ProbeStaggering(probe)) return -1f;
                var elapsedSim = 0f;
                // Steps the probe in ProbeStep increments for at most 8 simulated seconds. A
                // stagger that never ends reports the full 8 s plus hold.
                while (elapsedSim < 8f)
                {
                    probe.Update(ProbeStep);
                    elapsedSim += ProbeStep;
                    // The tag dropped somewhere inside the last step, so half a step is subtracted
                    // to estimate the midpoint.
                    if (!ProbeStaggering(probe)) return hold + elapsedSim - ProbeStep * 0.5f;
                }
                return hold + elapsedSim;
            }
            catch { return -1f; }
            finally { probe.speed = 0f; }
        }

        // Applies the configured plate tone on top of whatever background is shown, so opacity
        // sliders and the transparent mode both stay in charge of the backdrop's strength.
        private void UpdateBarBackground(EnemyUiState state)
        {
            // BkgApplied records the mode last applied. A negative value means the background
            // images have not been looked up yet.
            var mode = _transparentBackground.Value ? 1 : 0;
            if (state.BkgApplied == mode) return;
            if (state.BkgApplied < 0)
            {
                var hb = state.HealthRect != null ? state.HealthRect.Find("bkg") : null;
                var sb = state.StaggerRect != null ? state.StaggerRect.Find("bkg") : null;
                state.HealthBkg = hb != null ? hb.GetComponent<Image>() : null;
                state.StaggerBkg = sb != null ? sb.GetComponent<Image>() : null;
                // The original colors are captured once, so each mode change tints from the game's
                // color instead of compounding the previous tint.
                if (state.HealthBkg != null) state.HealthBkgOriginal = state.HealthBkg.color;
                if (state.StaggerBkg != null) state.StaggerBkgOriginal = state.StaggerBkg.color;
            }
            if (state.HealthBkg != null) state.HealthBkg.color = BarBackground(state.HealthBkgOriginal);
            if (state.StaggerBkg != null) state.StaggerBkg.color = BarBackground(state.StaggerBkgOriginal);
            state.BkgApplied = mode;
        }

        /// <summary>
        /// The background tint runs for every HUD kind. The stagger overlay runs only for enemy
        /// HUDs that have a character and an overlay.
        /// </summary>
        private void UpdateEnhancedEffects(EnemyUiState state, bool isEnemy)
        {
            if (state != null) UpdateBarBackground(state);
            if (state == null || state.Kind != HudKind.Enemy || state.Character == null) return;
            var overlay = state.RecoveryOverlay;
            if (overlay == null) return;

            var showing = isEnemy && _staggerBarEnabled.Value && _staggerRecoveryEnabled.Value && state.StaggerRoot != null && state.StaggerRoot.activeSelf
                && state.Character.IsStaggering();
            var now = Time.time;
            if (!showing)
            {
                // -1 marks that no stagger is being tracked, so the next visible stagger starts a
                // fresh measurement in Restagger.
                state.StaggerBegan = -1f;
            }
            else
            {
                // Lazy lookup: the bar can be shown from another path that never refreshes the state.
                if (state.StaggerAnimator == null) state.StaggerAnimator = CharacterAnimator(state.Character);
                var restart = state.StaggerBegan < 0f;
                // Re-check at most this often, and measure again when the play speed changed or the
                // expected end has passed.
                if (!restart && state.StaggerAnimator != null && now - state.StaggerChecked >= SyncInterval)
                {
                    float hold;
                    // The measurement is redone when the play speed drifts by more than 0.02 from
                    // the last measurement, or once the predicted end has passed.
                    restart = Mathf.Abs(PlaySpeed(state.Character, state.StaggerAnimator, out hold) - state.StaggerSpeed) > 0.02f || now >= state.StaggerEnd;
                }
                if (restart) Restagger(state, now);
            }
            if (overlay.gameObject.activeSelf != showing) overlay.gameObject.SetActive(showing);
            if (!showing) return;

            // The 0.05 s floor keeps the division finite. Example: began 10, end 12, now 11.5
            // gives fraction 0.75 and a fill of 0.25.
            var length = Mathf.Max(0.05f, state.StaggerEnd - state.StaggerBegan);
            var fraction = Mathf.Clamp01((now - state.StaggerBegan) / length);
            var bar = state.StaggerFast.m_bar;
            var rt = overlay.rectTransform;
            // The game's bar is copied each frame, so the overlay follows any change to its
            // position or size.
            rt.anchoredPosition = bar.anchoredPosition;
            rt.sizeDelta = bar.sizeDelta;
            overlay.fillAmount = 1f - fraction;
        }

        // Measures the character's current animation again from now: its speed and the clip's
        // remaining length. The start is kept while the same stagger goes on.
        private static void Restagger(EnemyUiState state, float now)
        {
            float remaining;
            float elapsed;
            float slowdown;
            remaining = StaggerTimeLeft(state.Character, state.StaggerAnimator, out elapsed, out slowdown);
            // The start is set only for a new stagger, backdated by the time already played. Later
            // re-measurements keep it and only move the end.
            if (state.StaggerBegan < 0f) state.StaggerBegan = now - elapsed;
            // Without an estimate, the end is set one SyncInterval ahead. That makes the now >=
            // StaggerEnd test in UpdateEnhancedEffects trigger the next attempt.
            state.StaggerEnd = now + (remaining >= 0f ? remaining : SyncInterval);
            state.StaggerSpeed = slowdown;
            state.StaggerChecked = now;
        }

        private static void DestroyEnhancedEffects(EnemyUiState state)
        {
            if (state == null) return;
            // Only the overlay is destroyed. The shared probe animator stays for other HUDs.
            if (state.RecoveryOverlay != null) UnityEngine.Object.Destroy(state.RecoveryOverlay.gameObject);
        }

        private void BindHitPredictionConfig(string section)
        {
            _order = 1000;
            _hitPredictions = this.Bind<bool>(section, "Hit predictions", false,
                "On the enemy you are looking at, show the part of its health bar that one hit with your weapon would take off, and how far it would push its stagger bar. Uses the typical hit by default (see Damage roll). Bare hands show nothing.",
                null, null, new[] { O2, "Hit predictions" });
            _predictionHighContrast = this.Bind<bool>(section, "High contrast", false,
                "Show the health prediction in the yellow of the bar's damage trail and the stagger prediction in the game's UI blue, instead of the quieter defaults (the health bar's own red at half brightness, and the gray trail of your own stamina bar).",
                null, null, Array.Empty<string>());
            _predictionAttack = this.Bind<string>(section, "Attack", PredictPrimary,
                "Which attack the predictions show when you are not attacking. While you do an attack, it always shows that one.",
                new AcceptableValueList<string>(PredictPrimary, PredictSecondary), null, new[] { O2, "Hit prediction attack" });
            _predictionRoll = this.Bind<string>(section, "Damage roll", RollTypical,
                "Every hit rolls its damage between a low and a high value, all equally likely. Typical hit shows the middle of that range; Weakest possible hit shows the bottom, so it never promises more than you deal.",
                new AcceptableValueList<string>(RollTypical, RollMinimum), null, Array.Empty<string>());
            // Every prediction setting change drops the cached base hit, so the next EnsureBaseHit
            // rebuilds it with the new choice.
            _predictionRoll.SettingChanged += (s, e) => InvalidatePredictions();
            _hitPredictions.SettingChanged += (s, e) => InvalidatePredictions();
            _predictionAttack.SettingChanged += (s, e) => InvalidatePredictions();
            _predictionHighContrast.SettingChanged += (s, e) => InvalidatePredictions();
        }

        internal void InvalidatePredictions()
        {
            // Clearing _baseValid forces EnsureBaseHit to recompute. The counter is raised so
            // anything keyed to the previous value can notice the change.
            _baseValid = false;
            _predictionVersion++;
        }

        internal void OnLocalAttackStarted(Humanoid who, bool secondary)
        {
            // _attackKind is 0 when idle, 1 for a primary attack and 2 for a secondary one. While
            // it is nonzero, it overrides the configured attack.
            _attackKind = secondary ? 2 : 1;
            _chainBonus = 1f;
            var attack = who != null ? CurrentAttack(who) : null;
            // The chain bonus applies only on the final level of a multi-level chain. With 3
            // levels, ChainLevel must return 2.
            if (attack != null && attack.m_attackChainLevels > 1 && ChainLevel(attack) == attack.m_attackChainLevels - 1 && attack.m_lastChainDamageMultiplier > 1f)
                _chainBonus = attack.m_lastChainDamageMultiplier;
            InvalidatePredictions();
        }

        internal void OnLocalAttackStopped()
        {
            if (_attackKind == 0) return;
            _attackKind = 0;
            _chainBonus = 1f;
            InvalidatePredictions();
        }

        private bool EnsureBaseHit(Player local)
        {
            // Returns the cached result while valid: true only when the stored hit deals positive
            // damage.
            if (_baseValid) return _baseDamage.GetTotalDamage() > 0f;
            // The cache is marked valid and zeroed first, so every early return leaves zero damage
            // cached until the next invalidation.
            _baseValid = true;
            _baseDamage = new HitData.DamageTypes();
            _baseStaggerMultiplier = 1f;
            _baseBackstab = 1f;
            if ((UnityEngine.Object)local == (UnityEngine.Object)null || local.IsDead()) return false;
            var weapon = local.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) return false;
            var unarmed = UnarmedWeapon(local);
            // Bare hands predict nothing.
            if (unarmed != null && weapon == unarmed.m_itemData) return false;
            // The secondary attack is used only if the weapon has one; otherwise the primary
            // attack is used.
            var attack = (_attackKind != 0 ? _attackKind == 2 : _predictionAttack.Value == PredictSecondary) && weapon.HaveSecondaryAttack()
                ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
            if (attack == null) return false;

            var hit = _scratchHit;
            hit.m_damage = weapon.GetDamage();
            if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
            {
                var ammo = local.GetAmmoItem();
                var inv = local.GetInventory();
                // The equipped ammo is used only while it is still in the inventory and matches
                // the weapon's type. Otherwise any ammo of that type is looked up, and having none
                // means no prediction.
                if (ammo == null || inv == null || !inv.ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)
                    ammo = inv != null ? inv.GetAmmoItem(weapon.m_shared.m_ammoType, null) : null;
                if (ammo == null) return false;
                hit.m_damage.Add(ammo.GetDamage(), 1);
            }

            var skill = local.GetSkillFactor(weapon.m_shared.m_skillType);
            // The skill factor maps 0 to 0.4 and 1 to 1.0, and the roll spans 0.15 either side,
            // clamped to 0..1. Skill 0.5 gives a range of 0.55 to 0.85: typical 0.7, weakest 0.55.
            var factor = Mathf.Lerp(0.4f, 1f, skill);
            var lo = Mathf.Clamp01(factor - 0.15f);
            var hi = Mathf.Clamp01(factor + 0.15f);
            var roll = _predictionRoll.Value == RollMinimum ? lo : (lo + hi) * 0.5f;
            hit.m_damage.Modify(attack.m_damageMultiplier);
            hit.m_damage.Modify(roll);
            // Each level above the first adds 50%.
            hit.m_damage.Modify(1f + Mathf.Max(0, local.GetLevel() - 1) * 0.5f);
            if (attack.m_damageMultiplierPerMissingHP > 0f)
                hit.m_damage.Modify(1f + (local.GetMaxHealth() - local.GetHealth()) * attack.m_damageMultiplierPerMissingHP);
            if (attack.m_damageMultiplierByTotalHealthMissing > 0f)
                hit.m_damage.Modify(1f + (1f - local.GetHealthPercentage()) * attack.m_damageMultiplierByTotalHealthMissing);
            // The chain bonus only applies while an attack is actually under way.
            if (_attackKind != 0 && _chainBonus > 1f) hit.m_damage.Modify(_chainBonus);
            hit.m_staggerMultiplier = attack.m_staggerMultiplier;
            hit.m_skill = weapon.m_shared.m_skillType;
            var protected_ = hit;
            // The player's status effects may adjust the damage and stagger multiplier before they
            // are cached.
            local.GetSEMan().ModifyAttack(weapon.m_shared.m_skillType, ref protected_);
            _baseDamage = protected_.m_damage;
            _baseStaggerMultiplier = protected_.m_staggerMultiplier;
            _baseBackstab = weapon.m_shared.m_backstabBonus;
            return _baseDamage.GetTotalDamage() > 0f;
        }

        private bool WouldBackstab(Character target)
        {
            // A backstab is only predicted for weapons with a bonus above 1, against targets whose
            // AI exists and is not alerted. Characters without a BaseAI never qualify.
            if (_baseBackstab <= 1f) return false;
            var targetAi = target.GetBaseAI();
            return targetAi != null && !targetAi.IsAlerted();
        }

        // Hit order on the target's side: backstab, 2x on a staggered non-player, resistance,
        // world-level armor, difficulty scaling, and the global player damage rate.
        private bool PredictHit(Character target, bool staggering, out float damage, out float stagger)
        {
            damage = 0f;
            stagger = 0f;
            // Reuses the shared scratch hit, so the result must be read before another prediction
            // or EnsureBaseHit runs.
            var hit = _scratchHit;
            hit.m_damage = _baseDamage;
            hit.m_staggerMultiplier = _baseStaggerMultiplier;
            if (WouldBackstab(target)) hit.ApplyModifier(_baseBackstab);
            if (staggering && !target.IsPlayer()) hit.ApplyModifier(2f);
            HitData.DamageModifier _;
            hit.ApplyResistance(target.GetDamageModifiers(null), out _);
            // World-level armor applies only above world level 0 and when a Game instance exists.
            if (Game.m_worldLevel > 0 && Game.instance != null) hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
            if (Game.instance != null) hit.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(target.transform.position));
            hit.ApplyModifier(Game.m_playerDamageRate);
            damage = hit.m_damage.GetTotalDamage();
            // Stagger comes back as a fraction of the target's stagger capacity, which is max
            // health times m_staggerDamageFactor. At 200 health and factor 0.5, 30 stagger damage
            // at multiplier 1 gives 0.3. A zero factor gives no stagger prediction.
            var maximum = target.GetMaxHealth() * target.m_staggerDamageFactor;
            if (target.m_staggerDamageFactor > 0f && maximum > 0f) stagger = hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier / maximum;
            return damage > 0f;
        }
    }
}
