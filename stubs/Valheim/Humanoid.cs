// Stand-in for the game's Humanoid: a character with an inventory, its default items (a wolf's
// bites) and a weapon to attack with.
using UnityEngine;

public class Humanoid : Character
{
    // A swing lasts this long, and its hit lands this far into it.
    private const float AttackSeconds = 0.6f;
    private const float HitSeconds = 0.3f;

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;

    private ItemDrop.ItemData m_attackWeapon;
    private float m_attackStart = -10f;
    private bool m_hitPending;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        GiveDefaultItems();
    }

    // The default items go into the inventory, and the first of them into the hand.
    private void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
            if (prefab != null) m_inventory.AddItem(prefab, 1);
        if (m_inventory.NrOfItems() > 0) EquipItem(m_inventory.GetAllItems()[0], false);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_hitPending && Time.time - m_attackStart >= HitSeconds)
        {
            m_hitPending = false;
            LandHit();
        }
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    // A weapon goes to the hand; anything else is just worn.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
        {
            if (m_rightItem != null) m_rightItem.m_equipped = false;
            m_rightItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    public override bool InAttack() => m_attackWeapon != null && Time.time - m_attackStart < AttackSeconds;

    // Swings the weapon in hand; its hit lands on whoever is ahead when the swing gets there.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsDead() || InAttack()) return false;
        m_attackWeapon = weapon;
        m_attackStart = Time.time;
        m_hitPending = true;
        return true;
    }

    // The nearest enemy within the weapon's reach and in front of the swing takes its damage.
    private void LandHit()
    {
        ItemDrop.ItemData.SharedData shared = m_attackWeapon.m_shared;
        float reach = shared.m_attack != null ? shared.m_attack.m_attackRange : shared.m_aiAttackRange;
        float angle = shared.m_attack != null ? shared.m_attack.m_attackAngle : 90f;

        Character target = null;
        float best = float.MaxValue;
        foreach (Character c in s_characters)
        {
            if (c == this || c.IsDead() || !BaseAI.IsEnemy(this, c)) continue;
            Vector3 to = c.transform.position - transform.position;
            to.y = 0f;
            float distance = to.magnitude;
            if (distance > reach || distance >= best || Vector3.Angle(transform.forward, to) > angle / 2f) continue;
            best = distance;
            target = c;
        }
        if (target == null) return;

        HitData hit = new HitData();
        hit.m_damage = shared.m_damages;
        hit.m_point = target.transform.position + Vector3.up;
        hit.m_dir = (target.transform.position - transform.position).normalized;
        hit.SetAttacker(this);
        target.Damage(hit);
    }
}
