// Stand-in for the game's InventoryGui: the inventory panel, with an open container or, at a
// crafting station, the list of what can be crafted or upgraded there.
using System.Collections.Generic;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Container m_currentContainer;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    // What the craft button makes: a new item (no upgrade item) or the next quality of a held one.
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;

    private bool m_visible;
    private bool m_craftTab = true;
    private bool m_upgradeTab = true;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
        m_craftTab = m_upgradeTab = true;
        UpdateCraftingPanel();
    }

    // Closing a container lets the next user in and keeps what was moved.
    public void Hide()
    {
        if (m_currentContainer != null)
        {
            m_currentContainer.m_inUse = false;
            m_currentContainer.Save();
            m_currentContainer = null;
        }
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetCraftingStation(null);
        m_availableRecipes.Clear();
        m_visible = false;
    }

    public void OnTabCraftPressed()
    {
        m_craftTab = true;
        m_upgradeTab = false;
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_craftTab = false;
        m_upgradeTab = true;
        UpdateCraftingPanel();
    }

    // The recipes of the current station that its level reaches: new crafts, then an upgrade row
    // for each held item below its top quality.
    public void UpdateCraftingPanel()
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station == null || ObjectDB.instance == null) return;

        int level = station.GetLevel();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null || recipe.m_craftingStation == null
                || recipe.m_craftingStation.m_name != station.m_name) continue;
            if (m_craftTab && !recipe.m_noCraftOnlyUpgrade && level >= recipe.GetRequiredStationLevel(1))
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1, 1));
            if (!m_upgradeTab) continue;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name != recipe.m_item.m_itemData.m_shared.m_name || item.m_quality >= item.m_shared.m_maxQuality) continue;
                int quality = item.m_quality + 1;
                if (level >= recipe.GetRequiredStationLevel(quality))
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, quality, 1));
            }
        }
    }

    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, canCraft));
    }

    // Crafts m_craftRecipe for the player, as often as multi-crafting asks and the materials allow.
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null) return;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        Inventory inventory = player.GetInventory();
        int times = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        for (int i = 0; i < times; i++)
        {
            int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
            if (upgrade != null && !inventory.GetAllItems().Contains(upgrade)) return;
            if (!player.HaveRequirements(recipe, false, quality, 1)) return;
            player.ConsumeResources(recipe.m_resources, quality, -1, 1);
            if (upgrade != null)
            {
                upgrade.m_quality = quality;
                inventory.Changed();
                continue;
            }
            GameObject prefab = recipe.m_item.gameObject;
            if (inventory.AddItem(prefab.name, recipe.m_amount, quality, m_craftVariant, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, true, true) == null)
            {
                // No room: it lands at the crafter's feet.
                ItemDrop drop = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward, Quaternion.identity).GetComponent<ItemDrop>();
                drop.m_itemData.m_stack = recipe.m_amount;
                drop.m_itemData.m_crafterID = player.GetPlayerID();
                drop.m_itemData.m_crafterName = player.GetPlayerName();
                drop.Save();
            }
        }
    }

    // One row of the recipe list: a new craft (no item) or the upgrade of a held item.
    public struct RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
        public bool CanCraft;

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, bool canCraft)
        {
            Recipe = recipe;
            ItemData = itemData;
            CanCraft = canCraft;
        }
    }
}
