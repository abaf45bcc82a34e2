// Stand-in for the game's Tameable: a creature that can be tamed, fed, petted and saddled.
using UnityEngine;

public class Tameable : MonoBehaviour, Interactable, Hoverable
{
    // Seconds a meal lasts.
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public string m_levelUpOwnerSkill = "";
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);

    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        if (m_character != null) m_character.m_onDeath += OnDeath;
        SetSaddle(HaveSaddle());
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    // Taming also feeds it.
    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
        Feed();
    }

    private void Feed()
    {
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    // Hungry once a meal's time has passed since the last feeding.
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return (ZNet.instance.GetTime().Ticks - last) / (double)System.TimeSpan.TicksPerSecond > m_fedDuration;
    }

    public bool HaveSaddle() => m_saddle != null && m_nview != null && m_nview.IsValid()
                                && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);

    public void RPC_SetSaddle(long sender, bool enabled) => SetSaddle(enabled);

    public void SetSaddle(bool enabled)
    {
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : "";

    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string text = GetHoverName();
        if (IsTamed())
        {
            text += " ( $hud_tame, " + (IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy") + " )";
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
        }
        return Localization.instance.Localize(text);
    }

    // E pets a tame creature; Shift+E takes its saddle off.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed()) return false;
        if (alt) return DropSaddle(user.transform.position);
        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize(GetHoverName() + " $hud_tamelove"));
        return true;
    }

    // Its saddle item saddles a tame creature; food it eats feeds it.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || item == null || !IsTamed()) return false;
        string name = item.m_shared.m_name;
        if (m_saddleItem != null && m_saddle != null && name == m_saddleItem.m_itemData.m_shared.m_name)
        {
            if (HaveSaddle())
            {
                user.Message(MessageHud.MessageType.Center, Localization.instance.Localize(GetHoverName() + " $hud_saddle_already"));
                return true;
            }
            m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
            m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
            user.GetInventory().RemoveItem(item, 1);
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize(GetHoverName() + " $hud_saddle_ready"));
            return true;
        }
        if (m_monsterAI != null && m_monsterAI.m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == name))
        {
            user.GetInventory().RemoveItem(item, 1);
            Feed();
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize(GetHoverName() + " $hud_tameeats"));
            return true;
        }
        return false;
    }

    // Drops the saddle item by the creature; false when it has none.
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
        if (m_saddleItem != null)
            Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity);
        return true;
    }

    private void OnDeath()
    {
        if (m_dropSaddleOnDeath && m_nview.IsOwner()) DropSaddle(transform.position);
    }
}
