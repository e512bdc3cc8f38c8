/*
 * Decides when an enemy nameplate is forced on screen after the local player damages or parries
 * that enemy, and where it is placed. It also drives the health-bar flash after critical hits and
 * the flashing of weakness icons when typed damage lands, relaying both through routed RPCs when
 * sync is on. Per-character HealthSample entries in _healthSamples hold the reveal windows, with
 * _pendingHits listing hits still waiting for a seen health drop. A separate pair of bit masks
 * tracks which damage kinds the current weapon and ammo deal, so weakness icons can be limited to
 * or highlighted for those kinds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Gate used by the reveal and critical-flash paths: true for a live character that is not
        /// a player or boss and has m_hideHud unset.
        /// </summary>
        private static bool IsOrdinaryEnemy(Character c)
        {
            return c != null && !c.IsDead() && !c.IsPlayer() && !c.IsBoss() && !c.m_hideHud;
        }

        /// <summary>
        /// Matches the local player either by the attacker ZDOID stored in the hit or by the
        /// resolved attacker object, so one of the two is enough.
        /// </summary>
        private static bool IsLocalPlayerHit(HitData hit)
        {
            Player local = Player.m_localPlayer;
            return hit != null && local != null && (hit.m_attacker.Equals(local.GetZDOID()) || hit.GetAttacker() == local);
        }

        /// <summary>
        /// Arms a reveal for a hit the local player makes on an ordinary enemy. Hits from others,
        /// disabled option, and hits with zero or negative total damage are ignored. The current
        /// health is stored as the baseline that later readings are compared against.
        /// </summary>
        private void NoteOutgoingLocalHit(Character target, HitData hit)
        {
            if (_showOnDamage == null || !_showOnDamage.Value || !IsOrdinaryEnemy(target) || hit == null || !IsLocalPlayerHit(hit) || hit.GetTotalDamage() <= 0f) { return; }

            float now = Time.unscaledTime;
            // Expired entries are dropped before a new one may be added, keeping the dictionary
            // bounded.
            PruneSamples(now);
            HealthSample sample;
            if (!_healthSamples.TryGetValue(target, out sample))
            {
                sample = new HealthSample();
                _healthSamples[target] = sample;
            }
            sample.LastHp = Mathf.Max(0f, target.GetHealth());
            sample.SeenAt = now;
            // A hit only arms a 4 second window. The reveal happens later in
            // SampleHealthForVisibility or RecordDamage, and only if health is seen to drop by
            // more than 0.01.
            sample.PendingLocalHitUntil = now + 4f;
            // The pending list is a List, so the membership check keeps a target from being queued
            // twice for repeated hits.
            if (!_pendingHits.Contains(target)) { _pendingHits.Add(target); }
        }

        /// <summary>
        /// Polls each pending target for a health drop against its stored baseline. Walking the
        /// list backwards lets RemoveAt run without skipping entries.
        /// </summary>
        private void SampleHealthForVisibility()
        {
            if (_pendingHits.Count == 0) { return; }
            float now = Time.unscaledTime;
            for (int i = _pendingHits.Count - 1; i >= 0; i--)
            {
                Character character = _pendingHits[i];
                HealthSample sample;
                // Entries are dropped when the character is gone, dead or otherwise no longer
                // ordinary, has no sample, or its armed window has passed.
                if (character == null || !IsOrdinaryEnemy(character) || !_healthSamples.TryGetValue(character, out sample) || now > sample.PendingLocalHitUntil) { _pendingHits.RemoveAt(i); continue; }
                float currentHp = Mathf.Max(0f, character.GetHealth());
                // Example: baseline 100 and current 99.5 is a 0.5 drop, so the nameplate is
                // revealed; current 100 keeps waiting until the window ends. A reading of 0 never
                // reveals, so killing blows do not pop up a plate.
                if (currentHp > 0f && sample.LastHp - currentHp > 0.01f)
                {
                    RememberTrailBeforeHit(sample, character, sample.LastHp, currentHp, now);
                    // -999 disarms the pending window, which also lets PruneSamples treat it as
                    // expired.
                    sample.PendingLocalHitUntil = -999f;
                    sample.ShowUntil = now + DamageShowSeconds;
                    sample.LastHp = currentHp;
                    NoteReveal(character);
                    sample.SeenAt = now;
                    _pendingHits.RemoveAt(i);
                    // The flag limits this log line to the first confirmed reveal.
                    if (!_reportedHitReveal) { Logger.LogInfo("Visibility: local-player hit confirmed; 3s reveal active."); _reportedHitReveal = true; }
                }
            }
        }

        /// <summary>
        /// An entry is stale when its character compares equal to null (destroyed Unity objects do
        /// too) or when the damage, parry and pending windows have all passed.
        /// </summary>
        private void PruneSamples(float now)
        {
            if (_healthSamples.Count == 0) { return; }
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated. _staleCharacters is also reused by ShowCriticalHit.
            _staleCharacters.Clear();
            foreach (KeyValuePair<Character, HealthSample> pair in _healthSamples)
            {
                HealthSample sample = pair.Value;
                if (pair.Key == null || (now >= sample.ShowUntil && now >= sample.ParryUntil && now > sample.PendingLocalHitUntil)) { _staleCharacters.Add(pair.Key); }
            }
            foreach (Character character in _staleCharacters) { _healthSamples.Remove(character); }
        }

        /// <summary>
        /// Turning the option off empties the pending list and closes every damage window at once;
        /// parry windows are left running. Turning it on changes nothing here.
        /// </summary>
        private void OnShowOnDamageChanged()
        {
            if (_showOnDamage.Value) { return; }
            _pendingHits.Clear();
            foreach (KeyValuePair<Character, HealthSample> pair in _healthSamples)
            {
                pair.Value.ShowUntil = 0f;
                pair.Value.PendingLocalHitUntil = -999f;
            }
        }

        /// <summary>
        /// True while a damage window is open with the damage option on, or a parry window is open
        /// with the parry option on. Characters without a sample are never forced.
        /// </summary>
        private bool ForceShowOnDamage(Character c)
        {
            if (_showOnDamage == null || !IsOrdinaryEnemy(c)) { return false; }
            HealthSample sample;
            if (!_healthSamples.TryGetValue(c, out sample)) { return false; }
            float now = Time.unscaledTime;
            return (_showOnDamage.Value && now < sample.ShowUntil) || (_showOnParry.Value && now < sample.ParryUntil);
        }

        /// <summary>
        /// Opens a 3 second parry window on the attacker. A new sample takes the current health as
        /// its baseline so later damage comparisons have a starting point.
        /// </summary>
        internal void OnLocalParry(Character attacker)
        {
            if (_showOnParry == null || !_showOnParry.Value || !IsOrdinaryEnemy(attacker)) { return; }
            PruneSamples(Time.unscaledTime);
            HealthSample sample;
            if (!_healthSamples.TryGetValue(attacker, out sample))
            {
                sample = new HealthSample();
                sample.LastHp = attacker.GetHealth();
                _healthSamples[attacker] = sample;
            }
            RevealOnParry(attacker);
            sample.SeenAt = Time.unscaledTime;
            sample.ParryUntil = Time.unscaledTime + 3f;
            NoteReveal(attacker);
        }

        /// <summary>
        /// Confirms damage from known before and after health values and opens the damage window
        /// directly, without waiting for SampleHealthForVisibility. Example: previous 50 and
        /// current 49.995 is inside the 0.01 tolerance and is ignored.
        /// </summary>
        private void RecordDamage(Character c, float previousHp, float currentHp)
        {
            // Ignores drops of 0.01 or less, heals, and hits that bring health to 0 or
            // below.
            if (!IsOrdinaryEnemy(c) || _showOnDamage == null || !_showOnDamage.Value || currentHp <= 0f || currentHp >= previousHp - 0.01f) { return; }
            PruneSamples(Time.unscaledTime);
            HealthSample sample;
            if (!_healthSamples.TryGetValue(c, out sample))
            {
                sample = new HealthSample();
                _healthSamples[c] = sample;
            }
            // The hit is already confirmed here, so it is taken off the pending list to avoid a
            // second reveal from polling.
            _pendingHits.Remove(c);
            RememberTrailBeforeHit(sample, c, previousHp, currentHp, Time.unscaledTime);
            sample.LastHp = Mathf.Max(0f, currentHp);
            sample.SeenAt = Time.unscaledTime;
            sample.PendingLocalHitUntil = -999f;
            sample.ShowUntil = Time.unscaledTime + DamageShowSeconds;
            NoteReveal(c);
            if (!_reportedHitReveal) { Logger.LogInfo("Visibility: local-player damage confirmed; 3s reveal active."); _reportedHitReveal = true; }
        }

        /// <summary>
        /// Reads the native hover timer on the HUD record through the HoverTimer accessor; the
        /// plate counts as hover-visible while that timer is below the HUD's hover show duration.
        /// </summary>
        private static bool HasNativeHoverVisibility(EnemyUiState state)
        {
            EnemyHud hud = EnemyHud.instance;
            if (HoverTimer == null || hud == null || state.HudRecord == null) { return false; }
            return HoverTimer.Invoke(state.HudRecord) < hud.m_hoverShowDuration;
        }

        /// <summary>
        /// Only enemy-kind states with a health rect get an outline entry; calling again replaces
        /// the existing one.
        /// </summary>
        private void SetupCriticalOutline(EnemyUiState state) { if (state?.HealthRect == null || state.Kind != HudKind.Enemy) { return; } _healthOutlines[state] = new HealthOutline(); }
        /// <summary>
        /// The flash window starts now and lasts the player stagger flash duration.
        /// </summary>
        private static void StartHealthFlash(HealthOutline outline) { outline.StartsAt = Time.unscaledTime; outline.EndsAt = outline.StartsAt + GetPlayerStaggerFlashDuration(); }

        /// <summary>
        /// With sync on and a valid network view, sends the critical RPC keyed by the character's
        /// ZDO id and returns without flashing locally, so the flash then comes from OnCriticalRpc.
        /// Otherwise it flashes locally.
        /// </summary>
        private void MarkCriticalHit(Character c)
        {
            if (!IsOrdinaryEnemy(c)) { return; }
            ZNetView view = CharacterView(c);
            if (SyncOn && ZRoutedRpc.instance != null && view != null && view.IsValid()) { ZRoutedRpc.instance.InvokeRoutedRPC(0L, CriticalRpc, view.GetZDO().m_uid); return; }
            ShowCriticalHit(c);
        }

        /// <summary>
        /// An ArgumentException thrown by Register is swallowed so repeated registration does not
        /// break setup. Both handlers go through Instance, so calls arriving with no plugin
        /// instance are dropped.
        /// </summary>
        internal static void RegisterCriticalRpc(ZRoutedRpc rpc)
        {
            try { rpc.Register<ZDOID>(CriticalRpc, (long sender, ZDOID id) => Instance?.OnCriticalRpc(id)); } catch (ArgumentException) { }
            try { rpc.Register<ZDOID, int>(TypeHitRpc, (long sender, ZDOID id, int mask) => Instance?.OnTypeHitRpc(id, mask)); } catch (ArgumentException) { }
        }

        /// <summary>
        /// Resolves the ZDO id to a loaded object; ids with no loaded instance or no Character
        /// component are ignored.
        /// </summary>
        private void OnCriticalRpc(ZDOID id)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c != null) { ShowCriticalHit(c); }
        }

        /// <summary>
        /// Records, per character, the time its critical flash should end. Entries that have
        /// expired or whose character is destroyed are cleared first, reusing _staleCharacters.
        /// </summary>
        private void ShowCriticalHit(Character c)
        {
            if (!_criticalHitFlash.Value || !IsOrdinaryEnemy(c) || c.GetHealth() <= 0f) { return; }
            float now = Time.unscaledTime;
            if (_lastCriticalHits.Count > 0)
            {
                _staleCharacters.Clear();
                foreach (KeyValuePair<Character, float> pair in _lastCriticalHits) { if (pair.Key == null || pair.Value <= now) { _staleCharacters.Add(pair.Key); } }
                foreach (Character staleCharacter in _staleCharacters) { _lastCriticalHits.Remove(staleCharacter); }
            }
            _lastCriticalHits[c] = now + GetPlayerStaggerFlashDuration();
        }

        /// <summary>
        /// Removes the int stored under OldCriticalCounterKey when the ZDO holds a nonzero value
        /// for it.
        /// </summary>
        internal static void DropOldCriticalCounter(ZDO zdo) { if (zdo != null && zdo.GetInt(OldCriticalCounterKey) != 0) { zdo.RemoveInt(OldCriticalCounterKey); } }

        /// <summary>
        /// Per-frame update of a state's critical flash alpha. A flash restarts only when the
        /// recorded expiry is later than the last one this outline saw, so one critical does not
        /// restart the flash every frame.
        /// </summary>
        private void UpdateCriticalOutline(EnemyUiState state)
        {
            if (!_criticalHitFlash.Value) { state.CritFlashAlpha = 0f; return; }
            HealthOutline outline;
            if (!_healthOutlines.TryGetValue(state, out outline)) { return; }
            bool enabled = _criticalHitFlash.Value;
            float now = Time.unscaledTime;
            float observedUntil;
            if (enabled && _lastCriticalHits.TryGetValue(state.Character, out observedUntil) && observedUntil > now && observedUntil > outline.ObservedCriticalUntil) { outline.ObservedCriticalUntil = observedUntil; StartHealthFlash(outline); }
            float duration = outline.EndsAt - outline.StartsAt;
            // Example: duration 0.5 and 0.2 s after start gives progress 0.4. A duration of 0.001
            // or less gives progress 1, which yields alpha 0.
            float progress = duration > 0.001f ? (now - outline.StartsAt) / duration : 1f;
            state.CritFlashAlpha = enabled && progress >= 0f && progress < 1f ? VanillaFlash(progress) : 0f;
        }

        private void DestroyCriticalOutline(EnemyUiState state) { _healthOutlines.Remove(state); }

        /// <summary>
        /// Positions an enemy nameplate for forced reveals and for the keep-on-screen option.
        /// Nothing happens when neither applies, or when the plate is not forced, not hovered and
        /// already inactive.
        /// </summary>
        private void UpdateViewportVisibility(EnemyUiState state)
        {
            if (state == null || state.Gui == null || state.Kind != HudKind.Enemy || state.Character == null) { return; }
            bool forced = ForceShowOnDamage(state.Character);
            if (!forced && !_keepNameplatesOnScreen.Value) { return; }
            bool hovered = HasNativeHoverVisibility(state);
            if (!forced && !hovered && !state.Gui.activeSelf) { return; }
            Camera cam = Utils.GetMainCamera();
            if (cam == null) { return; }
            Vector3 screen = Utils.WorldToScreenPointScaled(cam, state.Character.GetTopPoint());
            // A top point with z of 0 or less is behind the camera, so the center point is tried
            // instead.
            if (screen.z <= 0f)
            {
                Vector3 center = Utils.WorldToScreenPointScaled(cam, state.Character.GetCenterPoint());
                bool visibleCenter = _keepNameplatesOnScreen.Value && center.z > 0f && center.x >= 0f && center.x <= Screen.width && center.y >= 0f && center.y <= Screen.height;
                if (!visibleCenter)
                {
                    // Only forced plates are hidden here; others keep whatever state the native
                    // HUD gave them.
                    if (forced) { state.Gui.SetActive(false); }
                    return;
                }
                // Putting y 32 pixels above the top edge makes the clamp below pin the plate to
                // the top of the screen at the enemy's horizontal position.
                screen = new Vector3(center.x, Screen.height + 32f, center.z);
            }
            bool projectedOutside = screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height;
            // Activates forced plates and, with keep-on-screen on, hovered plates whose projection
            // falls outside the screen.
            if (forced || (_keepNameplatesOnScreen.Value && projectedOutside && hovered))
            {
                // Level stars are applied only when a plate switches from inactive to active.
                if (!state.Gui.activeSelf) { ApplyLevelStars(state, state.Character); }
                state.Gui.SetActive(true);
            }
            if (!state.Gui.activeSelf) { return; }
            // Without keep-on-screen, only forced plates are moved, to the raw projected point
            // with no clamping.
            if (!_keepNameplatesOnScreen.Value)
            {
                if (forced) { state.Gui.transform.position = screen; }
                return;
            }
            Vector3 scale = state.Gui.transform.lossyScale;
            // Fast path: with cached bounds, a plate that fits at least 96 pixels inside every
            // edge is placed directly. Example: screen width 1920, bounds min.x -100 and scale 1
            // needs screen.x above 196.
            if (state.ClampKnown)
            {
                Bounds cached = state.ClampBounds;
                // Scale is floored at 0.01 so a zero or negative scale cannot collapse
                // the bounds.
                float left = Mathf.Max(0.01f, Mathf.Abs(scale.x)), up = Mathf.Max(0.01f, Mathf.Abs(scale.y));
                if (screen.x + cached.min.x * left > 96f && screen.x + cached.max.x * left < Screen.width - 96f && screen.y + cached.min.y * up > 96f && screen.y + cached.max.y * up < Screen.height - 96f) { state.Gui.transform.position = screen; return; }
            }
            // Otherwise the plate's bounds are measured in its own space, cached for the fast
            // path, and the position is clamped with an 8 pixel margin. Example: width 1920,
            // bounds x from -100 to 100, scale 1 gives minX 108 and maxX 1812, so screen.x 2000
            // becomes 1812.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(state.Gui.transform, state.Gui.transform);
            state.ClampBounds = bounds; state.ClampKnown = true;
            float scaleX = Mathf.Max(0.01f, Mathf.Abs(scale.x)), scaleY = Mathf.Max(0.01f, Mathf.Abs(scale.y));
            float minX = 8f - bounds.min.x * scaleX, maxX = Screen.width - 8f - bounds.max.x * scaleX;
            float minY = 8f - bounds.min.y * scaleY, maxY = Screen.height - 8f - bounds.max.y * scaleY;
            // A plate wider or taller than the allowed range is centered on that axis.
            if (maxX < minX) { minX = maxX = Screen.width * 0.5f; }
            if (maxY < minY) { minY = maxY = Screen.height * 0.5f; }
            float clampedX = Mathf.Clamp(screen.x, minX, maxX), clampedY = Mathf.Clamp(screen.y, minY, maxY);
            // The flag limits this log line to the first clamp that moves a plate.
            if (!_reportedViewportClamp && (Mathf.Abs(clampedX - screen.x) > 0.01f || Mathf.Abs(clampedY - screen.y) > 0.01f)) { Logger.LogInfo("Visibility: off-screen enemy nameplate clamped to viewport."); _reportedViewportClamp = true; }
            state.Gui.transform.position = new Vector3(clampedX, clampedY, screen.z);
        }

        /// <summary>
        /// Runs after the HUD update to give revealed enemies a nameplate when no HUD entry exists
        /// for them. It skips everything when the user hid the HUD, when no reveal option is on, or
        /// when there is no camera.
        /// </summary>
        private void ApplyDamageRevealAfterHudUpdate(EnemyHud hud)
        {
            if (hud == null || _healthSamples.Count == 0 || Hud.IsUserHidden() || _showOnDamage == null || (!_showOnDamage.Value && !_showOnParry.Value)) { return; }
            Camera cam = Utils.GetMainCamera();
            if (cam == null) { return; }
            foreach (KeyValuePair<Character, HealthSample> pair in _healthSamples)
            {
                Character c = pair.Key; if (c == null || !ForceShowOnDamage(c) || c.GetHealth() <= 0f) { continue; }
                EnemyUiState state;
                // Characters that already have a HUD entry with a GUI are left to
                // UpdateViewportVisibility.
                if (_states.TryGetValue(c, out state) && state != null && state.Gui != null) { continue; }
                Vector3 top = Utils.WorldToScreenPointScaled(cam, c.GetTopPoint());
                // A character behind the camera is skipped unless its center point projects onto
                // the screen.
                if (top.z <= 0f) { Vector3 center = Utils.WorldToScreenPointScaled(cam, c.GetCenterPoint()); if (center.z <= 0f || center.x < 0f || center.x > Screen.width || center.y < 0f || center.y > Screen.height) { continue; } }
                if (EnemyHudShowHudMethod == null) { continue; }
                // The HUD entry is created through the reflected ShowHud method with the shared
                // argument array, which is cleared afterwards so it keeps no character reference.
                ShowHudArgs[0] = c; EnemyHudShowHudMethod.Invoke(hud, ShowHudArgs); ShowHudArgs[0] = null; SetupHud(hud, c, false);
                if (_states.TryGetValue(c, out state) && state != null && state.Gui != null)
                {
                    RevealOnHit(c, pair.Value);
                    // Enemy-kind plates are activated and positioned in the same frame instead of
                    // waiting for the next HUD pass.
                    if (state.Kind == HudKind.Enemy) { if (!state.Gui.activeSelf) { ApplyLevelStars(state, state.Character); } state.Gui.SetActive(true); UpdateViewportVisibility(state); }
                }
            }
        }

        /// <summary>
        /// Empties all four tracking collections.
        /// </summary>
        private void DestroyVisibilityOptions() { _healthSamples.Clear(); _pendingHits.Clear(); _lastCriticalHits.Clear(); _healthOutlines.Clear(); }

        /// <summary>
        /// IconShow.Both counts for both weaknesses and resistances; ToIconShow is the inverse of
        /// these two tests.
        /// </summary>
        private static bool ShowsWeak(IconShow s) { return s == IconShow.Both || s == IconShow.WeaknessesOnly; }
        private static bool ShowsResist(IconShow s) { return s == IconShow.Both || s == IconShow.ResistancesOnly; }
        private static IconShow ToIconShow(bool weak, bool resist)
        {
            if (weak && resist) return IconShow.Both;
            if (weak) return IconShow.WeaknessesOnly;
            if (resist) return IconShow.ResistancesOnly;
            return IconShow.Off;
        }

        /// <summary>
        /// Moves the color 30% toward white and raises alpha by a quarter, capped at 1. Example:
        /// alpha 0.6 becomes 0.75; alpha 0.9 becomes 1.
        /// </summary>
        private static Color Brighter(Color c)
        {
            Color b = Color.Lerp(c, Color.white, 0.3f);
            b.a = Mathf.Min(1f, c.a * 1.25f);
            return b;
        }

        /// <summary>
        /// A null weapon or one without shared data counts as bare hands. Otherwise the weapon is
        /// compared with the player's unarmed item by instance, shared data, shared name, and drop
        /// prefab. With no unarmed item found, a real weapon is not bare.
        /// </summary>
        internal static bool BareHands(Player local, ItemDrop.ItemData weapon)
        {

            if (weapon == null || weapon.m_shared == null) { return true; }
            ItemDrop unarmed = local != null ? UnarmedWeapon(local) : null;
            ItemDrop.ItemData ud = unarmed != null ? unarmed.m_itemData : null;
            if (ud == null) { return false; }
            if (weapon == ud || weapon.m_shared == ud.m_shared) { return true; }
            if (ud.m_shared != null && weapon.m_shared.m_name == ud.m_shared.m_name) { return true; }
            return weapon.m_dropPrefab != null && weapon.m_dropPrefab == unarmed.gameObject;
        }

        /// <summary>
        /// Bit mask of damage kinds the local player can deal: the current weapon's, plus its
        /// ammo's when the ammo type matches and the ammo is in the inventory. Example: slash
        /// weapon with pierce and fire ammo gives bits 1, 2 and 3, which is 14. No player or bare
        /// hands gives 0.
        /// </summary>
        private static int DealableMask(Player local)
        {
            if (local == null) { return 0; }
            ItemDrop.ItemData weapon = local.GetCurrentWeapon();
            if (BareHands(local, weapon)) { return 0; }
            int m = MaskOf(weapon.GetDamage());
            string ammoType = weapon.m_shared.m_ammoType;
            ItemDrop.ItemData ammo = local.GetAmmoItem();
            if (!string.IsNullOrEmpty(ammoType) && ammo != null && ammo.m_shared.m_ammoType == ammoType && local.GetInventory() != null && local.GetInventory().ContainsItem(ammo)) { m |= MaskOf(ammo.GetDamage()); }
            return m;
        }

        /// <summary>
        /// Bit positions are blunt 0 through chop 9; they must line up with the DamageKind indices
        /// that KindAllowed, Highlighted and SendTypeHit shift by.
        /// </summary>
        private static int MaskOf(HitData.DamageTypes d)
        {
            int m = 0;
            if (d.m_blunt > 0f) { m |= 1 << 0; }
            if (d.m_slash > 0f) { m |= 1 << 1; }
            if (d.m_pierce > 0f) { m |= 1 << 2; }
            if (d.m_fire > 0f) { m |= 1 << 3; }
            if (d.m_frost > 0f) { m |= 1 << 4; }
            if (d.m_lightning > 0f) { m |= 1 << 5; }
            if (d.m_poison > 0f) { m |= 1 << 6; }
            if (d.m_spirit > 0f) { m |= 1 << 7; }
            if (d.m_pickaxe > 0f) { m |= 1 << 8; }
            if (d.m_chop > 0f) { m |= 1 << 9; }
            return m;
        }

        /// <summary>
        /// Recomputes the dealable mask after an equipment change. Highlight mode applies it at
        /// once; limited mode with a delay keeps the old kinds shown until ExpireLimited runs.
        /// </summary>
        internal void OnLocalEquipmentChanged()
        {
            if (_limitedMode == null || _limitedMode.Value == WeaponFocus.Off) { return; }
            int now = DealableMask(Player.m_localPlayer);
            if (now == _limitedNow) { return; }
            _limitedNow = now;
            if (HighlightOn) { _limitedShown = now; MarkAllWeaknessDirty(); return; }
            float delay = _limitedDelay != null ? _limitedDelay.Value : 0f;
            // Example: slash shown (2), switching to blunt (1) with delay 2 gives target 3; bit 2
            // is not dealt, so expiry is scheduled in 2 s and both kinds stay visible until then.
            int target = delay > 0f ? _limitedShown | now : now;
            // Any earlier scheduled expiry is cancelled so only the latest change decides when the
            // old kinds drop.
            CancelInvoke("ExpireLimited");
            if ((target & ~now) != 0) { Invoke("ExpireLimited", delay); }
            if (target != _limitedShown) { _limitedShown = target; MarkAllWeaknessDirty(); }
        }

        /// <summary>
        /// Recomputes from current equipment rather than reusing the stored mask, so a change made
        /// during the delay is respected.
        /// </summary>
        private void ExpireLimited()
        {
            int now = DealableMask(Player.m_localPlayer);
            _limitedNow = now;
            if (_limitedShown == now) { return; }
            _limitedShown = now;
            MarkAllWeaknessDirty();
        }

        /// <summary>
        /// A mode change drops any pending expiry and sets both masks to the current equipment with
        /// no delay.
        /// </summary>
        private void OnLimitedModeChanged()
        {
            CancelInvoke("ExpireLimited");
            _limitedNow = _limitedShown = DealableMask(Player.m_localPlayer);
            MarkAllWeaknessDirty();
        }

        /// <summary>
        /// Every kind is allowed unless limited mode is on.
        /// </summary>
        private bool KindAllowed(int kind) { return !LimitedOn || (_limitedShown & (1 << kind)) != 0; }

        private bool LimitedOn { get { return _limitedMode != null && _limitedMode.Value == WeaponFocus.Limited; } }
        private bool HighlightOn { get { return _limitedMode != null && _limitedMode.Value == WeaponFocus.Highlight; } }
        /// <summary>
        /// Uses the immediate mask, not the delayed shown mask, so highlighting follows the weapon
        /// at once.
        /// </summary>
        private bool Highlighted(int kind) { return HighlightOn && (_limitedNow & (1 << kind)) != 0; }
        /// <summary>
        /// Flags every tracked weakness UI as Dirty.
        /// </summary>
        private void MarkAllWeaknessDirty() { foreach (KeyValuePair<EnemyUiState, WeaknessUi> e in _weaknessUi) { e.Value.Dirty = true; } }

        /// <summary>
        /// Sends typed-hit flashes for a character, skipping tamed ones and ones with m_hideHud
        /// set. Kinds that Classify ranks as 0 for this character are removed; if none remain,
        /// nothing is sent. With sync on, the RPC is routed; otherwise the handler runs locally.
        /// </summary>
        internal void SendTypeHit(Character c, int mask)
        {
            if (c == null || c.IsTamed() || c.m_hideHud) { return; }

            HitData.DamageModifiers mods = c.GetDamageModifiers();
            for (int k = 0; k < DamageKinds; k++)
            {
                if ((mask & (1 << k)) != 0 && Classify(Modifier(mods, (DamageKind)k)) == 0) { mask &= ~(1 << k); }
            }
            if (mask == 0) { return; }

            ZNetView view = CharacterView(c);
            if (view == null || !view.IsValid()) { return; }

            if (SyncOn && ZRoutedRpc.instance != null) { ZRoutedRpc.instance.InvokeRoutedRPC(0L, TypeHitRpc, view.GetZDO().m_uid, mask); }
            else { OnTypeHitRpc(view.GetZDO().m_uid, mask); }
        }

        /// <summary>
        /// Starts icon flashes for the hit kinds on this client's nameplate. The call is ignored
        /// when hit response is off, the character or state is unknown, or the weakness root is
        /// inactive. Only shown kinds with a nonzero rank flash. Timing uses scaled Time.time,
        /// unlike the reveal windows.
        /// </summary>
        internal void OnTypeHitRpc(ZDOID id, int mask)
        {
            if (!_hitResponse.Value || ZNetScene.instance == null) { return; }
            GameObject go = ZNetScene.instance.FindInstance(id);
            Character c = go != null ? go.GetComponent<Character>() : null;
            EnemyUiState state;
            if (c == null || !_states.TryGetValue(c, out state) || state == null) { return; }
            WeaknessUi w = state.Weakness;
            if (w == null || w.Root == null || !w.Root.gameObject.activeInHierarchy) { return; }
            float t = Time.time;
            for (int k = 0; k < DamageKinds; k++)
            {
                if ((mask & (1 << k)) == 0 || !w.Show[k] || w.RankOf[k] == 0) { continue; }
                w.FlashStart[k] = t;
                // The Flashing flag keeps a state from being added to _flashingIcons more than
                // once.
                if (!w.Flashing) { w.Flashing = true; _flashingIcons.Add(state); }
            }
        }

        /// <summary>
        /// Animates flashing weakness icons; walking backwards allows RemoveAt. A FlashStart below
        /// zero marks an idle kind.
        /// </summary>
        private void UpdateIconFlashes()
        {
            if (_flashingIcons.Count == 0) { return; }
            float t = Time.time;
            float duration = GetPlayerStaggerFlashDuration();
            bool gameIcons = _iconStyle.Value == IconStyle.GameIcons;
            for (int i = _flashingIcons.Count - 1; i >= 0; i--)
            {
                EnemyUiState state = _flashingIcons[i];
                WeaknessUi w = state != null ? state.Weakness : null;
                bool any = false;
                if (w != null && w.Root != null)
                {
                    for (int k = 0; k < DamageKinds; k++)
                    {
                        if (w.FlashStart[k] < 0f) { continue; }
                        float a = duration > 0f ? VanillaFlash((t - w.FlashStart[k]) / duration) : 0f;
                        Image slot = w.Slots[k], fill = w.Fills[k];
                        // Once the flash alpha reaches zero or below, the kind goes idle, its
                        // scale resets and the UI is marked Dirty.
                        if (a <= 0f || slot == null) { w.FlashStart[k] = -1f; if (slot != null) { slot.rectTransform.localScale = Vector3.one; } w.Dirty = true; continue; }
                        any = true;
                        bool weak = w.RankOf[k] > 0;
                        Color tint = IconTint(k, w.RankOf[k]);
                        if (gameIcons)
                        {
                            Color dimmed = weak ? Color.white : tint;
                            // Game-icon style: weakness slots stay white, while resistance slots
                            // darken toward black by up to 70% of the alpha.
                            slot.color = weak ? dimmed : Color.Lerp(dimmed, new Color(0f, 0f, 0f, dimmed.a), a * 0.7f);
                        }
                        else
                        {
                            Color black = new Color(0f, 0f, 0f, tint.a);
                            slot.color = weak ? Color.Lerp(black, new Color(1f, 1f, 1f, tint.a), a) : black;
                            if (fill != null) { fill.color = Color.Lerp(tint, weak ? new Color(1f, 1f, 1f, tint.a) : new Color(0f, 0f, 0f, tint.a), a * (weak ? 0.85f : 0.7f)); }
                        }
                        // Weaknesses grow and resistances shrink with the flash. Example: alpha 1
                        // gives scale 1.25 for a weakness and 0.85 for a resistance.
                        slot.rectTransform.localScale = Vector3.one * (1f + (weak ? 0.25f : -0.15f) * a);
                    }
                }
                // A state leaves the list when none of its kinds is still flashing.
                if (!any)
                {
                    if (w != null) { w.Flashing = false; }
                    _flashingIcons.RemoveAt(i);
                }
            }
        }

        private bool ImmunityShown(int kind)
        {
            ImmunityShow s = _immunityShow.Value;
            if (s == ImmunityShow.Off) { return false; }
            if (s == ImmunityShow.All) { return true; }
            // The default mode hides immunities to spirit and the tool kinds pickaxe and chop.
            return !(kind == (int)DamageKind.Pickaxe || kind == (int)DamageKind.Chop || kind == (int)DamageKind.Spirit);
        }

        /// <summary>
        /// Positive ranks follow the weakness setting and rank 0 is never shown. Immune is tested
        /// before the general negative check, so an immune rank follows ImmunityShown even if
        /// Immune itself is negative.
        /// </summary>
        private bool RankShown(int rank, int kind, IconShow show)
        {
            if (rank > 0) { return ShowsWeak(show); }
            if (rank == Immune) { return ImmunityShown(kind); }
            if (rank < 0) { return ShowsResist(show); }
            return false;
        }
    }
}
