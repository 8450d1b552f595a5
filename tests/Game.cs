using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NovaChitinArmor.Tests;

/// <summary>
/// The host's part, once a test run: BepInEx creates the plugin over a config file that a user has
/// edited, as at a game start. Each test then loads a fresh world through the game stand-in.
/// </summary>
internal static class Game
{
    internal static readonly StringWriter Log = new();
    internal static readonly string ConfigFile = Path.Combine(Path.GetTempPath(), "nca-" + Guid.NewGuid().ToString("N"), "nova.chitinarmor.cfg");

    static Game()
    {
        Paths.ConfigPath = Path.GetDirectoryName(ConfigFile)!;
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, "[Recipe.ChitinLegs]\nCraft = Chitin:7, Iron:1\n");
        Console.SetOut(Log);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    internal static ObjectDB World() => Vanilla.LoadWorld();
    internal static ItemDrop Item(this ObjectDB db, string name) => db.m_items.Find(i => i.name == name).GetComponent<ItemDrop>();
    internal static Recipe Recipe(this ObjectDB db, string item) => db.m_recipes.Find(r => r.name == "Recipe_" + item);
    internal static int Logged(string text) => Log.ToString().Split(text).Length - 1;

    internal static Player Wearing(this ObjectDB db, params string[] items)
    {
        Player player = Vanilla.SpawnPlayer();
        foreach (string item in items) player.EquipItem(db.Item(item).m_itemData);
        return player;
    }

    /// <summary>
    /// Runs the action with config values changed, then puts the old values back.
    /// </summary>
    internal static void With(Action action, params (ConfigEntryBase Entry, object Value)[] changes)
    {
        object[] old = changes.Select(c => c.Entry.BoxedValue).ToArray();
        foreach (var (entry, value) in changes) entry.BoxedValue = value;
        try { action(); }
        finally { for (int i = 0; i < changes.Length; i++) changes[i].Entry.BoxedValue = old[i]; }
    }
}
