// Plain stand-in for the game's items and their databases (ItemDrop, ItemDrop.ItemData, Inventory,
// ObjectDB, Skills): only what the plugin calls, plus what a host needs to give a character a weapon.
// Not the game's code.
// Host: var sword = new ItemDrop.ItemData(); sword.m_shared.m_damages.m_slash = 20f; ...;
// player.GetInventory().AddItem(sword); player.EquipItem(sword).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Ammo
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            // None unless the weapon has one.
            public Attack m_secondaryAttack;
            // A ranged weapon and its ammo share this name.
            public string m_ammoType = "";
            public Skills.SkillType m_skillType;
            public float m_backstabBonus = 1f;
            public float m_blockPower;
            // Above 1, a block started less than Humanoid.ParryWindow seconds before the hit parries.
            public float m_timedBlockBonus = 1f;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public HitData.DamageTypes GetDamage()
        {
            return m_shared.m_damages;
        }

        public bool HaveSecondaryAttack()
        {
            return m_shared.m_secondaryAttack != null;
        }

        internal bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.TwoHandedWeapon || type == ItemType.Bow;
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item))
        {
            return false;
        }
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    // The first ammo item of that ammo type, from the named prefab when matchPrefabName is given.
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoName &&
                (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)))
            {
                return item;
            }
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed()
    {
    }
}

// The game's lists of status effects and item prefabs. Host: add to a GameObject and fill the lists.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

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

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }
}

// A player's skills: levels 0..100 and the skill list with icons. Player adds one in its Awake.
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Clubs,
        Spears,
        Axes,
        Pickaxes
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillFactor(SkillType skillType)
    {
        return m_levels.TryGetValue(skillType, out float level) ? Mathf.Clamp01(level / 100f) : 0f;
    }

    // Host: sets a skill's level (0..100).
    public void SetSkillLevel(SkillType skill, float level)
    {
        m_levels[skill] = Mathf.Clamp(level, 0f, 100f);
    }

    // Raises the skill by factor levels.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float factor = 1f)
    {
        m_levels.TryGetValue(skill, out float level);
        m_levels[skill] = Mathf.Clamp(level + factor, 0f, 100f);
    }
}
