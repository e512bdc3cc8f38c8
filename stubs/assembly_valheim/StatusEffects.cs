// Plain stand-in for the game's status effects (SEMan, StatusEffect, SE_Stats, SE_Harpooned,
// SE_Shield): only what the plugin calls, patches or reads by name, plus what a host needs to put
// effects on characters. Not the game's code.
// Host: var burning = new StatusEffect { name = "Burning", m_ttl = 5f, m_icon = sprite };
// character.GetSEMan().AddStatusEffect(burning) adds a copy; an effect's name makes its NameHash(),
// so the SEMan.s_statusEffect... hashes are those of "Burning", "Frost", "Wet", ...
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    // Adds a copy of statusEffect (its Setup runs before it joins the list); one of that name
    // already there is kept, its time restarted when resetTime. The last parameter is unused.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0,
        float skillLevel = 0f, short unused = 0)
    {
        return Add(statusEffect, resetTime, itemLevel, skillLevel);
    }

    // The same for the effect of that name hash in ObjectDB.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0,
        float skillLevel = 0f, short unused = 0)
    {
        StatusEffect prefab = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return Add(prefab, resetTime, itemLevel, skillLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return Remove(se);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return Remove(Find(nameHash));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            Remove(se);
        }
    }

    // SE_Stats effects scale the character's outgoing damage.
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se is SE_Stats stats)
            {
                stats.ModifyAttack(skill, ref hitData);
            }
        }
    }

    // Ticks each effect; the ones done (time out, or a used-up shield) stop and leave.
    internal void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.m_time += dt;
        }
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (se.IsDone())
            {
                Remove(se);
            }
        }
    }

    // A shield on the character takes the hit first.
    internal void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            if (se is SE_Shield shield)
            {
                shield.OnDamaged(hit, attacker);
            }
        }
    }

    // SE_Stats resistances (m_mods) override the character's own modifiers.
    internal void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se is SE_Stats stats)
            {
                mods.Apply(stats.m_mods);
            }
        }
    }

    private StatusEffect Find(int nameHash)
    {
        return m_statusEffects.Find(se => se.NameHash() == nameHash);
    }

    private StatusEffect Add(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect existing = Find(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.m_time = 0f;
            }
            return existing;
        }
        StatusEffect se = statusEffect.Clone();
        se.Setup(m_character);
        if (se is SE_Shield shield)
        {
            shield.SetLevel(itemLevel, skillLevel);
        }
        m_statusEffects.Add(se);
        return se;
    }

    // The effect stops while still on the list, then leaves it.
    private bool Remove(StatusEffect se)
    {
        if (se == null || !m_statusEffects.Contains(se))
        {
            return false;
        }
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }
}

// An effect on a character for m_ttl seconds (0: until removed).
public class StatusEffect : UnityEngine.Object
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public bool m_hidden;
    public bool m_cooldownIcon;

    private Character m_character;
    internal float m_time;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    // Seconds since it started.
    public float GetDuration()
    {
        return m_time;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time >= m_ttl;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
    }

    // A copy with every field and the name (the copy starts unset up, at time 0).
    internal StatusEffect Clone()
    {
        var copy = (StatusEffect)Activator.CreateInstance(GetType());
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.DeclaredOnly;
        for (Type type = GetType(); type.Assembly == typeof(StatusEffect).Assembly; type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(flags))
            {
                field.SetValue(copy, field.GetValue(this));
            }
        }
        copy.name = name;
        copy.m_character = null;
        copy.m_time = 0f;
        return copy;
    }
}

// An effect that changes the character's stats: m_mods resistances apply to its damage modifiers and
// m_damageModifier scales its attacks; the other values are carried for the plugin to read.
public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_speedModifier;
    public float m_damageModifier = 1f;
    public float m_staggerModifier;
    public float m_addArmor;
    public float m_armorMultiplier;
    public HitData.DamageTypes m_percentigeDamageModifiers;

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        hitData.m_damage.Modify(m_damageModifier);
    }
}

public class SE_Harpooned : StatusEffect
{
}

// A bubble that takes the owner's incoming damage until it has taken more than m_totalAbsorbDamage
// (m_absorbDamage plus m_absorbDamagePerSkillLevel per skill level); then, or when its m_ttl runs
// out, SEMan stops it.
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;

    private float m_totalAbsorbDamage;
    private float m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int itemLevel, float skillLevel)
    {
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;
    }

    // Takes the hit; the part past what the bubble still held goes through.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker)
    {
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        float left = Mathf.Max(0f, m_totalAbsorbDamage - m_damage);
        m_damage += damage;
        hit.ApplyModifier(damage > left ? (damage - left) / damage : 0f);
    }

    public override bool IsDone()
    {
        return base.IsDone() || m_damage > m_totalAbsorbDamage;
    }
}
