/*
 * Decides when enemy nameplates are revealed, kept inside the viewport and flashed, and which
 * damage-kind icons they show. Confirmed local damage stores a timed reveal in a per-character
 * health sample. A post-HUD pass then creates or activates widgets for those characters and clamps
 * them on screen. Critical hits and typed hits are sent over routed RPCs when sync is on, or
 * handled locally otherwise, and become expiry times or flash start times. Per-frame update
 * methods turn those times into outline alpha and icon colour and scale. The local weapon's damage
 * bitmask decides which icons are allowed or highlighted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework
{
    public sealed partial class EnemyHudReworkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns early unless an ordinary enemy drops by at least SyncMinimumDelta and survives,
        /// with show-on-damage configured and enabled. For example, 50 to 40 counts if
        /// SyncMinimumDelta is below 10, but 50 to 0 never does. A confirmed hit clears any
        /// pending-hit entry and the sample's pending window (-999 is far in the past), then opens
        /// a 3 second reveal.
        /// </summary>
        private void RecordDamage(Character c, float previousHp, float currentHp)
        {
            if (!IsOrdinaryEnemy(c) || _showOnDamage == null || !_showOnDamage.Value ||
                currentHp <= 0f || currentHp >= previousHp - SyncMinimumDelta)
                return;
            PruneSamples(Time.unscaledTime);
            HealthSample sample;
            if (!_healthSamples.TryGetValue(c, out sample)) { sample = new HealthSample(); _healthSamples[c] = sample; }
            _pendingHits.Remove(c);
            // Runs before LastHp and SeenAt are overwritten, so it still sees the sample's earlier
            // values.
            RememberTrailBeforeHit(sample, c, previousHp, currentHp, Time.unscaledTime);
            sample.LastHp = Mathf.Max(0f, currentHp);
            sample.SeenAt = Time.unscaledTime;
            sample.PendingLocalHitUntil = -999f;
            // Unscaled time, so the 3 seconds do not stretch or shrink with time scale.
            sample.ShowUntil = Time.unscaledTime + 3f;
            NoteReveal(c);
            // The flag limits this message to one log per plugin instance.
            if (!_reportedHitReveal) { Logger.LogInfo("Visibility: local-player damage confirmed; 3s reveal active."); _reportedHitReveal = true; }
        }

        /// <summary>
        /// True while the vanilla HUD record's hover timer is still under EnemyHud's hover show
        /// duration. It is false if the timer accessor, the HUD or the record is missing.
        /// </summary>
        private static bool HasNativeHoverVisibility(EnemyUiState state)
        {
            EnemyHud hud = EnemyHud.instance;
            return HoverTimer != null && hud != null && state.HudRecord != null && HoverTimer(state.HudRecord) < hud.m_hoverShowDuration;
        }

        /// <summary>
        /// Only standard widgets that have a health rect get an outline; calling again replaces the
        /// entry with a fresh one.
        /// </summary>
        private void SetupCriticalOutline(EnemyUiState state)
        {
            if (state == null || state.HealthRect == null || state.Kind != WidgetKind.Standard) return;
            _healthOutlines[state] = new HealthOutline();
        }
        /// <summary>
        /// Starts the flash window now, lasting the same time as the player stagger flash.
        /// </summary>
        private static void StartHealthFlash(HealthOutline outline) { outline.StartsAt = Time.unscaledTime; outline.EndsAt = outline.StartsAt + GetPlayerStaggerFlashDuration(); }

        /// <summary>
        /// With sync on and a valid network view, the hit is routed by the character's ZDO id so
        /// OnCriticalRpc shows it wherever it is received. Otherwise it is shown only here.
        /// </summary>
        private void MarkCriticalHit(Character c)
        {
            if (!IsOrdinaryEnemy(c)) return;
            ZNetView view = CharacterView(c);
            if (SyncOn && ZRoutedRpc.instance != null && view != null && view.IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(0L, CriticalRpc, view.GetZDO().m_uid);
            else ShowCriticalHit(c);
        }

        /// <summary>
        /// Each registration catches ArgumentException on its own, so a failure on the critical RPC
        /// still lets the type-hit RPC register. The handlers go through Instance and do nothing
        /// without one.
        /// </summary>
        internal static void RegisterCriticalRpc(ZRoutedRpc rpc)
        {
            try { rpc.Register<ZDOID>(CriticalRpc, (sender, id) => Instance?.OnCriticalRpc(id)); } catch (ArgumentException) { }
            try { rpc.Register<ZDOID, int>(TypeHitRpc, (sender, id, mask) => Instance?.OnTypeHitRpc(id, mask)); } catch (ArgumentException) { }
        }
        /// <summary>
        /// Ids whose object isn't instantiated in this scene, or has no Character, are ignored.
        /// </summary>
        private void OnCriticalRpc(ZDOID id)
        {
            GameObject target = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character c = target != null ? target.GetComponent<Character>() : null;
            if (c != null) ShowCriticalHit(c);
        }
        /// <summary>
        /// Stores when the critical flash for this enemy expires; UpdateCriticalOutline reads it
        /// per widget.
        /// </summary>
        private void ShowCriticalHit(Character c)
        {
            if (!_criticalHitFlash.Value || !IsOrdinaryEnemy(c) || c.GetHealth() <= 0f) return;
            float now = Time.unscaledTime;
            if (_lastCriticalHits.Count > 0)
            {
                // Destroyed characters and expired entries are first collected into a scratch list
                // and removed afterwards, because a dictionary can't be changed while it is being
                // enumerated.
                _missingSamples.Clear();
                foreach (KeyValuePair<Character, float> pair in _lastCriticalHits)
                    if (pair.Key == null || pair.Value <= now) _missingSamples.Add(pair.Key);
                foreach (Character stale in _missingSamples) _lastCriticalHits.Remove(stale);
            }
            // A newer critical overwrites the expiry with a later time, which
            // UpdateCriticalOutline sees as a new flash.
            _lastCriticalHits[c] = now + GetPlayerStaggerFlashDuration();
        }
        /// <summary>
        /// Removes the legacy counter only when it is nonzero, so untouched ZDOs aren't written.
        /// </summary>
        internal static void DropOldCriticalCounter(ZDO zdo) { if (zdo != null && zdo.GetInt(OldCriticalCounterKey) != 0) zdo.RemoveInt(OldCriticalCounterKey); }
        private void UpdateCriticalOutline(EnemyUiState state)
        {
            if (!_criticalHitFlash.Value) { state.CritFlashAlpha = 0f; return; }
            HealthOutline outline;
            if (!_healthOutlines.TryGetValue(state, out outline)) return;
            bool enabled = _criticalHitFlash.Value;
            float now = Time.unscaledTime;
            if (enabled)
            {
                float criticalUntil;
                // A flash restarts only for an expiry later than the one already observed, so one
                // critical does not restart the flash every frame.
                if (_lastCriticalHits.TryGetValue(state.Character, out criticalUntil) && criticalUntil > now && criticalUntil > outline.ObservedCriticalUntil)
                { outline.ObservedCriticalUntil = criticalUntil; StartHealthFlash(outline); }
            }
            // Example: StartsAt 10, EndsAt 10.5 and now 10.25 give progress 0.5. A window near
            // zero length gives progress 1, and any progress outside [0, 1) gives alpha 0.
            float duration = outline.EndsAt - outline.StartsAt;
            float progress = duration > 0.001f ? (now - outline.StartsAt) / duration : 1f;
            float alpha = enabled && progress >= 0f && progress < 1f ? VanillaFlash(progress) : 0f;
            state.CritFlashAlpha = alpha;
        }
        private void DestroyCriticalOutline(EnemyUiState state) { if (!_healthOutlines.TryGetValue(state, out _)) return; _healthOutlines.Remove(state); }

        /// <summary>
        /// Forced (damage-revealed) widgets are always handled. Others are handled only with
        /// keep-on-screen enabled and only while hovered or already visible.
        /// </summary>
        private void UpdateViewportVisibility(EnemyUiState state)
        {
            if (state == null || state.Gui == null || state.Kind != WidgetKind.Standard || state.Character == null) return;
            bool forced = ForceShowOnDamage(state.Character);
            if (!forced && !_keepNameplatesOnScreen.Value) return;
            bool hovered = HasNativeHoverVisibility(state), alreadyVisible = state.Gui.activeSelf;
            if (!forced && !hovered && !alreadyVisible) return;
            Camera camera = Utils.GetMainCamera(); if (camera == null) return;
            Vector3 world = state.Character.GetTopPoint(), screen = Utils.WorldToScreenPointScaled(camera, world);
            // Behind the camera, the top point is replaced by the center point. If the center is
            // on screen and keep-on-screen is on, the anchor is placed 32 px above the top edge so
            // the clamp below pins it to the top. Otherwise a forced widget is hidden.
            if (screen.z <= 0f)
            {
                Vector3 center = Utils.WorldToScreenPointScaled(camera, state.Character.GetCenterPoint());
                bool centerVisible = _keepNameplatesOnScreen.Value && center.z > 0f && center.x >= 0f && center.x <= Screen.width && center.y >= 0f && center.y <= Screen.height;
                if (!centerVisible) { if (forced) state.Gui.SetActive(false); return; }
                screen = new Vector3(center.x, Screen.height + 32f, center.z);
            }
            bool offScreen = screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height;
            // Level stars are applied only when the widget is switching on, not on every frame.
            if (forced || (_keepNameplatesOnScreen.Value && offScreen && hovered))
            {
                if (!state.Gui.activeSelf) ApplyLevelStars(state, state.Character);
                state.Gui.SetActive(true);
            }
            if (!state.Gui.activeSelf) return;
            // Without keep-on-screen, only forced widgets are moved, to the raw unclamped screen
            // point.
            if (!_keepNameplatesOnScreen.Value) { if (forced) state.Gui.transform.position = screen; return; }
            Vector3 scale = state.Gui.transform.lossyScale;
            // Fast path: if the cached bounds, scaled, stay more than 96 px inside every edge, the
            // widget is placed without recomputing bounds or clamping.
            if (state.ClampKnown)
            {
                Bounds previous = state.ClampBounds; float pw = Mathf.Max(SyncMinimumDelta, Mathf.Abs(scale.x)), ph = Mathf.Max(SyncMinimumDelta, Mathf.Abs(scale.y));
                if (screen.x + previous.min.x * pw > 96f && screen.x + previous.max.x * pw < Screen.width - 96f &&
                    screen.y + previous.min.y * ph > 96f && screen.y + previous.max.y * ph < Screen.height - 96f)
                { state.Gui.transform.position = screen; return; }
            }
            // Bounds are measured in the widget's own local space and cached for the fast path on
            // later frames.
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(state.Gui.transform, state.Gui.transform);
            state.ClampBounds = bounds; state.ClampKnown = true;
            const float margin = 8f;
            float w = Mathf.Max(SyncMinimumDelta, Mathf.Abs(scale.x)), h = Mathf.Max(SyncMinimumDelta, Mathf.Abs(scale.y));
            // The limits keep the scaled rect 8 px inside the screen. For width 1920, bounds x
            // -50..50 and scale 1, x is clamped to 58..1862.
            float minX = margin - bounds.min.x * w, maxX = Screen.width - margin - bounds.max.x * w;
            float minY = margin - bounds.min.y * h, maxY = Screen.height - margin - bounds.max.y * h;
            // When the widget is larger than the usable area, it is centred on that axis instead.
            if (maxX < minX) minX = maxX = Screen.width * 0.5f;
            if (maxY < minY) minY = maxY = Screen.height * 0.5f;
            float x = Mathf.Clamp(screen.x, minX, maxX), y = Mathf.Clamp(screen.y, minY, maxY);
            // Logs once, the first time clamping actually moves a widget.
            if (!_reportedViewportClamp && (Mathf.Abs(x - screen.x) > SyncMinimumDelta || Mathf.Abs(y - screen.y) > SyncMinimumDelta))
            { Logger.LogInfo("Visibility: off-screen enemy nameplate clamped to viewport."); _reportedViewportClamp = true; }
            state.Gui.transform.position = new Vector3(x, y, screen.z);
        }
        /// <summary>
        /// Runs only while the HUD isn't hidden by the user, samples exist and show-on-damage or
        /// show-on-parry is on. Each living, force-shown character whose top or center is in view
        /// gets a widget. One is created through the reflected ShowHud and SetupHud if missing, and
        /// RevealOnHit is applied to new widgets only.
        /// </summary>
        private void ApplyDamageRevealAfterHudUpdate(EnemyHud hud)
        {
            if (hud == null || _healthSamples.Count == 0 || Hud.IsUserHidden() || _showOnDamage == null || (!_showOnDamage.Value && !_showOnParry.Value)) return;
            Camera camera = Utils.GetMainCamera(); if (camera == null) return;
            foreach (KeyValuePair<Character, HealthSample> pair in _healthSamples)
            {
                Character c = pair.Key; if (c == null || !ForceShowOnDamage(c) || c.GetHealth() <= 0f) continue;
                // The top point can be behind the camera while the body is in view; then the
                // center must be inside the screen bounds.
                if (Utils.WorldToScreenPointScaled(camera, c.GetTopPoint()).z <= 0f)
                {
                    Vector3 center = Utils.WorldToScreenPointScaled(camera, c.GetCenterPoint());
                    if (center.z <= 0f || center.x < 0f || center.x > Screen.width || center.y < 0f || center.y > Screen.height) continue;
                }
                EnemyUiState state;
                if (!_states.TryGetValue(c, out state) || state == null || state.Gui == null)
                {
                    if (EnemyHudShowHudMethod == null) continue;
                    EnemyHudShowHudMethod.Invoke(hud, new object[] { c, false });
                    SetupHud(hud, c, false);
                    if (!_states.TryGetValue(c, out state) || state == null || state.Gui == null) continue;
                    RevealOnHit(c, pair.Value);
                }
                if (state.Kind == WidgetKind.Standard)
                {
                    if (!state.Gui.activeSelf) ApplyLevelStars(state, state.Character);
                    state.Gui.SetActive(true); UpdateViewportVisibility(state);
                }
            }
        }
        /// <summary>
        /// Clears all visibility state: health samples, pending hits, critical expiries and
        /// outlines.
        /// </summary>
        private void DestroyVisibilityOptions() { _healthSamples.Clear(); _pendingHits.Clear(); _lastCriticalHits.Clear(); _healthOutlines.Clear(); }

        /// <summary>
        /// Both counts as showing weaknesses and resistances.
        /// </summary>
        private static bool ShowsWeak(IconShow s) { return s == IconShow.Both || s == IconShow.WeaknessesOnly; }
        private static bool ShowsResist(IconShow s) { return s == IconShow.Both || s == IconShow.ResistancesOnly; }
        /// <summary>
        /// Inverse of ShowsWeak and ShowsResist; false for both gives Off.
        /// </summary>
        private static IconShow ToIconShow(bool weak, bool resist)
        {
            return weak && resist ? IconShow.Both : weak ? IconShow.WeaknessesOnly
                : resist ? IconShow.ResistancesOnly : IconShow.Off;
        }

        private bool LimitedOn
        {
            get { return _limitedMode != null && _limitedMode.Value == WeaponFocus.Limited; }
        }
        private bool HighlightOn
        {
            get { return _limitedMode != null && _limitedMode.Value == WeaponFocus.Highlight; }
        }
        /// <summary>
        /// True only in highlight mode, for a kind whose bit is set in the current dealable mask.
        /// </summary>
        private bool Highlighted(int kind)
        {
            return HighlightOn && (_limitedNow & (1 << kind)) != 0;
        }
        /// <summary>
        /// Moves the colour 30% toward white and raises alpha by 25%, capped at 1; alpha 0.6
        /// becomes 0.75.
        /// </summary>
        private static Color Brighter(Color c)
        {
            Color bright = Color.Lerp(c, Color.white, 0.30f);
            bright.a = Mathf.Min(1f, c.a * 1.25f);
            return bright;
        }
        // Mask of damage kinds the local player can deal with their current
        // weapon, counting what the equipped bow can fire.
        private static int DealableMask(Player local)
        {
            if (local == null) return 0;
            ItemDrop.ItemData weapon = local.GetCurrentWeapon();
            ItemDrop unarmed = UnarmedWeapon(local);
            // An empty hand or the unarmed weapon counts as dealing nothing.
            if (weapon == null || (unarmed != null && weapon == unarmed.m_itemData)) return 0;
            int mask = MaskOf(weapon.GetDamage());
            string ammoType = weapon.m_shared.m_ammoType;
            ItemDrop.ItemData ammo = local.GetAmmoItem();
            // Ammo damage is added only when the weapon has an ammo type, the selected ammo
            // matches it and that ammo is in the inventory.
            if (!string.IsNullOrEmpty(ammoType) && ammo != null &&
                ammo.m_shared.m_ammoType == ammoType && local.GetInventory() != null &&
                local.GetInventory().ContainsItem(ammo))
                mask |= MaskOf(ammo.GetDamage());
            return mask;
        }
        /// <summary>
        /// Sets one bit per damage type above zero, from blunt at bit 0 to chop at bit 9; slash
        /// plus fire gives 2 + 8 = 10. Other methods read these bits back with 1 &lt;&lt; kind.
        /// </summary>
        private static int MaskOf(HitData.DamageTypes d)
        {
            int mask = 0;
            if (d.m_blunt > 0f) mask |= 1 << 0;
            if (d.m_slash > 0f) mask |= 1 << 1;
            if (d.m_pierce > 0f) mask |= 1 << 2;
            if (d.m_fire > 0f) mask |= 1 << 3;
            if (d.m_frost > 0f) mask |= 1 << 4;
            if (d.m_lightning > 0f) mask |= 1 << 5;
            if (d.m_poison > 0f) mask |= 1 << 6;
            if (d.m_spirit > 0f) mask |= 1 << 7;
            if (d.m_pickaxe > 0f) mask |= 1 << 8;
            if (d.m_chop > 0f) mask |= 1 << 9;
            return mask;
        }
        internal void OnLocalEquipmentChanged()
        {
            // Off mode ignores equipment changes, and an unchanged mask does nothing.
            if (_limitedMode == null || _limitedMode.Value == WeaponFocus.Off) return;
            int now = DealableMask(Player.m_localPlayer);
            if (now == _limitedNow) return;
            _limitedNow = now;
            // Highlight mode shows the new mask at once, with no hold delay.
            if (HighlightOn) { _limitedShown = now; MarkAllWeaknessDirty(); return; }
            float delay = _limitedDelay != null ? _limitedDelay.Value : 0f;
            // Newly dealable kinds show now; lost ones hold for the delay.
            int shown = delay > 0f ? (_limitedShown | now) : now;
            // Any earlier expiry is cancelled so only the latest change's timer is pending.
            CancelInvoke("ExpireLimited");
            if ((shown & ~now) != 0) Invoke("ExpireLimited", delay);
            if (shown != _limitedShown) { _limitedShown = shown; MarkAllWeaknessDirty(); }
        }
        /// <summary>
        /// Recomputes from the current weapon when the delay ends and drops every held kind that is
        /// no longer dealable.
        /// </summary>
        private void ExpireLimited()
        {
            int now = DealableMask(Player.m_localPlayer);
            _limitedNow = now;
            if (_limitedShown == now) return;
            _limitedShown = now;
            MarkAllWeaknessDirty();
        }
        private void OnLimitedModeChanged()
        {
            // A mode switch cancels any pending expiry and sets both masks to the current weapon,
            // with no hold.
            CancelInvoke("ExpireLimited");
            _limitedNow = _limitedShown = DealableMask(Player.m_localPlayer);
            MarkAllWeaknessDirty();
        }
        /// <summary>
        /// Outside limited mode every kind is allowed; inside it, only kinds in the shown mask.
        /// </summary>
        private bool KindAllowed(int kind) { return !LimitedOn || (_limitedShown & (1 << kind)) != 0; }
        /// <summary>
        /// Dirty icon sets are rebuilt on their next update, so every change to the shown mask
        /// calls this.
        /// </summary>
        private void MarkAllWeaknessDirty()
        {
            foreach (KeyValuePair<EnemyUiState, WeaknessUi> e in _weaknessUi) e.Value.Dirty = true;
        }
        internal void SendTypeHit(Character c, int mask)
        {
            ZNetView view = CharacterView(c);
            if (view == null || !view.IsValid()) return;
            // Without sync the handler runs directly with the same id, so both paths share one
            // code path.
            if (SyncOn && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, TypeHitRpc, view.GetZDO().m_uid, mask);
            else OnTypeHitRpc(view.GetZDO().m_uid, mask);
        }
        /// <summary>
        /// Only icons that are shown, have a nonzero rank and sit in an active hierarchy flash.
        /// Each state joins the flashing list once, guarded by the Flashing flag. Flash times use
        /// scaled Time.time, unlike the critical outline.
        /// </summary>
        internal void OnTypeHitRpc(ZDOID id, int mask)
        {
            if (!_hitResponse.Value || ZNetScene.instance == null) return;
            GameObject target = ZNetScene.instance.FindInstance(id);
            Character c = target != null ? target.GetComponent<Character>() : null;
            EnemyUiState state;
            if (c == null || !_states.TryGetValue(c, out state) || state == null) return;
            WeaknessUi w = state.Weakness;
            if (w == null || w.Root == null || !w.Root.gameObject.activeInHierarchy) return;
            float now = Time.time;
            for (int i = 0; i < DamageKinds; i++)
            {
                if ((mask & (1 << i)) == 0 || !w.Show[i] || w.Kind[i] == 0) continue;
                w.FlashStart[i] = now;
                if (!w.Flashing) { w.Flashing = true; _flashingIcons.Add(state); }
            }
        }
        /// <summary>
        /// Walks the list backward so RemoveAt does not skip entries.
        /// </summary>
        private void UpdateIconFlashes()
        {
            if (_flashingIcons.Count == 0) return;
            float now = Time.time;
            float dur = GetPlayerStaggerFlashDuration();
            bool slots = _iconStyle.Value == IconStyle.GameIcons;
            for (int e = _flashingIcons.Count - 1; e >= 0; e--)
            {
                EnemyUiState state = _flashingIcons[e];
                WeaknessUi w = state != null ? state.Weakness : null;
                bool anyLive = false;
                if (w != null && w.Root != null)
                {
                    for (int i = 0; i < DamageKinds; i++)
                    {
                        if (w.FlashStart[i] < 0f) continue;
                        // A zero duration gives env 0, which ends the flash on the first update.
                        float env = dur > 0f ? VanillaFlash((now - w.FlashStart[i]) / dur) : 0f;
                        Image icon = w.Slots[i], fill = w.Fills[i];
                        // An ended flash resets its start to -1 and its scale to 1, and marks the
                        // set dirty so normal colours are repainted.
                        if (env <= 0f || icon == null) { w.FlashStart[i] = -1f; if (icon != null) icon.rectTransform.localScale = Vector3.one; w.Dirty = true; continue; }
                        anyLive = true;
                        bool weak = w.Kind[i] > 0;
                        Color back = IconTint(i, w.Kind[i]);
                        // In game-icon style, weaknesses turn white and resistances darken by up
                        // to 70% of the envelope.
                        if (slots)
                        { Color full = weak ? Color.white : back; icon.color = weak ? full : Color.Lerp(full, new Color(0f, 0f, 0f, full.a), env * 0.7f); }
                        else
                        {
                            // In the other style, the glyph fades from black to white for
                            // weaknesses and stays black for resistances. The fill is pulled
                            // toward white or black by up to 85% or 70%.
                            Color dark = new Color(0f, 0f, 0f, back.a), strong = new Color(1f, 1f, 1f, back.a);
                            icon.color = weak ? Color.Lerp(dark, strong, env) : dark;
                            if (fill != null) fill.color = Color.Lerp(back, weak ? strong : dark, env * (weak ? 0.85f : 0.7f));
                        }
                        // Weak icons grow by up to 25% and resisted ones shrink by up to 15%; env
                        // 0.5 gives 1.125 or 0.925.
                        icon.rectTransform.localScale = Vector3.one * (1f + (weak ? 0.25f : -0.15f) * env);
                    }
                }
                // Entries are dropped once no icon is still flashing, or when the UI is gone.
                if (!anyLive) { if (w != null) w.Flashing = false; _flashingIcons.RemoveAt(e); }
            }
        }
        private bool ImmunityShown(int kind)
        {
            // The partial setting hides immunities to chop, pickaxe and spirit; All shows every
            // immunity.
            ImmunityShow s = _immunityShow.Value;
            if (s == ImmunityShow.Off) return false;
            if (s == ImmunityShow.All) return true;
            return kind != (int)DamageKind.Chop && kind != (int)DamageKind.Pickaxe && kind != (int)DamageKind.Spirit;
        }
        /// <summary>
        /// Ranks come from Classify. -4 (immune or ignore) follows the immunity setting rather than
        /// the resistance setting, and 0 is never shown.
        /// </summary>
        private bool RankShown(int rank, int kind, IconShow show)
        {
            if (rank > 0) return ShowsWeak(show);
            if (rank == -4) return ImmunityShown(kind);
            if (rank < 0) return ShowsResist(show);
            return false;
        }

        /// <summary>
        /// Results are cached per kind. A null result is stored too, but fails the cache check and
        /// is looked up again on the next call.
        /// </summary>
        private static UnityEngine.Sprite FindGameIcon(int kind)
        {
            if (GameIcon[kind] != null) return GameIcon[kind];
            Sprite icon = null;
            Skills.SkillType skill = 0; string status = null;
            switch ((DamageKind)kind)
            {
                case DamageKind.Blunt: skill = Skills.SkillType.Clubs; break;
                case DamageKind.Slash: skill = Skills.SkillType.Swords; break;
                case DamageKind.Pierce: skill = Skills.SkillType.Spears; break;
                case DamageKind.Pickaxe: skill = Skills.SkillType.Pickaxes; break;
                case DamageKind.Chop: skill = Skills.SkillType.Axes; break;
                case DamageKind.Fire: status = "Burning"; break;
                case DamageKind.Frost: status = "Frost"; break;
                case DamageKind.Lightning: status = "Lightning"; break;
                case DamageKind.Poison: status = "Poison"; break;
            }
            // Physical kinds use the matching skill icon from the local player's skills. Skill
            // stays 0 for the other kinds, which sends them to the ObjectDB branch.
            if (skill != 0)
            {
                Skills skills = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
                if (skills != null && skills.m_skills != null)
                    foreach (Skills.SkillDef def in skills.m_skills)
                        if (def != null && def.m_skill == skill) { icon = def.m_icon; break; }
            }
            else if (ObjectDB.instance != null)
            {
                // Elemental kinds use a status effect's icon, found by the stable hash of its
                // name.
                StatusEffect status_effect = status != null ? ObjectDB.instance.GetStatusEffect(status.GetStableHashCode()) : null;
                icon = status_effect != null ? status_effect.m_icon : null;
                // Spirit has no status mapping and takes the first icon of the Ectoplasm item
                // instead.
                if (kind == (int)DamageKind.Spirit)
                {
                    GameObject ectoplasm = ObjectDB.instance.GetItemPrefab("Ectoplasm");
                    ItemDrop drop = ectoplasm != null ? ectoplasm.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                        icon = drop.m_itemData.m_shared.m_icons[0];
                }
            }
            GameIcon[kind] = icon;
            return icon;
        }
        /// <summary>
        /// The flag is set before loading, so failed sprites are not retried. Each kind gets a back
        /// sprite and a "_16" fill variant.
        /// </summary>
        private static void LoadDamageSprites() { if (_spritesLoaded) return; _spritesLoaded = true; for (int k = 0; k < DamageKinds; k++) { DamageBack[k] = LoadSprite(DamageAsset[k]); DamageFill[k] = LoadSprite(DamageAsset[k] + "_16"); } }
        private static UnityEngine.Sprite LoadSprite(string name)
        {
            try
            {
                // Resources are named EnemyHudRework.Assets.<name>.png; a missing resource returns
                // null.
                using (System.IO.Stream s = typeof(EnemyHudReworkPlugin).Assembly.GetManifestResourceStream("EnemyHudRework.Assets." + name + ".png"))
                {
                    if (s == null) return null;
                    byte[] bytes = new byte[s.Length];
                    int read = 0;
                    // Read may return fewer bytes than asked for, so it loops until the buffer is
                    // full or the stream ends.
                    while (read < bytes.Length) { int n = s.Read(bytes, read, bytes.Length - read); if (n <= 0) break; read += n; }
                    Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // The image loader is invoked through reflection; if it is missing or returns
                    // false, no sprite is made.
                    if (LoadImage == null || !(bool)LoadImage.Invoke(null, new object[] { t, bytes, true })) return null;
                    t.filterMode = FilterMode.Bilinear;
                    t.wrapMode = TextureWrapMode.Clamp;
                    // HideAndDontSave keeps the texture and sprite out of the hierarchy and scene
                    // saves, and away from unused-asset unloading.
                    t.hideFlags = HideFlags.HideAndDontSave;
                    Sprite sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
                    sprite.hideFlags = HideFlags.HideAndDontSave;
                    return sprite;
                }
            }
            catch (Exception exception) { Debug.LogWarning("[EnemyHUD] Could not load icon " + name + ": " + exception.Message); return null; }
        }
        /// <summary>
        /// Ranks weakness from 3 (very weak) down to -3 (very resistant). Immune and Ignore share
        /// -4, and every other modifier is 0.
        /// </summary>
        private static int Classify(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.VeryWeak: return 3;
                case HitData.DamageModifier.Weak: return 2;
                case HitData.DamageModifier.SlightlyWeak: return 1;
                case HitData.DamageModifier.SlightlyResistant: return -1;
                case HitData.DamageModifier.Resistant: return -2;
                case HitData.DamageModifier.VeryResistant: return -3;
                case HitData.DamageModifier.Immune:
                case HitData.DamageModifier.Ignore: return -4;
                default: return 0;
            }
        }
        /// <summary>
        /// The default branch reads chop, so Chop and any kind not listed above both map to m_chop.
        /// </summary>
        private static HitData.DamageModifier Modifier(HitData.DamageModifiers m, DamageKind kind)
        {
            switch (kind)
            {
                case DamageKind.Blunt: return m.m_blunt;
                case DamageKind.Slash: return m.m_slash;
                case DamageKind.Pierce: return m.m_pierce;
                case DamageKind.Fire: return m.m_fire;
                case DamageKind.Frost: return m.m_frost;
                case DamageKind.Lightning: return m.m_lightning;
                case DamageKind.Poison: return m.m_poison;
                case DamageKind.Spirit: return m.m_spirit;
                case DamageKind.Pickaxe: return m.m_pickaxe;
                default: return m.m_chop;
            }
        }
    }
}
