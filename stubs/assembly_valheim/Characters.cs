// Plain stand-in for the game's characters (Character, Humanoid, Player, BaseAI, CharacterAnimEvent,
// WeakSpot, Sadle): only what the plugin calls, patches or reads by name, plus what a host needs to
// build a world. Not the game's code.
// Host, a creature: var go = new GameObject("Boar"); go.AddComponent<ZNetView>() first (its ZDO);
// var boar = go.AddComponent<Character>(); boar.m_name = "Boar"; boar.SetMaxHealth(120f);
// boar.SetHealth(57.3f); boar.SetLevel(5); boar.m_damageModifiers.m_fire = HitData.DamageModifier.Weak;
// go.AddComponent<BaseAI>().SetAlerted(true). A SphereCollider on it gives its size (centre and top
// point; without one they are 1 m and 2 m above its position) and lets the local player's crosshair
// find it. To stagger, set m_staggerDamageFactor and give it an Animator whose controller has a
// non-looping state "stagger" tagged "stagger" that exits to another state; the components are
// picked up in Awake and again in Start.
// The local player: new GameObject("Player") with ZNetView, then Player; SetLocalPlayer(); OnSpawned().
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Boss
    }

    // A full stagger bar drains in this many seconds.
    private const float StaggerDrainTime = 5f;

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_staggerHash = ZSyncAnimation.GetHash("stagger");

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_hideHud;
    // Stagger threshold = max health * this; 0 can't be staggered.
    public float m_staggerDamageFactor;
    public HitData.DamageModifiers m_damageModifiers;
    public Action<float, Character> m_onDamaged;

    private ZNetView m_nview;
    private Animator m_animator;
    private CharacterAnimEvent m_animEvent;
    private BaseAI m_baseAI;
    private SphereCollider m_collider;
    private SEMan m_seman;
    private float m_health = 100f;
    private float m_maxHealth = 100f;
    private int m_level = 1;
    private bool m_tamed;
    private bool m_dead;
    private float m_staggerDamage;
    private float m_backstabTime = -99999f;

    static Character()
    {
        FrameLoop.Resetting += () => s_characters.Clear();
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        FindComponents();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start()
    {
        FindComponents();
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // Effects tick, stagger drains; at 0 health the character dies (a non-player is destroyed).
    protected virtual void Update()
    {
        if (m_dead)
        {
            return;
        }
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        UpdateStagger(dt);
        if (GetHealth() <= 0f)
        {
            m_dead = true;
            if (!IsPlayer())
            {
                Destroy(gameObject);
            }
        }
    }

    private void FindComponents()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_animator == null)
        {
            m_animator = GetComponentInChildren<Animator>(true);
        }
        if (m_animEvent == null && m_animator != null)
        {
            m_animEvent = m_animator.GetComponent<CharacterAnimEvent>();
        }
        if (m_baseAI == null)
        {
            m_baseAI = GetComponent<BaseAI>();
        }
        if (m_collider == null)
        {
            m_collider = GetComponentInChildren<SphereCollider>(true);
        }
    }

    public float GetHealth()
    {
        return m_health;
    }

    public float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public float GetHealthPercentage()
    {
        return m_maxHealth > 0f ? m_health / m_maxHealth : 0f;
    }

    // Clamped to 0..max health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        m_health = Mathf.Clamp(health, 0f, m_maxHealth);
    }

    // Health above the new maximum comes down to it.
    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        m_health = Mathf.Min(m_health, health);
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public virtual string GetHoverName()
    {
        return m_name;
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    // Its own modifiers (a weak spot's instead), overridden by its effects' resistances.
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = weakspot != null ? weakspot.m_damageModifiers : m_damageModifiers;
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    public Vector3 GetCenterPoint()
    {
        return m_collider != null ? m_collider.transform.TransformPoint(m_collider.center) : transform.position + Vector3.up;
    }

    public Vector3 GetTopPoint()
    {
        return m_collider != null
            ? GetCenterPoint() + Vector3.up * (m_collider.radius * m_collider.transform.lossyScale.y)
            : transform.position + Vector3.up * 2f;
    }

    public Vector3 GetHeadPoint()
    {
        return GetTopPoint();
    }

    public float GetStaggerPercentage()
    {
        float threshold = GetMaxHealth() * m_staggerDamageFactor;
        return threshold > 0f ? Mathf.Clamp01(m_staggerDamage / threshold) : 0f;
    }

    // The animator is in (or going into) a state tagged "stagger".
    public bool IsStaggering()
    {
        if (m_animator == null || !m_animator.isActiveAndEnabled)
        {
            return false;
        }
        return (m_animator.IsInTransition(0) && m_animator.GetNextAnimatorStateInfo(0).tagHash == s_staggerHash) ||
            m_animator.GetCurrentAnimatorStateInfo(0).tagHash == s_staggerHash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStagger(float dt)
    {
        float threshold = GetMaxHealth() * m_staggerDamageFactor;
        m_staggerDamage = threshold > 0f ? Mathf.Max(0f, m_staggerDamage - threshold / StaggerDrainTime * dt) : 0f;
    }

    // Stagger damage past the threshold staggers and starts over from 0.
    private void AddStaggerDamage(float damage)
    {
        float threshold = GetMaxHealth() * m_staggerDamageFactor;
        if (threshold <= 0f || damage <= 0f)
        {
            return;
        }
        m_staggerDamage += damage;
        if (m_staggerDamage >= threshold)
        {
            m_staggerDamage = 0f;
            Stagger();
        }
    }

    // Plays the animator's "stagger" state (from its next update).
    internal void Stagger()
    {
        if (m_animator != null && m_animator.runtimeAnimatorController != null)
        {
            m_animator.Play(s_staggerHash);
        }
    }

    // One process: the hit goes straight to RPC_Damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    // In order: a block, the backstab bonus (unalerted AI), x2 on a staggering non-player, the
    // damage modifiers, for a player's hit on a non-player the world level armor, difficulty scale
    // and player damage rate, then a shield; what is left comes off health and, if it lives, adds
    // physical damage * m_staggerMultiplier to stagger. An enemy hit alerts the AI.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || GetHealth() <= 0f || hit == null)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (this is Humanoid humanoid)
        {
            humanoid.BlockAttack(hit, attacker);
        }
        if (hit.m_backstabBonus > 1f && m_baseAI != null && !m_baseAI.IsAlerted())
        {
            hit.ApplyModifier(hit.m_backstabBonus);
            m_backstabTime = Time.time;
        }
        if (IsStaggering() && !IsPlayer())
        {
            hit.ApplyModifier(2f);
        }
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier _);
        if (!IsPlayer() && attacker is Player)
        {
            if (Game.m_worldLevel > 0 && Game.instance != null)
            {
                hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
            }
            if (Game.instance != null)
            {
                hit.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(transform.position));
            }
            hit.ApplyModifier(Game.m_playerDamageRate);
        }
        m_seman.OnDamaged(hit, attacker);
        float damage = hit.GetTotalDamage();
        if (damage > 0f)
        {
            SetHealth(GetHealth() - damage);
        }
        if (GetHealth() > 0f)
        {
            AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier);
        }
        if (m_baseAI != null && attacker != null && BaseAI.IsEnemy(this, attacker))
        {
            m_baseAI.SetAlerted(true);
        }
        m_onDamaged?.Invoke(damage, attacker);
    }
}

