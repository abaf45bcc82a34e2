// Stand-in for Jotunn's managers: prefabs, items, localization, GUI, rendering and config sync.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        // Raised once the game's own prefabs can be found (the stand-in game raises it).
        public static event Action OnVanillaPrefabsAvailable;

        // Jotunn's own prefabs (the custom items), by name.
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        private GameObject _container;

        // Inactive, so the clones kept under it never wake, as the game's own prefabs don't.
        internal Transform Container
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("Jotunn prefabs");
                    _container.SetActive(false);
                }
                return _container.transform;
            }
        }

        internal void AddPrefab(GameObject prefab) => _prefabs[prefab.name] = prefab;

        // Jotunn's own prefabs first, then the game's networked prefabs, then its items.
        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var prefab) && prefab != null) return prefab;
            prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        // Stand-in: what the game's start calls once its prefabs exist. A failing handler doesn't stop the others.
        public static void InvokeVanillaPrefabsAvailable()
        {
            if (OnVanillaPrefabsAvailable == null) return;
            foreach (Action handler in OnVanillaPrefabsAvailable.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Logger.LogError("OnVanillaPrefabsAvailable: " + e); }
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        private readonly List<CustomItem> _items = new List<CustomItem>();

        public void AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab == null) return;
            _items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
        }

        // A prefix of ObjectDB.Awake: the items join its m_items before it wakes, and the networked prefabs.
        private static void RegisterItems(ObjectDB __instance)
        {
            foreach (var prefab in Instance._items.Select(i => i.ItemPrefab).Where(p => p != null))
            {
                if (!__instance.m_items.Contains(prefab)) __instance.m_items.Add(prefab);
                var scene = ZNetScene.instance;
                if (scene == null || scene.m_prefabs.Contains(prefab)) continue;
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }

    public static class GUIManager
    {
        // Stand-in: settable by the host; by default a game started without graphics is headless.
        public static bool Headless { get; set; } =
            Environment.GetCommandLineArgs().Any(a => a == "-nographics" || a == "-batchmode");

        public static bool IsHeadless() => Headless;
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        // Nothing is drawn here: a blank sprite of the asked size, named after what it shows.
        public Sprite Render(RenderRequest renderRequest)
        {
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height);
            var sprite = Sprite.Create(texture, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
            sprite.name = renderRequest.Target.name;
            return sprite;
        }

        public class RenderRequest
        {
            public GameObject Target;
            public Quaternion Rotation = Quaternion.identity;
            public int Width;
            public int Height;
            public float ParticleSimulationTime;
            public bool UseCache;

            public RenderRequest(GameObject target)
            {
                Target = target;
            }
        }
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Stand-in: what a server sync raises once it has set the synchronized values.
        public static void InvokeConfigurationSynchronized() =>
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }
}
