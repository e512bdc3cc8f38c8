// Plain stand-in for the game's HitData, Attack and Game: only what the plugin calls, plus what a
// host needs to land a hit. Not the game's code.
// Host: a hit is `new HitData()` with m_damage set and SetAttacker(player), passed to
// target.Damage(hit); or the player's own attack: player.StartAttack(target, false), which lands
// its hit on target on the next frame and then stops.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512
    }

    // One resistance an effect gives, e.g. { m_type = Fire, m_modifier = Resistant }.
    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        // Each pair overrides the modifier of every type it names.
        internal void Apply(List<DamageModPair> pairs)
        {
            foreach (DamageModPair pair in pairs)
            {
                if (pair.m_modifier == DamageModifier.Normal)
                {
                    continue;
                }
                m_blunt = Pick(m_blunt, pair, DamageType.Blunt);
                m_slash = Pick(m_slash, pair, DamageType.Slash);
                m_pierce = Pick(m_pierce, pair, DamageType.Pierce);
                m_chop = Pick(m_chop, pair, DamageType.Chop);
                m_pickaxe = Pick(m_pickaxe, pair, DamageType.Pickaxe);
                m_fire = Pick(m_fire, pair, DamageType.Fire);
                m_frost = Pick(m_frost, pair, DamageType.Frost);
                m_lightning = Pick(m_lightning, pair, DamageType.Lightning);
                m_poison = Pick(m_poison, pair, DamageType.Poison);
                m_spirit = Pick(m_spirit, pair, DamageType.Spirit);
            }
        }

        private static DamageModifier Pick(DamageModifier current, DamageModPair pair, DamageType type)
        {
            return (pair.m_type & type) != 0 ? pair.m_modifier : current;
        }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost +
                m_lightning + m_poison + m_spirit;
        }

        // Physical damage is what staggers.
        public float GetTotalStaggerDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker = ZDOID.None;
    public float m_staggerMultiplier = 1f;
    public float m_backstabBonus = 1f;
    public Skills.SkillType m_skill;

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance != null && m_attacker != ZDOID.None
            ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    // Armor takes ac off the hit, less once the hit is small next to it (never below zero).
    public void ApplyArmor(float ac)
    {
        float total = m_damage.GetTotalDamage();
        if (total <= 0f || ac <= 0f)
        {
            return;
        }
        float after = total > ac * 2f ? total - ac : total * total / (ac * 4f);
        ApplyModifier(after / total);
    }

    // Scales each damage type by the target's modifier for it; significantModifier is the
    // modifier of the type that dealt the most before.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float most = 0f;
        m_damage.m_blunt = Resist(m_damage.m_blunt, modifiers.m_blunt, ref most, ref significantModifier);
        m_damage.m_slash = Resist(m_damage.m_slash, modifiers.m_slash, ref most, ref significantModifier);
        m_damage.m_pierce = Resist(m_damage.m_pierce, modifiers.m_pierce, ref most, ref significantModifier);
        m_damage.m_chop = Resist(m_damage.m_chop, modifiers.m_chop, ref most, ref significantModifier);
        m_damage.m_pickaxe = Resist(m_damage.m_pickaxe, modifiers.m_pickaxe, ref most, ref significantModifier);
        m_damage.m_fire = Resist(m_damage.m_fire, modifiers.m_fire, ref most, ref significantModifier);
        m_damage.m_frost = Resist(m_damage.m_frost, modifiers.m_frost, ref most, ref significantModifier);
        m_damage.m_lightning = Resist(m_damage.m_lightning, modifiers.m_lightning, ref most, ref significantModifier);
        m_damage.m_poison = Resist(m_damage.m_poison, modifiers.m_poison, ref most, ref significantModifier);
        m_damage.m_spirit = Resist(m_damage.m_spirit, modifiers.m_spirit, ref most, ref significantModifier);
    }

    private static float Resist(float damage, DamageModifier modifier, ref float most, ref DamageModifier significant)
    {
        if (damage > most)
        {
            most = damage;
            significant = modifier;
        }
        switch (modifier)
        {
            case DamageModifier.VeryWeak:
                return damage * 2f;
            case DamageModifier.Weak:
                return damage * 1.5f;
            case DamageModifier.SlightlyWeak:
                return damage * 1.25f;
            case DamageModifier.SlightlyResistant:
                return damage * 0.75f;
            case DamageModifier.Resistant:
                return damage * 0.5f;
            case DamageModifier.VeryResistant:
                return damage * 0.25f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore:
                return 0f;
            default:
                return damage;
        }
    }
}

