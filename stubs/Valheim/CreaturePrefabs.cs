// Stand-in for the game's creature and player prefabs: Wolf, Wolf_cub, Lox with its saddle, Boar
// and Player, built under the game's inactive prefab container.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Create first registers the English words with Localization, then gives each bite item found in
/// the container a default Attack (range 2, angle 90) if it has none; a missing bite is skipped, so
/// the wolves get fewer default items. Each creature starts from Networked, which adds ZNetView and
/// then Rigidbody, before its Humanoid or Player, AI, Tameable and animation parts. The cub is a
/// second wolf set to half scale with 20 health. The lox's Tameable gets no saddle item when
/// SaddleLox is missing from the container.
/// </summary>
public static class CreaturePrefabs
{
    // The game's words for what the creatures show.
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "enemy_wolf", "Wolf" }, { "enemy_wolfcub", "Wolf cub" }, { "enemy_lox", "Lox" }, { "enemy_boar", "Boar" },
        { "hud_pet", "Pet" }, { "hud_tame", "Tame" }, { "hud_tamehungry", "Hungry" }, { "hud_tamehappy", "Happy" },
        { "hud_tamelove", "is happy with you." }, { "hud_tameeats", "eats." }, { "hud_saddle_ready", "is saddled." },
        { "hud_saddle_already", "already has a saddle." }, { "hud_ride", "Ride" }, { "piece_toofar", "Too far" },
        { "msg_nothinghappens", "Nothing happens." }, { "msg_youdied", "You died." },
    };

    // The item prefabs they use (the bites, the lox saddle) are already in the container.
    public static List<GameObject> Create(Transform container)
    {
        Localization.instance.AddWords("English", Words);
        var bites = new List<GameObject>();
        foreach (string name in new[] { "Wolf_Bite", "Wolf_Bite2" })
        {
            Transform bite = container.Find(name);
            if (bite == null) continue;
            ItemDrop.ItemData.SharedData shared = bite.GetComponent<ItemDrop>().m_itemData.m_shared;
            if (shared.m_attack == null) shared.m_attack = new Attack { m_attackAnimation = "attack", m_attackRange = 2f, m_attackAngle = 90f };
            bites.Add(bite.gameObject);
        }

        GameObject wolf = Wolf(container, "Wolf", "$enemy_wolf", bites);
        GameObject cub = Wolf(container, "Wolf_cub", "$enemy_wolfcub", bites);
        // A cub is a half-size wolf that would grow into one.
        cub.transform.localScale = Vector3.one * 0.5f;
        cub.GetComponent<Character>().m_health = 20f;
        cub.AddComponent<Growup>();
        return new List<GameObject> { wolf, cub, Lox(container), Boar(container), PlayerPrefab(container) };
    }

    private static GameObject Wolf(Transform container, string name, string token, List<GameObject> bites)
    {
        GameObject go = Networked(container, name);
        Humanoid wolf = go.AddComponent<Humanoid>();
        wolf.m_name = token;
        wolf.m_faction = Character.Faction.MountainMonsters;
        wolf.m_health = 80f;
        wolf.m_walkSpeed = 3f;
        wolf.m_speed = 6f;
        wolf.m_runSpeed = 9f;
        wolf.m_runTurnSpeed = 200f;
        wolf.m_jumpForce = 10f;
        wolf.m_jumpForceForward = 3f;
        wolf.m_defaultItems = bites.ToArray();
        go.AddComponent<MonsterAI>();
        go.AddComponent<Tameable>().m_fedDuration = 600f;
        go.AddComponent<ZSyncAnimation>();
        WolfBody.Build(go);
        // One star draws the wolf a tenth larger, two stars a fifth.
        LevelEffects levels = go.transform.Find("Visual").gameObject.AddComponent<LevelEffects>();
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f });
        levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f });
        return go;
    }

    private static GameObject Lox(Transform container)
    {
        GameObject go = Networked(container, "Lox");
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 1f, 0f);
        body.size = new Vector3(2f, 2f, 3.5f);
        Humanoid lox = go.AddComponent<Humanoid>();
        lox.m_name = "$enemy_lox";
        lox.m_faction = Character.Faction.PlainsMonsters;
        lox.m_health = 1000f;
        lox.m_walkSpeed = 1.5f;
        lox.m_speed = 3f;
        lox.m_runSpeed = 6f;
        go.AddComponent<MonsterAI>();
        go.AddComponent<ZSyncAnimation>();

        // The saddle on the back, hidden until the lox is saddled.
        var saddle = new GameObject("saddle");
        saddle.transform.SetParent(go.transform, false);
        var seat = new GameObject("attachpoint").transform;
        seat.SetParent(saddle.transform, false);
        seat.localPosition = new Vector3(0f, 2.2f, 0f);
        // Its own box on top of the back, so the saddle can be looked at.
        BoxCollider box = saddle.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 2.2f, 0f);
        box.size = new Vector3(1.9f, 0.6f, 1.6f);
        Sadle sadle = saddle.AddComponent<Sadle>();
        sadle.m_attachPoint = seat;
        sadle.m_detachOffset = new Vector3(-2f, -2.2f, 0f);
        sadle.m_hoverText = "$item_saddlelox";
        sadle.m_maxStamina = 200f;
        sadle.m_staminaRegen = 5f;
        sadle.m_staminaRegenHungry = 2f;
        sadle.m_drownEffects = new EffectList();

        Tameable tameable = go.AddComponent<Tameable>();
        tameable.m_fedDuration = 600f;
        tameable.m_saddle = sadle;
        Transform saddleItem = container.Find("SaddleLox");
        if (saddleItem != null) tameable.m_saddleItem = saddleItem.GetComponent<ItemDrop>();
        return go;
    }

    // A boar has no weapon here, so it never goes for anyone.
    private static GameObject Boar(Transform container)
    {
        GameObject go = Networked(container, "Boar");
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.4f, 0f);
        body.size = new Vector3(0.6f, 0.8f, 1.2f);
        Humanoid boar = go.AddComponent<Humanoid>();
        boar.m_name = "$enemy_boar";
        boar.m_faction = Character.Faction.AnimalsVeg;
        boar.m_health = 10f;
        go.AddComponent<MonsterAI>();
        go.AddComponent<Tameable>().m_fedDuration = 600f;
        go.AddComponent<ZSyncAnimation>();
        return go;
    }

    private static GameObject PlayerPrefab(Transform container)
    {
        GameObject go = Networked(container, "Player");
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        Player player = go.AddComponent<Player>();
        player.m_name = "Player";
        player.m_faction = Character.Faction.Players;
        player.m_health = 100f;
        player.m_walkSpeed = 1.6f;
        go.AddComponent<ZSyncAnimation>();
        var eye = new GameObject("EyePos").transform;
        eye.SetParent(go.transform, false);
        eye.localPosition = new Vector3(0f, 1.7f, 0f);
        player.m_eye = eye;
        return go;
    }

    // ZNetView comes first: its Awake makes the ZDO the other parts read.
    private static GameObject Networked(Transform container, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(container, false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        return go;
    }
}
