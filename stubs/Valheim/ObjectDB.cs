// Stand-in for the game's ObjectDB: the item prefabs and the crafting recipes.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // Mods hook this to add their items and recipes.
    public void Awake() => instance = this;

    // Searched each time, so items added after Awake are found too.
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}
