// Stand-in for starting the game into a world: the game's prefabs, its managers, the local player
// and the camera, in the order the real game makes them.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class StandInGame
{
    // The materials and the trophy: (prefab, English name, weight, type).
    private static readonly (string Prefab, string English, float Weight, ItemDrop.ItemData.ItemType Type)[] Items =
    {
        ("DeerHide", "Deer hide", 1f, ItemDrop.ItemData.ItemType.Material),
        ("LeatherScraps", "Leather scraps", 0.5f, ItemDrop.ItemData.ItemType.Material),
        ("WolfPelt", "Wolf pelt", 1f, ItemDrop.ItemData.ItemType.Material),
        ("Iron", "Iron", 1f, ItemDrop.ItemData.ItemType.Material),
        ("LoxPelt", "Lox pelt", 1f, ItemDrop.ItemData.ItemType.Material),
        ("LinenThread", "Linen thread", 0.2f, ItemDrop.ItemData.ItemType.Material),
        ("BlackMetal", "Black metal", 1f, ItemDrop.ItemData.ItemType.Material),
        ("ScaleHide", "Scale hide", 1f, ItemDrop.ItemData.ItemType.Material),
        ("Carapace", "Carapace", 1f, ItemDrop.ItemData.ItemType.Material),
        ("JuteBlue", "Blue jute", 0.5f, ItemDrop.ItemData.ItemType.Material),
        ("AskHide", "Asksvin hide", 1f, ItemDrop.ItemData.ItemType.Material),
        ("FlametalNew", "Flametal", 1f, ItemDrop.ItemData.ItemType.Material),
        ("MorgenSinew", "Morgen sinew", 0.5f, ItemDrop.ItemData.ItemType.Material),
        ("Chain", "Chain", 1f, ItemDrop.ItemData.ItemType.Material),
        ("Eitr", "Refined eitr", 0.5f, ItemDrop.ItemData.ItemType.Material),
        ("CharredBone", "Charred bone", 0.5f, ItemDrop.ItemData.ItemType.Material),
        ("YggdrasilWood", "Yggdrasil wood", 1f, ItemDrop.ItemData.ItemType.Material),
        ("Wood", "Wood", 2f, ItemDrop.ItemData.ItemType.Material),
        ("Stone", "Stone", 2f, ItemDrop.ItemData.ItemType.Material),
        ("TrophyWolf", "Wolf trophy", 2f, ItemDrop.ItemData.ItemType.Trophy),
    };

    // The game's own words for the labels and pieces the stand-in shows.
    private static readonly (string Key, string English, string German)[] Words =
    {
        ("item_saddlelox", "Lox saddle", "Loxsattel"), ("item_wolf_bite", "Bite", "Biss"), ("item_wolf_bite2", "Bite", "Biss"),
        ("piece_chestwood", "Chest", "Truhe"), ("item_quality", "Quality", "Qualität"), ("item_weight", "Weight", "Gewicht"),
        ("item_crafter", "Crafted by", "Hergestellt von"), ("inventory_slash", "Slash", "Hieb"), ("msg_inuse", "It is in use.", "Wird gerade benutzt."),
    };

    // The game starting into the world "main", after the plugins have loaded.
    public static void Start()
    {
        // The start menu first: its ObjectDB wakes outside the world, as the game's does.
        SceneManager.LoadScene("start");
        var container = new GameObject("_StandInPrefabs");
        container.SetActive(false);

        var items = new List<GameObject>();
        var words = new Dictionary<string, string>();
        foreach (var item in Items)
        {
            items.Add(Item(container, item.Prefab, item.Weight, item.Type, 50));
            words["item_" + item.Prefab.ToLowerInvariant()] = item.English;
        }
        items.Add(SaddleLox(container));
        // The wolf's two bites, which it alternates.
        foreach (string bite in new[] { "Wolf_Bite", "Wolf_Bite2" })
        {
            GameObject prefab = Item(container, bite, 0f, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_slash = 20f;
            items.Add(prefab);
        }
        var german = new Dictionary<string, string>();
        foreach (var word in Words) { words[word.Key] = word.English; german[word.Key] = word.German; }
        Localization.instance.AddWords("English", words);
        Localization.instance.AddWords("German", german);

        var prefabs = new List<GameObject>(items);
        prefabs.Add(Chest(container));
        foreach (string station in new[] { "forge", "piece_artisanstation", "blackforge" }) prefabs.Add(Station(container, station));
        // Extensions: one for the forge, two for the black forge.
        foreach (var (ext, station) in new[] { ("forge_ext1", "forge"), ("blackforge_ext1", "blackforge"), ("blackforge_ext2", "blackforge") })
        {
            GameObject go = Prefab(container, ext, new Vector3(0.8f, 1f, 0.8f));
            go.AddComponent<StationExtension>().m_craftingStation = prefabs.Find(p => p.name == station).GetComponent<CraftingStation>();
            prefabs.Add(go);
        }
        prefabs.AddRange(CreaturePrefabs.Create(container.transform));

        // The game's managers wake together once their prefab lists are filled in.
        var game = new GameObject("_GameMain");
        game.SetActive(false);
        game.AddComponent<ZNet>();
        game.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        ObjectDB db = game.AddComponent<ObjectDB>();
        db.m_items.AddRange(items);
        game.AddComponent<FejdStartup>();
        game.AddComponent<MessageHud>();
        game.AddComponent<InventoryGui>();
        // The world's flat ground, its weather and the HUD.
        game.AddComponent<ZoneSystem>();
        game.AddComponent<EnvMan>();
        game.AddComponent<Hud>();
        WorldGenerator.instance = new WorldGenerator();
        game.SetActive(true);

        // Into the world: mods add their prefabs, then the world's ObjectDB wakes with them.
        SceneManager.LoadScene("main");
        Jotunn.Managers.PrefabManager.InvokeVanillaPrefabsAvailable();
        db.Awake();

        GameObject player = prefabs.Find(prefab => prefab.GetComponent<Player>() != null);
        UnityEngine.Object.Instantiate(player, Vector3.zero, Quaternion.identity);
        var camera = new GameObject("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
    }

    // An item prefab: its token is "$item_" + its name in lower case.
    private static GameObject Item(GameObject container, string name, float weight, ItemDrop.ItemData.ItemType type, int maxStack)
    {
        GameObject go = Prefab(container, name, new Vector3(0.3f, 0.2f, 0.3f));
        go.AddComponent<Rigidbody>();
        ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_maxStackSize = maxStack;
        // A blank icon of the game's size, named after the item.
        Sprite icon = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        shared.m_icons = new[] { icon };
        return go;
    }

    // The lox saddle, with its model on a child as the game's items have it.
    private static GameObject SaddleLox(GameObject container)
    {
        GameObject go = Item(container, "SaddleLox", 10f, ItemDrop.ItemData.ItemType.Misc, 1);
        var model = new GameObject("model");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "saddle" };
        model.AddComponent<MeshRenderer>();
        return go;
    }

    private static GameObject Chest(GameObject container)
    {
        GameObject go = Prefab(container, "piece_chest_wood", new Vector3(1.2f, 0.8f, 0.6f));
        go.AddComponent<Piece>();
        Container chest = go.AddComponent<Container>();
        chest.m_name = "$piece_chestwood";
        chest.m_width = 5;
        chest.m_height = 2;
        chest.m_bkg = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        return go;
    }

    // A station's name is "$piece_" + its prefab name without a leading "piece_".
    private static GameObject Station(GameObject container, string name)
    {
        GameObject go = Prefab(container, name, new Vector3(1.5f, 1.5f, 1.5f));
        go.AddComponent<Piece>();
        go.AddComponent<CraftingStation>().m_name = "$piece_" + (name.StartsWith("piece_") ? name.Substring(6) : name);
        return go;
    }

    // A networked prefab under the inactive container, with a box to hover and hit.
    private static GameObject Prefab(GameObject container, string name, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(container.transform, false);
        go.AddComponent<ZNetView>();
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }
}
