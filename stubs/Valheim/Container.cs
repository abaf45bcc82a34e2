// Stand-in for the game's Container: a chest (or the wolf's bags) whose inventory lives in a ZDO;
// opening asks the owner, which lets one player in at a time.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    // Set when the container keeps its contents in another object's ZDO (the wolf's bags).
    public ZNetView m_rootObjectOverride;

    public ZNetView m_nview;
    public bool m_inUse;
    public uint m_lastRevision = uint.MaxValue;

    private Inventory m_inventory;
    private bool m_loading;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
        Load();
    }

    // Picks up what another peer saved, unless somebody is moving items in it here.
    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_inUse) Load();
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        RequestOpen(character is Player player ? player.GetPlayerID() : 0L);
        return true;
    }

    public void RequestOpen(long playerID) => m_nview.InvokeRPC("RequestOpen", playerID);

    // On the owner: one user at a time.
    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse())
        {
            m_nview.InvokeRPC(uid, "RPC_OpenResponse", false);
            return;
        }
        m_inUse = true;
        m_nview.InvokeRPC(uid, "RPC_OpenResponse", true);
    }

    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (Player.m_localPlayer == null) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    // The contents into the ZDO; the revision it leaves is the one this container already holds.
    public void Save()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    // The contents from the ZDO, when it changed since the last load or save.
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }
}
