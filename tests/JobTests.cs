/*
 * Checks the plugin end to end inside the world that Game.World() builds, one test per job: config
 * writing, item cloning, recipes, the crafting list, localisation, the set bonus, weather, and
 * worn and dropped visuals. Each test starts from a fresh world. Game.With runs its body while
 * each listed config entry holds the value paired with it. Game.Logged counts a log line, so
 * repeated passes can be shown to warn only once. CopyOtherDB and repeated recipe queries are
 * called again on purpose, to show that a second pass changes nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;
using Xunit;
using static HitData;

namespace NovaChitinArmor.Tests;

/// <summary>
/// One test a job, through the plugin as the game joins it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Handles to the four recipe settings, used as the config keys that Game.With overrides in the
    /// recipe and station tests.
    /// </summary>
    private static readonly ArmorConfig.RecipeSettings Helmet = ArmorConfig.Recipes["ChitinHelmet"], Chest = ArmorConfig.Recipes["ChitinChest"],
        Legs = ArmorConfig.Recipes["ChitinLegs"], Cape = ArmorConfig.Recipes["ChitinCape"];

    [Fact]
    public void Load_WritesEveryConfigEntry_LoadsTheMeshes_AndPatches()
    {
        Game.World();
        // The mesh load must be logged exactly once for the whole world setup, not once per sex.
        Assert.Equal(1, Game.Logged("Converted chitin armor meshes loaded (male/female)."));
        // Both sexes load the same four parts in this order, and Legs appears twice, so two leg
        // parts map to one slot.
        Assert.All(new[] { "m", "f" }, sex => Assert.Equal(new[] { "Helmet", "Chest", "Legs", "Legs" }, ArmorVisuals.Load(sex).Parts.Select(p => p.Slot)));
        string config = File.ReadAllText(Game.ConfigFile);
        // Splitting on the key gives one more piece than there are matches, so a result of 4 means
        // each of the four recipes wrote its own UpgradeTo4 line.
        Assert.Equal(4, config.Split("UpgradeTo4 = ").Length - 1);
        // These are spot checks of written entries, including an empty UpgradeTo3 value and the
        // range comment of a numeric setting.
        foreach (string entry in new[] { "[Recipe.ChitinCape]", "Station = forge", "MinimumStationLevel = 2", "Craft = Chitin:7, Iron:1", "UpgradeTo2 = Chitin:2,Iron:2",
            "UpgradeTo3 = ", "Enabled = true", "ExistingStatusEffect = ", "PierceResistance = SlightlyResistant", "SlashResistance = SlightlyResistant",
            "PreventWet = true", "PreventNightCold = true", "HelmetLiftMetersV2 = 0.04", "# Acceptable value range: From 1 to 20" })
            Assert.Contains(entry, config);
        // Non-null patch info means that Harmony holds at least one patch on
        // VisEquipment.AttachArmor.
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(VisEquipment), "AttachArmor")));
    }

    [Fact]
    public void ArmourItems_ComeFromTheLeatherTemplates_OnceOverRepeatedPasses()
    {
        ObjectDB db = Game.World();
        var helmet = db.Item("ChitinHelmet").m_itemData.m_shared;
        // The chitin helmet is built from a leather template but carries its own name, armour 8, 2
        // per level and maximum quality 4.
        Assert.Equal(("$nca_helmet", "$nca_helmet_desc", 8f, 2f, 4), (helmet.m_name, helmet.m_description, helmet.m_armor, helmet.m_armorPerLevel, helmet.m_maxQuality));
        Assert.Equal((ItemDrop.ItemData.HelmetHairType.Hidden, ItemDrop.ItemData.HelmetHairType.Hidden), (helmet.m_helmetHideHair, helmet.m_helmetHideBeard));
        Assert.Equal(("$nca_legs", ItemDrop.ItemData.ItemType.Legs), (db.Item("ChitinLegs").m_itemData.m_shared.m_name, db.Item("ChitinLegs").m_itemData.m_shared.m_itemType));
        // The template keeps its own name and armour 2, which shows the clone did not write into
        // the shared data of the leather helmet.
        Assert.Equal(("$item_helmetleather", 2f), (db.Item("HelmetLeather").m_itemData.m_shared.m_name, db.Item("HelmetLeather").m_itemData.m_shared.m_armor));
        // The item's GameObject is also the prefab registered in ZNetScene, not a copy.
        Assert.Same(db.Item("ChitinChest").gameObject, ZNetScene.instance.GetPrefab("ChitinChest"));
        // Snapshot the counts so the second registration pass below can be shown to add no
        // duplicate items, recipes or prefabs.
        int items = db.m_items.Count, recipes = db.m_recipes.Count, prefabs = ZNetScene.instance.m_prefabs.Count;
        db.CopyOtherDB(db);
        Plugin.EnsureStationRecipes(Vanilla.SpawnPlayer());
        Assert.Equal((items, recipes, prefabs), (db.m_items.Count, db.m_recipes.Count, ZNetScene.instance.m_prefabs.Count));
    }

    [Fact]
    public void CrimsonCape_IsTheDeerCapeWithItsOwnMeshMaterialClothAndIcon()
    {
        ObjectDB db = Game.World();
        ItemDrop cape = db.Item("ChitinCape");
        Assert.Equal(("$nca_cape", 4), (cape.m_itemData.m_shared.m_name, cape.m_itemData.m_shared.m_maxQuality));
        // The equip effect is the very instance that CapeEffect returns, not a clone of it.
        Assert.Same(WeatherProtection.CapeEffect(), cape.m_itemData.m_shared.m_equipStatusEffect);
        var skin = cape.GetComponentsInChildren<NovaCapeSimulation>(true).Single().GetComponent<SkinnedMeshRenderer>();
        // Render queue 2450 together with the alpha-test keyword is the cutout setup the cape
        // material must keep.
        Assert.Equal(("Chitin_CrimsonCape", "Chitin_ShortCrimsonCape", 2450), (skin.sharedMesh.name, skin.sharedMaterial.name, skin.sharedMaterial.renderQueue));
        Assert.True(skin.sharedMaterial.IsKeywordEnabled("_ALPHATEST_ON"));
        var cloth = skin.GetComponent<MagicaCloth>().GetSerializeData2();
        // The cloth selection holds one entry per vertex of the cape mesh.
        Assert.Equal(skin.sharedMesh.vertexCount, cloth.selectionData.positions.Length);
        // The cloth is set up on the cape's own mesh rather than on the template's mesh.
        Assert.Same(skin.sharedMesh, cloth.initData.clothSetupDataList[0].originalMesh);
        Assert.Equal("Chitin_CrimsonCape_Dropped", cape.transform.Find("model").GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Equal("Chitin_CrimsonCape_Icon", cape.m_itemData.m_shared.m_icons.Single().name);
        // The deer cape template still points at its own worn mesh, so cloning left its cloth data
        // untouched.
        Assert.Equal("CapeDeerHide_worn", db.Item("CapeDeerHide").GetComponentsInChildren<MagicaCloth>(true)[0].GetSerializeData2().initData.clothSetupDataList[0].originalMesh.name);
    }

    [Fact]
    public void Recipes_FollowTheConfig_AndFallBackWithOneWarningEach()
    {
        // The overrides give the helmet a cost with no amount, give the chest an unknown resource,
        // and give the cape an unknown station at level 3.
        Game.With(() =>
        {
            ObjectDB db = Game.World();
            // Applying the config a second time must not log the warnings again; each count below
            // stays at 1.
            db.CopyOtherDB(db);
            Assert.Equal(new[] { ("Chitin", 7), ("Iron", 1) }, db.Recipe("ChitinLegs").m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
            // The helmet falls back to its default amounts, 10, 4, 1 and 2, while the untouched
            // legs recipe still follows the config.
            Assert.Equal(new[] { 10, 4, 1, 2 }, db.Recipe("ChitinHelmet").m_resources.Select(r => r.m_amount));
            Assert.Equal(new[] { "Chitin", "Iron", "DeerHide", "Resin" }, db.Recipe("ChitinChest").m_resources.Select(r => r.m_resItem.name));
            // An unknown station falls back to the workbench, but the configured level 3 is still
            // applied.
            Assert.Equal(("$piece_workbench", 3), (db.Recipe("ChitinCape").m_craftingStation.m_name, db.Recipe("ChitinCape").m_minStationLevel));
            Assert.Equal(1, Game.Logged("ChitinHelmet: invalid recipe config (Expected PrefabID:nonnegativeAmount: Iron); using default resources."));
            Assert.Equal(1, Game.Logged("ChitinChest: invalid recipe config (Unknown resource: Dragon); using default resources."));
            Assert.Equal(1, Game.Logged("ChitinCape: unknown station 'nowhere'; using piece_workbench"));
        }, (Helmet.Costs[0], "Chitin:3,Iron"), (Chest.Costs[0], "Chitin:1,Dragon:2"), (Cape.Station, "nowhere"), (Cape.Level, 3));
    }

    [Fact]
    public void Costs_ArePricedPerQuality_ThroughGetAmount()
    {
        ObjectDB db = Game.World();
        Piece.Requirement[] helmet = db.Recipe("ChitinHelmet").m_resources;
        // Resource 0 of the helmet costs 10 to craft, then 2, 4 and 6 for qualities 2 to 4, which
        // is a per-quality table and not one amount per level.
        Assert.Equal(new[] { 10, 2, 4, 6 }, Enumerable.Range(1, 4).Select(helmet[0].GetAmount));
        // Resource 2 of the helmet is paid only at crafting and costs nothing on upgrades.
        Assert.Equal(new[] { 1, 0, 0, 0 }, Enumerable.Range(1, 4).Select(helmet[2].GetAmount));
        // A recipe the plugin does not price uses the game formula: 6 at quality 1, then 3 per
        // level above 1, so quality 4 costs 3×3 = 9.
        Assert.Equal(new[] { 6, 3, 6, 9 }, Enumerable.Range(1, 4).Select(db.Recipe("ArmorLeatherChest").m_resources[0].GetAmount));
    }

    [Fact]
    public void AtAStation_RecipesAreEnsuredForIt_LearnedAndLoggedOnce()
    {
        // The helmet, chest and legs move to the artisan station, leaving the cape at its own
        // station.
        Game.With(() =>
        {
            ObjectDB db = Game.World();
            // With the helmet recipe removed, the player's query has to create it again for the
            // station.
            db.m_recipes.Remove(db.Recipe("ChitinHelmet"));
            Player player = Vanilla.SpawnPlayer();
            var station = new GameObject("artisan").AddComponent<CraftingStation>();
            station.m_name = "$piece_artisan";
            player.SetCraftingStation(station);
            var available = new List<Recipe>();
            player.GetAvailableRecipes(ref available);
            // A second query must neither duplicate rows nor log the registration again.
            player.GetAvailableRecipes(ref available);
            // The recreated helmet recipe comes last, after the two recipes that were never
            // removed.
            Assert.Equal(new[] { "Recipe_ChitinChest", "Recipe_ChitinLegs", "Recipe_ChitinHelmet" }, available.Select(r => r.name));
            Assert.True(player.IsRecipeKnown("$nca_helmet"));
            Assert.Equal(1, Game.Logged("Forge recipe: ChitinHelmet; registered=True; station=$piece_artisan; minLevel=2"));
        }, (Helmet.Station, "artisan"), (Chest.Station, "artisan"), (Legs.Station, "artisan"));

        // A recipe that stays disabled (its default resources are not loaded) is destroyed, not left behind at every query.
        ObjectDB world = Game.World();
        // Removing these recipes and their default resources leaves recipes that cannot be rebuilt
        // from defaults.
        foreach (string item in new[] { "ChitinHelmet", "ChitinCape" }) world.m_recipes.Remove(world.Recipe(item));
        world.m_items.RemoveAll(i => i.name is "DeerHide" or "LeatherScraps");
        var harmony = new Harmony("nca.tests");
        // A postfix on the Recipe constructor records every Recipe created while the queries run.
        harmony.Patch(AccessTools.Constructor(typeof(Recipe)), postfix: new HarmonyMethod(typeof(JobTests), nameof(Track)));
        var queried = new List<Recipe>();
        // The patch is removed in finally so that later tests do not record into NewRecipes.
        try { for (int query = 0; query < 2; query++) Vanilla.SpawnPlayer().GetAvailableRecipes(ref queried); }
        finally { harmony.UnpatchAll("nca.tests"); }
        // Four recipes are created over two queries, two per query, and Unity's implicit bool
        // conversion is false for every one, so each was destroyed.
        Assert.Equal((4, 0), (NewRecipes.Count, NewRecipes.Count(r => r)));
    }

    /// <summary>
    /// The list is static because the Harmony postfix is static and reaches the new recipe only
    /// through its __instance argument.
    /// </summary>
    private static readonly List<Recipe> NewRecipes = new();
    private static void Track(Recipe __instance) => NewRecipes.Add(__instance);

    [Fact]
    public void CraftingList_GroupsTheRowsWithTheirItemType_AndRewritesPositions()
    {
        Game.World();
        Player player = Vanilla.SpawnPlayer();
        player.SetCraftingStation(ZNetScene.instance.GetPrefab("forge").GetComponent<CraftingStation>());
        var available = new List<Recipe>();
        player.GetAvailableRecipes(ref available);
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.UpdateRecipeList(available);
        // The chitin rows come straight after the leather chest, the row of the forge list that
        // was already there.
        Assert.Equal(new[] { "Recipe_ArmorLeatherChest", "Recipe_ChitinChest", "Recipe_ChitinHelmet", "Recipe_ChitinLegs" }, gui.m_availableRecipes.Select(r => r.Recipe.name));
        // The row positions are rewritten at 32-unit steps, so row i sits at y = −32·i; the fourth
        // row sits at −96.
        Assert.Equal(new[] { 0f, -32f, -64f, -96f }, gui.m_availableRecipes.Select(r => ((RectTransform)r.InterfaceElement.transform).anchoredPosition.y));
    }

    [Fact]
    public void Names_AreLocalised_AndFallBackToEnglishAfterALanguageSwitch()
    {
        Game.World();
        // After switching to Swedish, both lookups still return the English text.
        Localization.instance.SetupLanguage("Swedish");
        Assert.Equal(("Chitin Helmet", "Crimson warmth"), (Localization.instance.Localize("$nca_helmet"), Localization.instance.Localize(WeatherProtection.CapeEffect().m_name)));
        // The config file carries the description line of the helmet lift setting.
        Assert.Contains("## How far the chitin helmet is lifted", File.ReadAllText(Game.ConfigFile));
    }

    [Fact]
    public void PearlSet_GivesItsResistancesForThreePiecesOnly()
    {
        ObjectDB db = Game.World();
        // The helmet, chest and cape do not form the set; the cape does not count toward the
        // bonus.
        Assert.False(db.Wearing("ChitinHelmet", "ChitinChest", "ChitinCape").GetSEMan().HaveStatusEffect("SE_NovaChitinPearl"));
        var pearl = (SE_Stats)db.Wearing("ChitinHelmet", "ChitinChest", "ChitinLegs").GetSEMan().GetStatusEffect("SE_NovaChitinPearl");
        Assert.Equal("$nca_pearl", pearl.m_name);
        // Each resistance from the config becomes one damage modifier, pierce first, then slash.
        Assert.Equal(new[] { (DamageType.Pierce, DamageModifier.SlightlyResistant), (DamageType.Slash, DamageModifier.SlightlyResistant) }, pearl.m_mods.Select(m => (m.m_type, m.m_modifier)));
    }

    [Fact]
    public void PearlSet_TakesAnExistingEffect_FallsBackOnAnUnknownOne_LeavesNormalOut_OrIsOff()
    {
        // A known effect name replaces the plugin's own set effect.
        Game.With(() => Assert.Equal("SetEffect_TrollArmor", Game.World().Item("ChitinLegs").m_itemData.m_shared.m_setStatusEffect.name),
            (ArmorConfig.ExistingEffect, "SetEffect_TrollArmor"));
        Game.With(() =>
        {
            ObjectDB db = Game.World();
            // The second pass must register the fallback effect only once, which is checked by
            // counting it in m_StatusEffects.
            db.CopyOtherDB(db);
            var set = (SE_Stats)db.Item("ChitinLegs").m_itemData.m_shared.m_setStatusEffect;
            Assert.Equal(("SE_NovaChitinPearl", 1), (set.name, db.m_StatusEffects.Count(e => e == set)));
            // A resistance set to Normal is left out of the modifiers entirely, so only Slash
            // remains.
            Assert.Equal(new[] { DamageType.Slash }, set.m_mods.Select(m => m.m_type));
            Assert.Equal(1, Game.Logged("Set bonus: unknown status effect 'SE_Nothing'"));
        }, (ArmorConfig.ExistingEffect, "SE_Nothing"), (ArmorConfig.Pierce, DamageModifier.Normal));
        // With the set disabled, the helmet's set name is empty.
        Game.With(() => Assert.Equal("", Game.World().Item("ChitinHelmet").m_itemData.m_shared.m_setName), (ArmorConfig.PearlEnabled, false));
    }

    [Fact]
    public void PearlSet_KeepsNewWetOff_AndDriesWetAtTheCampfireRate()
    {
        ObjectDB db = Game.World();
        string[] set = { "ChitinHelmet", "ChitinChest", "ChitinLegs" };
        Player worn = db.Wearing(set), late = Vanilla.SpawnPlayer(), fire = Vanilla.SpawnPlayer(), bare = Vanilla.SpawnPlayer();
        // In the first pass only the player wearing the set is spared Wet; the other three are
        // made wet.
        foreach (Player player in new[] { worn, late, fire, bare }) player.UpdateEnvStatusEffects(0, true, false, false, false);
        Assert.False(worn.GetSEMan().HaveStatusEffect("Wet"));
        foreach (string piece in set) late.EquipItem(db.Item(piece).m_itemData);
        // Over a 5-second step, late (now wearing the set) and fire both reach a Wet time of 20
        // while bare reaches 5, so the set dries at the same rate as the fire flag.
        foreach (Player player in new[] { late, fire, bare }) player.UpdateEnvStatusEffects(5, false, false, false, player == fire);
        Assert.Equal((20f, 20f, 5f), (late.GetSEMan().GetStatusEffect("Wet").m_time, fire.GetSEMan().GetStatusEffect("Wet").m_time, bare.GetSEMan().GetStatusEffect("Wet").m_time));
        // With the protection turned off, the same pass that once left the player dry now makes it
        // wet.
        Game.With(() => worn.UpdateEnvStatusEffects(0, true, false, false, false), (ArmorConfig.WetProtection, false));
        Assert.True(worn.GetSEMan().HaveStatusEffect("Wet"));
    }

    [Fact]
    public void Cape_KeepsNightColdOff_ButNotFreezing()
    {
        ObjectDB db = Game.World();
        Player caped = db.Wearing("ChitinCape"), bare = Vanilla.SpawnPlayer();
        // The caped player is spared Cold and the bare player is not.
        foreach (Player player in new[] { caped, bare }) player.UpdateEnvStatusEffects(1, false, true, false, false);
        Assert.Equal((false, true), (caped.GetSEMan().HaveStatusEffect("Cold"), bare.GetSEMan().HaveStatusEffect("Cold")));
        // With the fourth flag set, Freezing still applies to the caped player.
        caped.UpdateEnvStatusEffects(1, false, true, true, false);
        Assert.True(caped.GetSEMan().HaveStatusEffect("Freezing"));
    }

    [Fact]
    public void WornArmour_IsSkinnedToTheBody_TucksAndHides_AndFollowsTheBodyModel()
    {
        ObjectDB db = Game.World();
        // BeltStrength is worn so that the test can check its renderer is hidden under the chitin
        // set.
        Player player = db.Wearing("ChitinHelmet", "ChitinChest", "ChitinLegs", "BeltStrength");
        VisEquipment vis = player.m_visEquipment;
        vis.UpdateVisuals();
        Transform body = vis.m_bodyModel.transform;
        var legs = body.Find("NovaChitin_Legs").GetComponent<SkinnedMeshRenderer>();
        // Worn under the chitin chest, the legs use the cut under-chest mesh with two submeshes.
        Assert.Equal(("Chitin_PantsAndBoots_m_UnderChest", 2), (legs.sharedMesh.name, legs.sharedMesh.subMeshCount));
        // The legs are skinned to the body model's own bones array.
        Assert.Equal(vis.m_bodyModel.bones, legs.bones);
        Assert.Equal("Chitin_NativeFabricLining", body.Find("NovaChitin_Chest/Chitin_FabricLining").GetComponent<SkinnedMeshRenderer>().sharedMesh.name);
        // With helmet, chest and legs worn, the body mask leaves no body triangles.
        Assert.Empty(vis.m_bodyModel.sharedMesh.triangles);
        Renderer belt = player.GetComponentsInChildren<Renderer>(true).Single(r => r.sharedMaterial.name == "BeltStrength_mat");
        Assert.False(belt.enabled);
        // Swapping to the leather chest shows the belt again and restores the uncut legs mesh.
        player.EquipItem(db.Item("ArmorLeatherChest").m_itemData);
        vis.UpdateVisuals();
        Assert.Equal((true, "Chitin_PantsAndBoots_m"), (belt.enabled, legs.sharedMesh.name));
        // Model 1 swaps in the clipped female helmet, the female legs and the waist-only body
        // mask.
        vis.SetModel(1);
        vis.UpdateVisuals();
        Assert.Equal("Chitin_f_Helmet_0_Clipped", body.Find("NovaChitin_Helmet").GetChild(0).name);
        Assert.Equal("Chitin_PantsAndBoots_f", body.Find("NovaChitin_Legs").GetComponent<SkinnedMeshRenderer>().sharedMesh.name);
        Assert.Equal("ChitinBodyMask_Waist", vis.m_bodyModel.sharedMesh.name);
    }

    [Fact]
    public void WornCape_TakesTheBodyModelsMesh_AndDropsLegColliders()
    {
        Player player = Game.World().Wearing("ChitinCape");
        VisEquipment vis = player.m_visEquipment;
        // Each body model pairs with its own cape mesh.
        foreach (var (model, mesh) in new[] { (0, "Chitin_CrimsonCape"), (1, "Chitin_CrimsonCape_Female") })
        {
            vis.SetModel(model);
            vis.UpdateVisuals();
            MagicaCloth cloth = player.GetComponentsInChildren<MagicaCloth>(true).Single();
            Assert.Equal((mesh, vis.m_bodyModel.rootBone), (cloth.GetComponent<SkinnedMeshRenderer>().sharedMesh.name, cloth.GetComponent<SkinnedMeshRenderer>().rootBone));
            // Only spine and arm colliders remain; the leg colliders are dropped.
            Assert.Equal(new[] { "Spine2", "LeftArm", "RightArm" }, cloth.SerializeData.colliderCollisionConstraint.colliderList.Select(c => c.name));
        }
    }

    [Fact]
    public void GroundAndInventoryLook_FoldsTheChest_ScalesTheHelmet_AndHasIcons()
    {
        ObjectDB db = Game.World();
        Transform chest = db.Item("ChitinChest").transform, helmet = db.Item("ChitinHelmet").transform;
        MeshFilter folded = chest.Find("attach/Chitin_FoldedGroundItem").GetComponent<MeshFilter>();
        // The folded chest uses the leather chest's ground mesh under the chitin material.
        Assert.Equal(("ArmorLeatherChest_ground", "Chitin_Opaque_chitin_d.png"), (folded.sharedMesh.name, folded.GetComponent<MeshRenderer>().sharedMaterial.name));
        // The original model renderer is disabled so that only the folded mesh shows on the
        // ground.
        Assert.False(chest.Find("model").GetComponent<MeshRenderer>().enabled);
        Transform scaled = helmet.Find("attach/ChitinMesh");
        Vector3 size = scaled.GetComponent<MeshFilter>().sharedMesh.bounds.size;
        // The scale is 0.4 × 1.12 divided by the largest bounds extent, so a largest extent of 0.8
        // gives 0.56.
        Assert.Equal(.4f * 1.12f / Mathf.Max(size.x, size.y, size.z), scaled.localScale.x, 4);
        Sprite icon = helmet.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.Single();
        // The icon texture is 8 by 8.
        Assert.Equal((8, 8), (icon.texture.width, icon.texture.height));
    }

    [Fact]
    public void Upgrades_KeepTheItemsUpgradeableToQuality4()
    {
        ObjectDB db = Game.World();
        var cape = db.Item("ChitinCape").m_itemData.m_shared;
        cape.m_maxQuality = 1;
        // Ensure returns true when it had to raise the quality and false once nothing is left to
        // change.
        Assert.True(PotentialUpgrades.Ensure(db, db.Recipe("ChitinCape")));
        Assert.False(PotentialUpgrades.Ensure(db, db.Recipe("ChitinCape")));
        cape.m_maxQuality = 2;
        // Another pass sets the maximum quality back to 4 after it was lowered to 2.
        db.CopyOtherDB(db);
        Assert.Equal(4, cape.m_maxQuality);
    }
}