// A weapon's attack. Humanoid.StartAttack copies the weapon's Attack; the copy lands one hit on its
// target on the next frame, then stops. Consecutive attacks with one weapon, each started within
// ChainWindow seconds of the last one ending, walk through m_attackChainLevels.
[Serializable]
public class Attack
{
    private const float ChainWindow = 1f;

    // The skill rolls; the same sequence after each FrameLoop.Reset.
    private static System.Random s_random = new System.Random(0);

    public float m_damageMultiplier = 1f;
    public int m_attackChainLevels;
    public float m_lastChainDamageMultiplier = 2f;
    public float m_staggerMultiplier = 1f;
    public float m_damageMultiplierPerMissingHP;
    public float m_damageMultiplierByTotalHealthMissing;

    private int m_currentAttackCainLevel;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private Character m_target;
    private bool m_hitDone;

    static Attack()
    {
        FrameLoop.Resetting += () => s_random = new System.Random(0);
    }

    internal bool IsDone => m_hitDone;

    internal Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    /// <summary>
    /// Starting an attack here spends no stamina and wears no durability, as the game's attacks do.
    /// </summary>
    internal void Start(Humanoid character, ItemDrop.ItemData weapon, Character target, Attack previousAttack,
        float timeSinceLastAttack)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        m_hitDone = false;
        m_currentAttackCainLevel = 0;
        if (previousAttack != null && previousAttack.m_weapon == weapon && m_attackChainLevels > 1 &&
            previousAttack.m_attackChainLevels == m_attackChainLevels && timeSinceLastAttack < ChainWindow)
        {
            m_currentAttackCainLevel = (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels;
        }
    }

    internal void Update()
    {
        if (!m_hitDone)
        {
            m_hitDone = true;
            DoHit();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
        m_hitDone = true;
    }

    // The weapon's damage (plus its ammo) with the attack's multipliers and a skill roll: the roll is
    // even between skill-based bounds, Lerp(0.4, 1, skill) plus or minus 0.15, clamped to 0..1.
    private void DoHit()
    {
        if (m_target == null || m_target.IsDead())
        {
            return;
        }
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        var hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        if (!string.IsNullOrEmpty(shared.m_ammoType))
        {
            ItemDrop.ItemData ammo = m_character.GetAmmoItem();
            Inventory inventory = m_character.GetInventory();
            if (ammo == null || !inventory.ContainsItem(ammo) || ammo.m_shared.m_ammoType != shared.m_ammoType)
            {
                ammo = inventory.GetAmmoItem(shared.m_ammoType);
            }
            if (ammo == null)
            {
                return;
            }
            // The ammo is only read for its damage; unlike the game, no arrow or other ammo is
            // taken from the inventory.
            hit.m_damage.Add(ammo.GetDamage());
        }
        float skill = Mathf.Lerp(0.4f, 1f, m_character.GetSkillFactor(shared.m_skillType));
        float low = Mathf.Clamp01(skill - 0.15f);
        float roll = low + (float)s_random.NextDouble() * (Mathf.Clamp01(skill + 0.15f) - low);
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_damage.Modify(roll);
        hit.m_damage.Modify(1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f);
        if (m_damageMultiplierPerMissingHP > 0f)
        {
            hit.m_damage.Modify(1f + (m_character.GetMaxHealth() - m_character.GetHealth()) * m_damageMultiplierPerMissingHP);
        }
        if (m_damageMultiplierByTotalHealthMissing > 0f)
        {
            hit.m_damage.Modify(1f + (1f - m_character.GetHealthPercentage()) * m_damageMultiplierByTotalHealthMissing);
        }
        if (m_attackChainLevels > 1 && m_currentAttackCainLevel == m_attackChainLevels - 1)
        {
            hit.m_damage.Modify(m_lastChainDamageMultiplier);
        }
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_skill = shared.m_skillType;
        hit.m_backstabBonus = shared.m_backstabBonus;
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(shared.m_skillType, ref hit);
        m_target.Damage(hit);
    }
}

// The world's settings. Host: add to a GameObject; set the statics as wanted (FrameLoop.Reset puts
// them back).
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_playerDamageRate = 1f;

    // Enemies take DamageScalePerPlayer less damage for each other player within DifficultyScaleRange.
    private const float DamageScalePerPlayer = 0.04f;
    private const float DifficultyScaleRange = 200f;

    public float m_worldLevelEnemyBaseAC;

    static Game()
    {
        FrameLoop.Resetting += () =>
        {
            m_worldLevel = 0;
            m_playerDamageRate = 1f;
        };
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public float GetDifficultyDamageScaleEnemy(Vector3 position)
    {
        int players = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsPlayer() && Vector3.Distance(c.transform.position, position) <= DifficultyScaleRange)
            {
                players++;
            }
        }
        return 1f / (1f + Mathf.Max(0, players - 1) * DamageScalePerPlayer);
    }
}
