// Stand-in for the game's CraftingStation: a workbench whose name recipes name and whose level they need.
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;

    // Stand-in: the level its extensions would give; the host sets it when it places the station.
    public int m_level = 1;

    public int GetLevel() => m_level;

    // Using it opens the crafting panel at this station.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player)) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }
}

// Only compiled: src/Dev places the real game's station extensions.
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}
