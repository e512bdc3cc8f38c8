using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework
{
	public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
	{
		private static Sprite EffectIcon(int hash)
		{
			if (EffectIcons.TryGetValue(hash, out Sprite icon)) return icon;
			var se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(hash) : null;
			icon = se != null ? se.m_icon : null;
			// Only hits are cached. A hash that ObjectDB can't resolve yet is looked up again on
			// the next call.
			if (se != null) EffectIcons[hash] = icon;
			return icon;
		}

		private void ShareOtherEffects(Character c, ZDO zdo, StatusEffect leaving, StatusEffect starting = null)
		{
			if (c is Player player) { RebuildPlayerEffects(player, zdo, leaving, starting); return; }
			// the four effects with the lowest priority values, kept sorted ascending by insertion
			int n = 0;
			var seMan = c.GetSEMan();
			if (seMan != null)
			{
				foreach (var status in seMan.GetStatusEffects())
				{
					// The leaving effect is still on the list while it is being removed, so it is
					// skipped by reference here.
					if (status == null || status == leaving || !CountsAsOther(status, c)) continue;
					int hash = status.NameHash();
					bool dup = false;
					for (int j = 0; j < n; j++)
						if (_otherWork[j] == hash) { dup = true; break; }
					if (dup) continue;
					int pri = OtherPriority(status, c), slot = n;
					while (slot > 0 && _otherPrio[slot - 1] > pri) slot--;
					// The shift stops at index 3, so when four are already kept the last one falls
					// off to make room. With priorities 1, 3, 5, 7 kept, a new 4 lands in slot 2
					// and 7 is dropped.
					if (slot >= MaxOtherEffects) continue; // less important than all four kept
					for (int j = Mathf.Min(n, MaxOtherEffects - 1); j > slot; j--)
					{ _otherWork[j] = _otherWork[j - 1]; _otherPrio[j] = _otherPrio[j - 1]; }
					_otherWork[slot] = hash; _otherPrio[slot] = pri;
					if (n < MaxOtherEffects) n++;
				}
			}
			// about to be added: it counts even though it isn't on the list yet
			if (starting != null && starting != leaving && CountsAsOther(starting, c) && n < MaxOtherEffects)
			{
				int hash = starting.NameHash();
				bool dup = false;
				for (int j = 0; j < n; j++)
					if (_otherWork[j] == hash) { dup = true; break; }
				// This only runs while fewer than four are kept, so a starting effect never
				// displaces one already chosen.
				if (!dup) _otherWork[n++] = hash; // appended, never outranks one the list already has
			}
			for (int i = 0; i < MaxOtherEffects; i++)
			{
				SetSharedInt(zdo, OtherKeys[i], i < n ? _otherWork[i] : 0);
				// 0 is what clears a stale slot when the target has fewer effects now
			}
		}

		private void UpdateOtherEffects(EnemyUiState state, ZDO zdo, uint revision)
		{
			var ui = state.Effects;
			if (!_otherEffects.Value || (state.Kind == HudKind.Player && !_playerEffects.Value))
			{
				if (ui != null && ui.Root != null && ui.Root.gameObject.activeSelf) ui.Root.gameObject.SetActive(false);
				// These values force a full redo of lookups and geometry on the first pass after
				// the option is turned back on.
				if (ui != null) { ui.Revision = uint.MaxValue; ui.Layout = -1; }
				return;
			}
			if (ui == null) { ui = state.Effects = new EffectUi(); }
			// unchanged since the last frame, no point redoing the lookups
			if (ui.Revision == revision && ui.Layout == _layoutVersion) return;
			ui.Revision = revision;
			// geometry only has to be redone when the ids or the layout actually changed
			bool same = ui.Layout == _layoutVersion;
			bool any = false;
			for (int i = 0; i < MaxOtherEffects; i++)
			{
				int hash = GetSharedInt(zdo, OtherKeys[i]);
				if (hash != 0) any = true;
				if (ui.Hashes[i] != hash) { ui.Hashes[i] = hash; same = false; }
			}
			// Nothing changed and the widget exists, or nothing to show yet: no work this frame.
			if (same && (ui.Root != null || !any)) return;
			ui.Layout = _layoutVersion;
			if (ui.Root == null)
			{
				if (!any) return; // nothing to show, don't even create the widget
				var go = new GameObject("WireOtherEffects", typeof(RectTransform));
				ui.Root = (RectTransform)go.transform;
				ui.Root.SetParent(state.Gui.transform, false);
				// centred pivot, positioned at the health bar's right edge below
				ui.Root.anchorMin = ui.Root.anchorMax = ui.Root.pivot = new Vector2(0.5f, 0.5f);
				ui.Root.sizeDelta = Vector2.zero;
			}
			// only touch SetActive on an actual state change: it still dirties the enclosing canvas
			if (ui.Root.gameObject.activeSelf != any) ui.Root.gameObject.SetActive(any);
			if (!any) return;
			// Effect icons
			var healthRect = state.HealthRect;
			// Converted through world space because the root's parent is the HUD root, not the
			// health bar.
			ui.Root.position = healthRect.TransformPoint(new Vector3(healthRect.rect.xMax, healthRect.rect.center.y, 0f));
			// icon height follows the star, if there is one
			var star = StarRect(state);
			float icon = star != null ? star.rect.height : 15f;
			// Boss icons are at least 1.6 times the health bar's height.
			if (state.Kind == HudKind.Boss) icon = Mathf.Max(icon, healthRect.rect.height * 1.6f);
			float step = icon + 2f; // 2px gap between icons
			int x = 0;
			for (int i = 0; i < MaxOtherEffects; i++)
			{
				int hash = GetSharedInt(zdo, OtherKeys[i]);
				var sprite = hash != 0 ? EffectIcon(hash) : null;
				var img = ui.Icons[i];
				// created lazily
				if (sprite != null && img == null)
				{
					var go = new GameObject("Effect", typeof(RectTransform), typeof(Image));
					go.transform.SetParent(ui.Root, false);
					img = ui.Icons[i] = go.GetComponent<Image>();
					img.raycastTarget = false;
					img.preserveAspect = true;
					// centred anchors and pivot, sized explicitly below
					img.rectTransform.pivot = img.rectTransform.anchorMin = img.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
				}
				if (img == null) continue;
				bool on = sprite != null;
				if (img.gameObject.activeSelf != on) img.gameObject.SetActive(on);
				if (!on) continue;
				img.sprite = sprite; // set on the second pass too: enabling alone keeps the old sprite
				img.rectTransform.sizeDelta = new Vector2(icon, icon);
				// The pivot is centred, hence the half icon. x counts only shown icons, so empty
				// slots leave no gap. With icon 15 the centres are at 10.5, 27.5, 44.5.
				img.rectTransform.anchoredPosition = new Vector2(3f + icon * 0.5f + x * step, 0f);
				x++;
			}
		}

		private static float PlaySpeed(Character c, Animator a, out float hold)
		{
			hold = 0f;
			float speed = a.speed;
			if (speed >= 0.01f) return speed;
			// the animator is paused: fall back to the character's pause timer and speed
			var anim = CharacterAnimEvents(c);
			if (anim != null)
			{
				hold = Mathf.Max(0f, PauseTimer(anim));
				speed = PauseSpeed(anim);
			}
			// Falls back to 1 so callers can divide by the result. StaggerTimeLeft and the rescale
			// in UpdateEnhancedEffects both do.
			return speed >= 0.01f ? speed : 1f;
		}

		// a hidden animator clone used to forecast how long a stagger still lasts
		private static Animator Probe()
		{
			if (_probe == null)
			{
				var host = new GameObject("WireStaggerProbe");
				host.hideFlags = HideFlags.HideAndDontSave;
				UnityEngine.Object.DontDestroyOnLoad(host);
				_probe = host.AddComponent<Animator>();
				// always animates, whether or not it is visible
				_probe.cullingMode = AnimatorCullingMode.AlwaysAnimate;
				_probe.applyRootMotion = false;
				// The probe must stay at speed 0 between forecasts, so it never advances on its
				// own.
				_probe.speed = 0f; // started instead by the caller, once its parameters are at the target's
			}
			return _probe;
		}

		// Layer 0 only
		private static bool ProbeStaggering(Animator a)
		{
			// A transition into the stagger state already counts as staggering.
			if (a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).tagHash == StaggerTag) return true;
			return a.GetCurrentAnimatorStateInfo(0).tagHash == StaggerTag;
		}

		// seconds the target's stagger still has under current play speeds, elapsed meaning how long it
		// has been under this stagger: -1 when the animator can't be read this frame. speed is the
		// character's current play speed (see PlaySpeed).
		private static float StaggerTimeLeft(Character c, Animator real, out float elapsed, out float speed)
		{
			elapsed = 0f;
			speed = 1f;
			if (real == null || !real.isActiveAndEnabled || real.runtimeAnimatorController == null) return -1f;
			speed = PlaySpeed(c, real, out float hold);
			var now = real.GetCurrentAnimatorStateInfo(0);
			bool transition = real.IsInTransition(0);
			AnimatorStateInfo target;
			if (transition && real.GetNextAnimatorStateInfo(0).tagHash == StaggerTag) target = real.GetNextAnimatorStateInfo(0);
			else if (now.tagHash == StaggerTag)
			{
				// Example: normalizedTime 0.5 of a 1.2s clip at speed 1 gives 0.6s elapsed.
				elapsed = now.normalizedTime * now.length / speed;
				if (transition)
				{
					var transitionInfo = real.GetAnimatorTransitionInfo(0);
					// A fixed duration is in seconds. Otherwise it is a fraction of the current
					// state's length.
					float span = transitionInfo.durationUnit == DurationUnit.Fixed ? transitionInfo.duration : transitionInfo.duration * now.length;
					// Leaving the stagger through a transition, the time left is the rest of that
					// transition, plus any pause hold.
					return hold + Mathf.Max(0f, (1f - transitionInfo.normalizedTime) * span / speed);
				}
				target = now;
			}
			else return -1f;
			// Elapsed is still zero only when the stagger was found as the next state, so it is
			// taken from the entry time.
			if (elapsed <= 0f) elapsed = target.normalizedTime * target.length / speed; // entry time
			var a = Probe();
			// Whatever path returns, finally sets the probe back to speed 0, so it never advances
			// between forecasts.
			try
			{
				if (a.runtimeAnimatorController != real.runtimeAnimatorController)
					a.runtimeAnimatorController = real.runtimeAnimatorController;
				foreach (var param in real.parameters)
					switch (param.type)
					{
						case AnimatorControllerParameterType.Float: a.SetFloat(param.nameHash, real.GetFloat(param.nameHash)); break;
						case AnimatorControllerParameterType.Int: a.SetInteger(param.nameHash, real.GetInteger(param.nameHash)); break;
						case AnimatorControllerParameterType.Bool: a.SetBool(param.nameHash, real.GetBool(param.nameHash)); break;
						// This case covers triggers. Resetting them keeps one left set by an
						// earlier forecast from firing on this clone.
						default: a.ResetTrigger(param.nameHash); break;
					}
				a.speed = speed;
				a.Play(target.fullPathHash, 0, target.normalizedTime);
				// A zero-length update applies the Play before the stagger check, without moving
				// time on.
				a.Update(0f);
				if (!ProbeStaggering(a)) return -1f;
				float t = 0f;
				// Simulation is capped at 8 seconds. A stagger still running then returns hold + 8
				// as a lower bound.
				while (t < ProbeLimit)
				{
					// one step per 60Hz render frame
					a.Update(ProbeStep);
					t += ProbeStep;
					// The exit happened somewhere inside the last step, so half a frame is taken
					// off. Exiting on the step that brings t to 0.5 returns hold + 0.4917.
					if (!ProbeStaggering(a)) return hold + t - 0.5f * ProbeStep;
				}
				return hold + t;
			}
			catch { return -1f; }
			finally { a.speed = 0f; }
		}

		private void UpdateBarBackground(EnemyUiState state)
		{
			int apply = _transparentBackground.Value ? 1 : 0;
			if (state.BkgApplied == apply) return;
			// On the first call the original colours are captured once. Each setting is then
			// derived from them, never from an already changed colour.
			if (state.BkgApplied < 0)
			{
				var healthBkg = state.HealthRect != null ? state.HealthRect.Find("bkg") : null;
				var staggerBkg = state.StaggerRect != null ? state.StaggerRect.Find("bkg") : null;
				state.HealthBkg = healthBkg != null ? healthBkg.GetComponent<Image>() : null;
				state.StaggerBkg = staggerBkg != null ? staggerBkg.GetComponent<Image>() : null;
				if (state.HealthBkg != null) state.HealthBkgOriginal = state.HealthBkg.color;
				if (state.StaggerBkg != null) state.StaggerBkgOriginal = state.StaggerBkg.color;
			}
			if (state.HealthBkg != null) state.HealthBkg.color = BarBackground(state.HealthBkgOriginal);
			if (state.StaggerBkg != null) state.StaggerBkg.color = BarBackground(state.StaggerBkgOriginal);
			state.BkgApplied = apply;
		}

		// drains the overlay on the stagger bar for as long as the target's stagger animation still runs
		private void UpdateEnhancedEffects(EnemyUiState state, bool isEnemy)
		{
			if (state != null) UpdateBarBackground(state);
			if (state == null || state.Kind != HudKind.Enemy || state.Character == null) return;
			var overlay = state.RecoveryOverlay;
			if (overlay == null) return;
			bool show = isEnemy && _staggerBarEnabled.Value && _staggerRecoveryEnabled.Value
				&& state.StaggerRoot != null && state.StaggerRoot.activeSelf && state.Character.IsStaggering();
			float now = Time.time;
			// -1 marks no stagger, so the next one starts over through Restagger.
			if (!show) state.StaggerBegan = -1f;
			else
			{
				if (state.StaggerAnimator == null) state.StaggerAnimator = CharacterAnimator(state.Character);
				if (state.StaggerBegan < 0f)
					Restagger(state, now);
				// the play speed can change mid stagger: checked every 100ms at most
				else if (state.StaggerAnimator != null && now - state.StaggerChecked >= 0.1f)
				{
					state.StaggerChecked = now;
					float current = PlaySpeed(state.Character, state.StaggerAnimator, out _);
					// Changes of 0.02 or less are ignored, and so is a near-zero new speed, which
					// would blow up the rescale below.
					if (Mathf.Abs(current - state.StaggerSpeed) > 0.02f && current > 0.01f)
					{
						// rescale what is left to the new speed
						float remaining = Mathf.Max(0f, state.StaggerEnd - now) * state.StaggerSpeed / current;
						state.StaggerEnd = now + remaining;
						state.StaggerSpeed = current;
					}
					// still staggering past the forecast end: extend it a little
					else if (now >= state.StaggerEnd)
					{
						state.StaggerEnd = now + 0.1f;
					}
				}
			}
			overlay.gameObject.SetActive(show);
			if (!show) return;
			// The 0.05s floor keeps the divisor away from zero when the forecast end is at or
			// before the start.
			float duration = Mathf.Max(0.05f, state.StaggerEnd - state.StaggerBegan);
			float t = Mathf.Clamp01((now - state.StaggerBegan) / duration);
			var bar = state.StaggerFast.m_bar;
			var rect = overlay.rectTransform;
			// Copied every frame so the overlay keeps matching the bar's current position and
			// size.
			rect.anchoredPosition = bar.anchoredPosition;
			rect.sizeDelta = bar.sizeDelta;
			overlay.fillAmount = 1f - t; // what is still to drain
		}

		private static void Restagger(EnemyUiState state, float now)
		{
			float left = StaggerTimeLeft(state.Character, state.StaggerAnimator, out float elapsed, out float speed);
			// The start is back-dated by the elapsed time, so a stagger already underway when
			// first seen shows partly drained.
			if (state.StaggerBegan < 0f) state.StaggerBegan = now - elapsed;
			// When the animator can't be read, only 0.1 s is assumed. The 100ms checks
			// extend it while the stagger lasts.
			state.StaggerEnd = now + (left >= 0f ? left : 0.1f);
			state.StaggerSpeed = speed;
			state.StaggerChecked = now;
		}

		private static void DestroyEnhancedEffects(EnemyUiState state)
		{
			if (state == null) return;
			if (state.RecoveryOverlay != null) UnityEngine.Object.Destroy(state.RecoveryOverlay.gameObject);
		}

		private void SetupEnhancedEffects(EnemyUiState state)
		{
			if (state == null || state.Kind != HudKind.Enemy) return;
			if (state.StaggerFast == null || state.StaggerFast.m_bar == null) return;
			var stagger = state.StaggerFast.m_bar;
			var bar = stagger.GetComponent<Image>();
			var overlay = new GameObject("WireStaggerRecovery", typeof(RectTransform), typeof(Image));
			var orect = overlay.GetComponent<RectTransform>();
			orect.SetParent(stagger.parent, false);
			orect.anchorMin = stagger.anchorMin; orect.anchorMax = stagger.anchorMax;
			orect.pivot = stagger.pivot;
			orect.anchoredPosition = stagger.anchoredPosition;
			orect.sizeDelta = stagger.sizeDelta;
			var fill = overlay.GetComponent<Image>();
			if (bar != null)
			{
				fill.sprite = bar.sprite;
				fill.material = bar.material;
				fill.preserveAspect = bar.preserveAspect;
			}
			fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Horizontal; fill.fillOrigin = 0;
			fill.fillAmount = 1f;
			fill.color = new Color32(255, 243, 75, 255);
			fill.raycastTarget = false;
			orect.SetAsLastSibling(); // the fill on top of the background
			// Hidden until UpdateEnhancedEffects shows it during a stagger.
			overlay.SetActive(false);
			state.RecoveryOverlay = fill;
			state.StaggerAnimator = state.Character != null ? CharacterAnimator(state.Character) : null;
		}

		private void BindHitPredictionConfig(string section)
		{
			_order = 1000;
			_hitPredictions = Bind(section, "Hit predictions", false,
				"On the enemy you are looking at, show the part of its health bar that one hit with your weapon " +
				"would take off, and how far it would push its stagger bar. Uses the typical hit by default (see " +
				"Damage roll). Bare hands show nothing.",
				null, null, EnemyBarsLayoutEnemyBars, "Hit predictions");
			_predictionHighContrast = Bind(section, "High contrast", false,
				"Show the health prediction in the yellow of the bar's damage trail and the stagger prediction in the game's UI " +
				"blue, instead of the quieter defaults (the health bar's own red at half brightness, and the gray trail of " +
				"your own stamina bar).",
				null, null);
			_predictionAttack = Bind(section, "Attack", PredictPrimary,
				"Which attack the predictions show when you are not attacking. While you do an attack, it always shows that one.",
				new AcceptableValueList<string>(PredictPrimary, PredictSecondary), null, EnemyBarsLayoutEnemyBars, "Hit prediction attack");
			_predictionRoll = Bind(section, "Damage roll", RollTypical,
				"Every hit rolls its damage between a low and a high value, all equally likely. Typical hit shows the middle " +
				"of that range; Weakest possible hit shows the bottom, so it never promises more than you deal.",
				new AcceptableValueList<string>(RollTypical, RollMinimum), null);
			// Every setting here feeds the cached base hit, so any change discards it.
			_predictionRoll.SettingChanged += (s, e) => InvalidatePredictions();
			_hitPredictions.SettingChanged += (s, e) => InvalidatePredictions();
			_predictionAttack.SettingChanged += (s, e) => InvalidatePredictions();
			_predictionHighContrast.SettingChanged += (s, e) => InvalidatePredictions();
		}

		internal void InvalidatePredictions()
		{
			_baseValid = false;
			_predictionVersion++;
		}

		internal void OnLocalAttackStarted(Humanoid who, bool secondary)
		{
			// 1 is primary, 2 is secondary, 0 is not attacking.
			_attackKind = secondary ? 2 : 1;
			_chainBonus = 1f;
			// the last hit of a chain gets the attack's last-chain damage multiplier
			var attack = who != null ? CurrentAttack(who) : null;
			// This only applies on the final level of a chain, and only when the multiplier raises
			// damage.
			if (attack != null && attack.m_attackChainLevels > 1
				&& ChainLevel(attack) == attack.m_attackChainLevels - 1 && attack.m_lastChainDamageMultiplier > 1f)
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

		// everything a hit's prediction needs that does not depend on the target: the weapon's damage
		// with the skill roll, the attack's multipliers and the player's own status effects, plus its
		// stagger multiplier and backstab bonus. Cached until the predictions are invalidated.
		private bool EnsureBaseHit(Player local)
		{
			// Failed builds leave the zeroed damage set below, so until invalidated they keep
			// returning false without redoing the work.
			if (_baseValid) return _baseDamage.GetTotalDamage() > 0f;
			_baseValid = true;
			_baseDamage = default(HitData.DamageTypes);
			_baseStaggerMultiplier = 1f;
			_baseBackstab = 1f;
			if (local == null || local.IsDead()) return false;
			var weapon = local.GetCurrentWeapon();
			if (weapon == null || weapon.m_shared == null) return false;
			if (BareHands(local, weapon)) return false;
			// the attack being done, or the one the setting picks while not attacking
			var attack = (_attackKind != 0 ? _attackKind == 2 : _predictionAttack.Value == PredictSecondary) && weapon.HaveSecondaryAttack()
				? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
			if (attack == null) return false;
			var hit = _scratchHit;
			hit.m_damage = weapon.GetDamage();
			// ammo adds its own damage: the equipped ammo, or the first matching one in the inventory
			if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
			{
				var ammo = local.GetAmmoItem();
				var inventory = local.GetInventory();
				if (ammo == null || inventory == null || !inventory.ContainsItem(ammo) || ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType)
					ammo = inventory != null ? inventory.GetAmmoItem(weapon.m_shared.m_ammoType, null) : null;
				if (ammo == null) return false;
				hit.m_damage.Add(ammo.GetDamage(), 1);
			}
			// the skill roll, either its bottom or the middle of its range
			float skill = local.GetSkillFactor(weapon.m_shared.m_skillType);
			// Example: skill 0.5 gives a 0.7 centre and a 0.55 to 0.85 range, so typical 0.7 and
			// minimum 0.55. At skill 1 the top clamps to 1, so typical is 0.925.
			float skillRoll = Mathf.Lerp(0.4f, 1f, skill);
			float rollMin = Mathf.Clamp01(skillRoll - 0.15f), rollMax = Mathf.Clamp01(skillRoll + 0.15f);
			float roll = _predictionRoll.Value == RollMinimum ? rollMin : (rollMin + rollMax) * 0.5f;
			hit.m_damage.Modify(attack.m_damageMultiplier);
			hit.m_damage.Modify(roll);
			// Level 1 gives 1, level 3 gives 2.
			hit.m_damage.Modify(1f + Mathf.Max(0, local.GetLevel() - 1) * 0.5f);
			if (attack.m_damageMultiplierPerMissingHP > 0f)
				hit.m_damage.Modify(1f + (local.GetMaxHealth() - local.GetHealth()) * attack.m_damageMultiplierPerMissingHP);
			if (attack.m_damageMultiplierByTotalHealthMissing > 0f)
				hit.m_damage.Modify(1f + (1f - local.GetHealthPercentage()) * attack.m_damageMultiplierByTotalHealthMissing);
			// The chain bonus is counted only while an attack is in progress.
			if (_attackKind != 0 && _chainBonus > 1f) hit.m_damage.Modify(_chainBonus);
			hit.m_staggerMultiplier = attack.m_staggerMultiplier;
			hit.m_skill = weapon.m_shared.m_skillType;
			local.GetSEMan().ModifyAttack(weapon.m_shared.m_skillType, ref hit);
			_baseDamage = hit.m_damage;
			_baseStaggerMultiplier = hit.m_staggerMultiplier;
			_baseBackstab = weapon.m_shared.m_backstabBonus;
			return _baseDamage.GetTotalDamage() > 0f;
		}

		// the backstab bonus applies while the target's AI isn't alerted
		private bool WouldBackstab(Character target)
		{
			// A bonus of 1 or less would not change damage.
			if (_baseBackstab <= 1f) return false;
			var ai = target.GetBaseAI();
			return ai != null && !ai.IsAlerted();
		}

		// a hit of the cached base damage against this target right now: backstab bonus, a staggered
		// target's double, the target's resistances, the world level armor, the difficulty scale and
		// the player damage rate. Returns whether it dealt anything.
		private bool PredictHit(Character target, bool staggering, out float damage, out float stagger)
		{
			damage = 0f;
			stagger = 0f;
			var hit = _scratchHit; // reused every call
			hit.m_damage = _baseDamage;
			hit.m_staggerMultiplier = _baseStaggerMultiplier;
			if (WouldBackstab(target))
				hit.ApplyModifier(_baseBackstab);
			if (staggering && !target.IsPlayer())
				hit.ApplyModifier(2f);
			hit.ApplyResistance(target.GetDamageModifiers(null), out _);
			if (Game.m_worldLevel > 0 && Game.instance)
				hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
			if (Game.instance)
				hit.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(target.transform.position));
			hit.ApplyModifier(Game.m_playerDamageRate);
			damage = hit.m_damage.GetTotalDamage();
			// how far one hit pushes the stagger bar, as a fraction of its maximum
			float maxStagger = target.GetMaxHealth() * target.m_staggerDamageFactor;
			if (target.m_staggerDamageFactor > 0f && maxStagger > 0f)
				stagger = hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier / maxStagger;
			return damage > 0f;
		}
	}
}
