/*
 * Covers the rules the plugin's jobs rest on, one at a time: cost parsing, recipe application,
 * per-quality costs, row grouping, mesh cutting, hashing, body masks and leg detection. Most tests
 * build tiny inputs by hand, so each result can be traced by arithmetic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace NovaChitinArmor.Tests;

/// <summary>
/// The rules the jobs rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void Parse_ReadsPairs_DropsZeros_AndRejectsBadText()
    {
        // Spaces are trimmed, the trailing empty entry is skipped and Iron:0 is dropped.
        Assert.Equal(new Dictionary<string, int> { ["Chitin"] = 5, ["Resin"] = 10 }, ArmorConfig.Parse(" Chitin:5, Resin:10 ,Iron:0,"));
        Assert.Empty(ArmorConfig.Parse(null));
        // Each of these is rejected: a missing amount, a negative amount, 1000001, a blank ID, a
        // repeated ID and an extra colon.
        foreach (string bad in new[] { "Chitin", "Chitin:-1", "Chitin:1000001", " :3", "Chitin:1,Chitin:2", "Chitin:1:2" })
            Assert.Throws<FormatException>(() => ArmorConfig.Parse(bad));
    }

    [Fact]
    public void Apply_ReportsAChangeOnlyWhenTheRecipeChanges()
    {
        ObjectDB db = Game.World();
        Recipe recipe = db.Recipe("ChitinHelmet");
        // Apply returns false when the recipe already matches the config and true only after a
        // field has drifted.
        Assert.False(ArmorConfig.Apply(db, recipe, "ChitinHelmet"));
        recipe.m_resources[1].m_amountPerLevel = 5;
        Assert.True(ArmorConfig.Apply(db, recipe, "ChitinHelmet"));
        // Apply resets the per-level amount to 0, since upgrade costs come from the per-quality
        // table.
        Assert.Equal(0, recipe.m_resources[1].m_amountPerLevel);
    }

    [Fact]
    public void CostsOfAQuality_AreClampedToTheFourSlots_AndOnlyForRegisteredRequirements()
    {
        // Accessing Game.Log runs Game's static setup before pricing; the value itself is
        // discarded.
        _ = Game.Log;
        var requirement = new Piece.Requirement { m_amount = 9, m_amountPerLevel = 9 };
        // An unregistered requirement keeps the game formula: (3 − 1) × 9 = 18.
        Assert.Equal(18, requirement.GetAmount(3));
        ChitinCosts.Set(requirement, new[] { 1, 2, 3, 4 });
        ChitinCosts.Set(requirement, new[] { 5, 6, 7, 8 });
        // The second Set replaces the first, and qualities outside 1 to 4 clamp to the nearest
        // slot, so 0 gives 5 and 7 gives 8.
        Assert.Equal(new[] { 5, 5, 6, 7, 8, 8 }, new[] { 0, 1, 2, 3, 4, 7 }.Select(requirement.GetAmount));
    }

    [Fact]
    public void Group_MovesOnlyOwnRows_BehindTheLastRowOfTheirType()
    {
        Recipe Row(string name, ItemType type)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = new GameObject(name).AddComponent<ItemDrop>();
            recipe.m_item.m_itemData.m_shared.m_itemType = type;
            return recipe;
        }
        var rows = new List<Recipe> { Row("ChitinHelmet", ItemType.Helmet), Row("Sword", ItemType.None), Row("HelmetBronze", ItemType.Helmet),
            Row("ChitinCape", ItemType.Shoulder), Row("Axe", ItemType.None), Row("ChitinLegs", ItemType.Legs) };
        ArmorRecipeOrder.Group(rows, r => r);
        // ChitinHelmet moves behind HelmetBronze; ChitinCape and ChitinLegs have no other row of
        // their type, so they stay where they are.
        Assert.Equal(new[] { "Sword", "HelmetBronze", "ChitinHelmet", "ChitinCape", "Axe", "ChitinLegs" }, rows.Select(r => r.name));
    }

    [Fact]
    public void Clip_CutsAtTheHeight_BlendsWeights_AndClipWaistKeepsSubmeshOrder()
    {
        BoneWeight Bone(int index) => new() { boneIndex0 = index, weight0 = 1 };
        var mesh = new Mesh
        {
            vertices = new[] { new Vector3(0, 0, 0), new Vector3(.001f, 0, 0), new Vector3(0, 0, .01f), new Vector3(.01f, 0, 0), new Vector3(.011f, 0, 0), new Vector3(.01f, 0, .01f) },
            normals = Enumerable.Repeat(new Vector3(0, 1, 0), 6).ToArray(), uv = new Vector2[6], tangents = new Vector4[6],
            boneWeights = new[] { Bone(2), Bone(2), Bone(5), Bone(2), Bone(2), Bone(5) }, subMeshCount = 2
        };
        mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
        mesh.SetTriangles(new[] { 3, 4, 5 }, 1);
        // The cut at z 0.0025 meets the edge from vertex 0 (z 0, bone 2) to vertex 2 (z 0.01, bone
        // 5) a quarter of the way along.
        Mesh above = MeshCut.Clip(mesh, new[] { 0, 1, 2 }, .0025f, true);
        Assert.Equal(3, above.vertexCount);
        Assert.All(above.vertices, v => Assert.True(v.z >= .0025f));
        BoneWeight cut = above.boneWeights.First(w => w.weight0 < 1);
        Assert.Equal((2, 5), (cut.boneIndex0, cut.boneIndex1));
        // That quarter gives weights of 0.75 for bone 2 and 0.25 for bone 5.
        Assert.Equal(.75f, cut.weight0, 4);
        // The part below the cut is a quad, split into two triangles, which gives 6 indices.
        Assert.Equal(6, MeshCut.Clip(mesh, new[] { 0, 1, 2 }, .0025f, false).triangles.Length);
        // The rim adds 12 indices, four triangles, to the 3 of the upper part.
        Assert.Equal(15, MeshCut.Clip(mesh, new[] { 0, 1, 2 }, .0025f, true, rim: true).triangles.Length);
        Mesh waist = MeshCut.ClipWaist(mesh, .0025f);
        Assert.Equal((6, 2), (waist.vertexCount, waist.subMeshCount));
        Assert.Equal(new[] { 3, 4, 5 }, waist.GetTriangles(1));
        // The second submesh comes through unchanged, keeping indices 3, 4, 5 and vertex 4 at x
        // 0.011.
        Assert.Equal(.011f, waist.vertices[4].x);
    }

    [Fact]
    public void StableHash_IsTheGamesHash()
    {
        // The cases include an empty string and an embedded null character.
        foreach (string text in new[] { "", "a", "ChitinCape", "BeltStrength", "ab\0cd" })
            Assert.Equal(text.GetStableHashCode(), ArmorVisuals.StableHash(text));
    }

    [Fact]
    public void BodyMask_HidesTheRegionsThatArmourCovers()
    {
        ObjectDB db = Game.World();
        int Visible(params string[] items)
        {
            VisEquipment vis = db.Wearing(items).m_visEquipment;
            vis.UpdateVisuals();
            return vis.m_bodyModel.sharedMesh.triangles.Length / 3;
        }
        // The counts do not add up: the helmet alone hides 24 triangles and the chest 142, but the
        // two together hide 168.
        Assert.Equal((240, 216, 72, 98, 26), (Visible(), Visible("ChitinHelmet"), Visible("ChitinHelmet", "ChitinChest"), Visible("ChitinChest"), Visible("ChitinChest", "ChitinLegs")));
        Assert.Equal(156, Visible("ChitinLegs"));
    }

    [Fact]
    public void IsLeg_LooksUpThroughTheParents()
    {
        Transform Chain(params string[] names)
        {
            Transform last = null;
            foreach (string name in names) { var next = new GameObject(name).transform; next.SetParent(last); last = next; }
            return last;
        }
        // A collider is a leg when it sits under a leg bone.
        Assert.True(NovaCapeCollisionPatch.IsLeg(Chain("Hips", "LeftUpLeg", "Collider")));
        Assert.True(NovaCapeCollisionPatch.IsLeg(Chain("RightToe_End")));
        // A name that only contains "Leg", such as LeftLegacy, does not count.
        Assert.False(NovaCapeCollisionPatch.IsLeg(Chain("Hips", "Spine2", "LeftLegacy")));
        Assert.False(NovaCapeCollisionPatch.IsLeg(null));
    }
}
