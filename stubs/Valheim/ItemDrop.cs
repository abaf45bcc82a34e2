// Stand-in for the game's ItemDrop: an item lying in the world, and the item data it carries.
using System;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The copy's own reference points at itself; the prefab it was made from is the one to drop again.
        m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    // The ground is flat: a dropped item that has landed stays where it landed.
    private void FixedUpdate()
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null && transform.position.y <= 0f && body.linearVelocity.y <= 0f) body.linearVelocity = Vector3.zero;
    }

    // The item data into the ZDO, so the item keeps it.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, m_itemData.m_crafterName);
    }

    // What the ZDO does not hold stays as the prefab has it.
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, m_itemData.m_crafterName);
    }

    // Puts a copy of the item on the ground; amount 0 keeps its whole stack.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public bool m_equipped;

        [NonSerialized]
        public GameObject m_dropPrefab;

        public SharedData m_shared = new SharedData();

        // The shared data stays shared, as between the prefab and every item made from it.
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)] : null;
        }

        // Name, description and what the item is at that quality, with the game's "$" tokens.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool compact = false)
        {
            SharedData shared = item.m_shared;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            var text = new StringBuilder();
            text.Append(shared.m_name);
            // A compact tooltip leaves the description out.
            if (!compact && shared.m_description != "") text.Append('\n').Append(shared.m_description);
            if (shared.m_maxQuality > 1) text.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            text.Append("\n$item_weight: <color=orange>").Append((shared.m_weight * stack).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append("</color>");
            if (shared.m_damages.m_slash > 0f) text.Append("\n$inventory_slash: <color=orange>").Append(shared.m_damages.m_slash).Append("</color>");
            if (!crafting && !string.IsNullOrEmpty(item.m_crafterName)) text.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName).Append("</color>");
            return text.ToString();
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public bool m_teleportable = true;
            public int m_value;
            public float m_scaleByQuality;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
            public string m_setName = "";
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;

            // A weapon's hit and how the AI uses it.
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public float m_attackForce;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }

        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            TwoHandedWeapon,
            Trophy,
            Misc
        }
    }
}
