// Stand-in for the game's CraftingStation: a workbench whose name recipes name and whose level they need.
using System.Linq;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;

    // Stand-in: the level before extensions; the host sets it when it places the station.
    public int m_level = 1;

    // One level more for each of this station's extensions standing within its reach.
    public int GetLevel() => m_level + Object.FindObjectsByType<StationExtension>(FindObjectsSortMode.None).Count(e =>
        e.m_craftingStation != null && e.m_craftingStation.name == Utils.GetPrefabName(gameObject)
        && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance);

    // Using it opens the crafting panel at this station.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player)) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }
}

// An extension that raises its station's level while it stands within reach.
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}
