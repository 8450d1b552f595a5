// The start: plays the host's part for the mod. BepInEx's: create the plugin, so that its Awake runs. The
// game's: load the world, spawn a player at the forge with the crafting screen, equip the chitin set, the cape
// and a belt, run the weather, then show the worn look on both body models. Pass -nographics to run headless.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using MagicaCloth2;
using NovaChitinArmor;
using UnityEngine;

// Must be set before the plugin is created. The BaseUnityPlugin constructor builds its config file
// path from Paths.ConfigPath, and it reads any existing file there at that moment.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
// The manager object is active, so AddComponent runs the plugin's Awake at once, before the world
// is loaded below.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, "nova.chitinarmor.cfg"));
// The language is chosen before any Localize call, so the names and descriptions printed below
// come from the English table.
Localization.instance.SetupLanguage("English");
ObjectDB db = Vanilla.LoadWorld();
string Text(string key) => Localization.instance.Localize(key);
// Find returns null for an unknown prefab name, so a misspelt name here ends in a
// NullReferenceException.
ItemDrop Item(string name) => db.m_items.Find(i => i.name == name).GetComponent<ItemDrop>();

Console.WriteLine("\nItems:");
foreach (string name in new[] { "ChitinHelmet", "ChitinChest", "ChitinLegs", "ChitinCape" })
{
    var shared = Item(name).m_itemData.m_shared;
    // Modifiers are listed only when the set effect is an SE_Stats. Any other effect type, or
    // none, leaves mods as an empty string.
    string mods = shared.m_setStatusEffect is SE_Stats stats ? " (" + string.Join(", ", stats.m_mods.Select(m => m.m_type + " " + m.m_modifier)) + ")" : "";
    Console.WriteLine($"  {name}: {Text(shared.m_name)} - {Text(shared.m_description)} armor {shared.m_armor} +{shared.m_armorPerLevel}/level, max quality {shared.m_maxQuality}, " +
        $"set '{shared.m_setName}' x{shared.m_setSize} {(shared.m_setStatusEffect ? Text(shared.m_setStatusEffect.m_name) : "-")}{mods}, " +
        $"equip effect {(shared.m_equipStatusEffect ? Text(shared.m_equipStatusEffect.m_name) : "-")}, icons {shared.m_icons.Length}");
}
// Shows the lookup under a language that has no entries for the mod's keys. Only the printed text
// tells what that lookup falls back to.
Localization.instance.SetupLanguage("Swedish");
Console.WriteLine($"  after switching to Swedish (not in the table): {Text("$nca_helmet")}, {Text("$nca_cape")}");

Console.WriteLine("\nRecipes (cost at quality 1, 2, 3, 4):");
// Only recipes whose prefab name starts with Recipe_Chitin are listed, and a null station prints
// as "no station". Each resource shows GetAmount for qualities 1 to 4 as four numbers joined by
// slashes.
foreach (Recipe recipe in db.m_recipes.Where(r => r.name.StartsWith("Recipe_Chitin")))
    Console.WriteLine($"  {recipe.name}: {recipe.m_craftingStation?.m_name ?? "no station"} level {recipe.m_minStationLevel}: " +
        string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " " + string.Join("/", Enumerable.Range(1, 4).Select(r.GetAmount)))));

Player player = Vanilla.SpawnPlayer();
// The station is set before GetAvailableRecipes, so the recipes are gathered with the player
// standing at the forge.
player.SetCraftingStation(ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>());
var available = new List<Recipe>();
player.GetAvailableRecipes(ref available);
var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
gui.UpdateRecipeList(available);
Console.WriteLine("\nCrafting rows at the forge:");
foreach (var row in gui.m_availableRecipes)
    Console.WriteLine($"  {row.Recipe.name} ({row.ItemData.m_shared.m_itemType}) at y {((RectTransform)row.InterfaceElement.transform).anchoredPosition.y}");

VisEquipment vis = player.m_visEquipment;
Console.WriteLine("\nEquipping, body mesh triangles after each:");
foreach (string name in new[] { "ChitinHelmet", "ChitinChest", "ChitinLegs", "ChitinCape", "BeltStrength" })
{
    // Pieces are equipped one at a time and the visuals are refreshed after each, so every line
    // shows the body mesh after that piece. A triangle count is the index count over 3: 1200
    // indices give 400 triangles, compared against model 0's full mesh.
    player.EquipItem(Item(name).m_itemData);
    vis.UpdateVisuals();
    Console.WriteLine($"  {name}: {vis.m_bodyModel.sharedMesh.name} {vis.m_bodyModel.sharedMesh.triangles.Length / 3} of {vis.m_models[0].m_mesh.triangles.Length / 3}");
}
Console.WriteLine("\nWeather, wearing the set and the cape:");
// Each tuple holds a step name and the three flags passed in the second to fourth places of
// UpdateEnvStatusEffects. The 1f and the final false stay the same for all three steps.
foreach (var (step, rain, cold, frost) in new[] { ("rain", true, false, false), ("night cold", false, true, false), ("frost", false, true, true) })
{
    player.UpdateEnvStatusEffects(1f, rain, cold, frost, false);
    Console.WriteLine($"  {step}: " + string.Join(", ", player.GetSEMan().GetStatusEffects().Select(e => e.name)));
}

// SetModel comes before UpdateVisuals, so the worn pieces are rebuilt for each body model in turn.
foreach (int model in new[] { 0, 1 })
{
    vis.SetModel(model);
    vis.UpdateVisuals();
    Transform body = vis.m_bodyModel.transform;
    Console.WriteLine($"\nWorn look, body model {model}: body mesh {vis.m_bodyModel.sharedMesh.name} with {vis.m_bodyModel.sharedMesh.triangles.Length / 3} of {vis.m_models[model].m_mesh.triangles.Length / 3} triangles");
    // Enumerating a Transform visits its direct children, the pieces attached under the body
    // model. Each piece's bone count says how many of its bones also appear in the body renderer's
    // bone list, so 20/24 would mean four bones are not among the body's.
    foreach (Transform piece in body)
        Console.WriteLine($"  {piece.name}: " + string.Join(", ", piece.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Select(s => $"{s.name} mesh {s.sharedMesh.name} bound to {s.bones.Count(b => vis.m_bodyModel.bones.Contains(b))}/{s.bones.Length} body bones")));
    // A renderer counts as hidden when it is disabled and shares the body model's parent.
    foreach (Renderer hidden in player.GetComponentsInChildren<Renderer>(true).Where(r => !r.enabled && r.transform.parent == body.parent))
        Console.WriteLine($"  hidden: {hidden.name} ({hidden.sharedMaterial.name})");
    // Passing true includes inactive objects, so a cape whose object is switched off is still
    // listed.
    foreach (MagicaCloth cloth in player.GetComponentsInChildren<MagicaCloth>(true))
        Console.WriteLine($"  cape mesh {cloth.GetComponent<SkinnedMeshRenderer>().sharedMesh.name}, colliders: " +
            string.Join(", ", cloth.SerializeData.colliderCollisionConstraint.colliderList.Select(c => c.name)));
}