public class Humanoid : Character
{
    // A block with a m_timedBlockBonus above 1 started less than this many seconds ago parries.
    private const float ParryWindow = 0.25f;

    [SerializeField]
    private ItemDrop m_unarmedWeapon;
    private Attack m_currentAttack;
    private Attack m_previousAttack;
    private float m_lastAttackTime = -99999f;
    // Seconds since the block started; -1 while not blocking.
    private float m_blockTimer = -1f;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_ammoItem;
    private ItemDrop.ItemData m_hiddenRightItem;
    private ItemDrop.ItemData m_hiddenLeftItem;
    private readonly Inventory m_inventory = new Inventory();

    // The attack in progress lands its hit, then stops; a block's timer runs.
    protected override void Update()
    {
        base.Update();
        if (m_blockTimer >= 0f)
        {
            m_blockTimer += Time.deltaTime;
        }
        if (m_currentAttack != null)
        {
            m_currentAttack.Update();
            if (m_currentAttack.IsDone)
            {
                Attack done = m_currentAttack;
                done.Stop();
                m_previousAttack = done;
                m_lastAttackTime = Time.time;
                m_currentAttack = null;
            }
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // The weapon in hand, else the unarmed weapon (if it has one).
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetAmmoItem()
    {
        return m_ammoItem;
    }

    private ItemDrop.ItemData GetCurrentBlocker()
    {
        return m_leftItem ?? GetCurrentWeapon();
    }

    // One-handed weapons go in the right hand, shields in the left, two-handed weapons and bows take
    // both; ammo goes in the ammo slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
                m_rightItem = item;
                m_leftItem = null;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                m_leftItem = item;
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon)
                {
                    m_rightItem = null;
                }
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
        if (m_leftItem == item)
        {
            m_leftItem = null;
        }
        if (m_ammoItem == item)
        {
            m_ammoItem = null;
        }
        SetupEquipment();
    }

