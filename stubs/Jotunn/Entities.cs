// Stand-in for Jotunn's entities: CustomItem (a clone of a game item) and CustomLocalization.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        // A copy of the base prefab, named `name`, under Jotunn's inactive container; no prefab when the base is missing.
        public CustomItem(string name, string basePrefabName)
        {
            var basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null)
            {
                Logger.LogError("No prefab " + basePrefabName + " to clone for " + name);
                return;
            }
            ItemPrefab = Object.Instantiate(basePrefab, PrefabManager.Instance.Container);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }
    }

    public class CustomLocalization
    {
        // Straight into the game's words for that language.
        public void AddTranslation(string language, Dictionary<string, string> translations) =>
            Localization.instance.AddWords(language, translations);
    }
}
