using System;
using System.IO;
using System.Linq;
using UnityEngine;
using WolfRiding.Example;
using Xunit;

namespace WolfRiding.Tests
{
    // The plugin's state is static: every test runs in this one collection, on one game started the
    // way the example starts it.
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<Game> { }

    public sealed class Game
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "wolfriding-tests-" + Environment.ProcessId);

        public Game()
        {
            Directory.CreateDirectory(ConfigFolder);
            Play.Lines(() => Host.Start(ConfigFolder));
        }
    }

    public static class Play
    {
        // What the game prints while the commands run, one command a line.
        public static string Commands(params string[] lines) => Lines(() => { foreach (var line in lines) Host.Execute(line); });

        // Back to the start: on foot at the origin facing +z, panel closed, inventory empty, no
        // creature, station or item on the ground but the player.
        public static void Fresh()
        {
            var me = Player.m_localPlayer;
            if (me.GetDoodadController() != null) me.StopDoodadControl();
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            foreach (var c in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => c != me)) ZNetScene.instance.Destroy(c.gameObject);
            foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(d.gameObject);
            foreach (var s in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)) ZNetScene.instance.Destroy(s.gameObject);
            me.GetInventory().RemoveAll();
            me.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            me.m_body.linearVelocity = Vector3.zero;
            me.SetLookDir(Vector3.forward, 0f);
            Lines(() => EngineLoop.Step());
        }

        public static string Lines(Action action)
        {
            var old = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try { action(); }
            finally { Console.SetOut(old); }
            return text.ToString();
        }
    }
}