    // Puts the hand items away until ShowHandItems.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null)
        {
            return;
        }
        m_hiddenRightItem = m_rightItem;
        m_hiddenLeftItem = m_leftItem;
        m_rightItem = null;
        m_leftItem = null;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems()
    {
        if (m_hiddenRightItem == null && m_hiddenLeftItem == null)
        {
            return;
        }
        m_rightItem = m_hiddenRightItem;
        m_leftItem = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        SetupEquipment();
    }

    // Runs after every equipment change.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupEquipment()
    {
    }

    // Host: raise (true) or lower (false) the block.
    public void SetBlocking(bool blocking)
    {
        m_blockTimer = blocking ? Mathf.Max(0f, m_blockTimer) : -1f;
    }

    // While blocking with a blocker, the hit loses the blocker's m_blockPower (times its
    // m_timedBlockBonus on a parry, which also staggers the attacker).
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (m_blockTimer < 0f || blocker == null)
        {
            return false;
        }
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer < ParryWindow;
        float power = blocker.m_shared.m_blockPower * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        float total = hit.GetTotalDamage();
        if (total > 0f)
        {
            hit.ApplyModifier(Mathf.Max(0f, total - power) / total);
        }
        if (parry && attacker != null)
        {
            attacker.Stagger();
        }
        return true;
    }

    // Starts the weapon's primary or secondary attack; its hit lands on target at the next update.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_currentAttack != null || IsDead())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null)
        {
            return false;
        }
        m_currentAttack = attack.Clone();
        m_currentAttack.Start(this, weapon, target, m_previousAttack, Time.time - m_lastAttackTime);
        return true;
    }
}

public class Player : Humanoid
{
    // How far the crosshair finds creatures.
    private const float MaxHoverDistance = 50f;
    private static readonly RaycastHit[] s_hits = new RaycastHit[64];

    public static Player m_localPlayer;

    private Skills m_skills;
    private Character m_hoveringCreature;
    private string m_playerName = "";
    private bool m_crouching;

    static Player()
    {
        FrameLoop.Resetting += () => m_localPlayer = null;
    }

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
        if (m_skills == null)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        base.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy()
    {
        if (ReferenceEquals(m_localPlayer, this))
        {
            m_localPlayer = null;
        }
        base.OnDestroy();
    }

    protected override void Update()
    {
        base.Update();
        if (ReferenceEquals(m_localPlayer, this))
        {
            FindHoverCreature();
        }
    }

    // The character whose collider is the nearest one (not the player's own) on the ray through the
    // middle of the main camera's view, within MaxHoverDistance.
    private void FindHoverCreature()
    {
        m_hoveringCreature = null;
        Camera camera = Utils.GetMainCamera();
        if (camera == null)
        {
            return;
        }
        int count = Physics.RaycastNonAlloc(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), s_hits,
            MaxHoverDistance, ~0, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            Character c = s_hits[i].collider.GetComponentInParent<Character>();
            if (!ReferenceEquals(c, this) && s_hits[i].distance < nearest)
            {
                nearest = s_hits[i].distance;
                m_hoveringCreature = c;
            }
        }
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_hoveringCreature = null;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    public override string GetHoverName()
    {
        return m_playerName;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public void SetPlayerName(string name)
    {
        m_playerName = name;
    }

    public bool IsCrouching()
    {
        return m_crouching;
    }

    public void SetCrouch(bool crouch)
    {
        m_crouching = crouch;
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills.GetSkillFactor(skill);
    }

    public Character GetHoverCreature()
    {
        return m_hoveringCreature;
    }
}

// A creature's awareness. Host: add beside the Character.
public class BaseAI : MonoBehaviour
{
    private bool m_alerted;
    private Character m_targetCreature;

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public bool HaveTarget()
    {
        return m_targetCreature != null;
    }

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
    }

    // Characters of different factions are enemies; a tamed creature sides with the players.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        return Side(a) != Side(b);
    }

    private static Character.Faction Side(Character c)
    {
        return c.IsTamed() ? Character.Faction.Players : c.m_faction;
    }
}

// Beside a character's Animator. The hit pause fields the plugin reads (nothing pauses here).
public class CharacterAnimEvent : MonoBehaviour
{
    private float m_pauseTimer;
    private float m_pauseSpeed = 1f;
}

// A part of a creature with its own damage modifiers.
public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

public class Sadle : MonoBehaviour
{
}
