// Stand-in for the game's scene data (Valheim): the few vanilla prefabs, stations, recipes and status effects
// that the mod looks up by name, loaded into ZNetScene and ObjectDB as a world load does, and a player with a
// named skeleton, a male and a female body mesh and body colliders. All meshes are small boxes; lengths are in
// the body mesh's units, with z up.
using System.Collections.Generic;
using System.Linq;
using MagicaCloth2;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class Vanilla
{
    // Bone name, parent index and the body box it drives: x from, x to, z from, z to (none where x0 == x1).
    // Right-side bones mirror the left ones.
    private static readonly (string Name, int Parent, float X0, float X1, float Z0, float Z1)[] Left =
    [
        ("Hips", -1, -.0025f, .0025f, .0095f, .0120f), ("Spine", 0, -.0025f, .0025f, .0120f, .0135f),
        ("Spine1", 1, -.0025f, .0025f, .0135f, .0150f), ("Spine2", 2, -.0025f, .0025f, .0150f, .0165f),
        ("Neck", 3, -.0008f, .0008f, .0165f, .0175f), ("Head", 4, -.0012f, .0012f, .0175f, .0195f), ("Jaw", 5, 0, 0, 0, 0),
        ("LeftShoulder", 3, .0025f, .0032f, .0150f, .0165f), ("LeftArm", 7, .0032f, .0045f, .0150f, .0162f),
        ("LeftForeArm", 8, .0045f, .0058f, .0150f, .0160f), ("LeftHand", 9, .0058f, .0064f, .0150f, .0160f),
        ("LeftUpLeg", 0, .0003f, .0022f, .0050f, .0095f), ("LeftLeg", 11, .0003f, .0020f, .0015f, .0050f),
        ("LeftFoot", 12, .0003f, .0020f, .0002f, .0015f), ("LeftToeBase", 13, 0, 0, 0, 0)
    ];
    private static readonly (string Name, int Parent, float X0, float X1, float Z0, float Z1)[] Skeleton = Left
        .Concat(Left.Where(b => b.Name.StartsWith("Left")).Select(b => (
            "Right" + b.Name[4..], Left[b.Parent].Name.StartsWith("Left") ? b.Parent + 8 : b.Parent, -b.X1, -b.X0, b.Z0, b.Z1)))
        .ToArray();

    private static readonly Shader Shader = Shader.Find("Custom/Creature");

    /// <summary>
    /// Loads the game's world as a scene change does: the old world is destroyed, then ZNetScene and ObjectDB
    /// wake, in that order, with the vanilla content.
    /// </summary>
    public static ObjectDB LoadWorld()
    {
        if (ObjectDB.instance) Object.Destroy(ObjectDB.instance.gameObject);
        var world = new GameObject("_GameMain");
        world.SetActive(false);
        var scene = world.AddComponent<ZNetScene>();
        var db = world.AddComponent<ObjectDB>();
        GameObject Item(string name, ItemType type, float armor = 0)
        {
            var prefab = new GameObject(name);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            var shared = drop.m_itemData.m_shared;
            (shared.m_name, shared.m_itemType, shared.m_armor, shared.m_armorPerLevel) = ("$item_" + name.ToLowerInvariant(), type, armor, armor / 2);
            // Every non-material item gets max quality 4 and armor per level of half its armor,
            // one fixed rule here in place of each item's own values in the game.
            shared.m_maxQuality = type == ItemType.Material ? 1 : 4;
            shared.m_armorMaterial = armor > 0 ? new Material(Shader) { name = name + "_armor" } : null;
            Part(prefab, "model", typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshFilter>().sharedMesh =
                Boxes(name + "_ground", [(new Vector3(-.2f, -.05f, -.2f), new Vector3(.2f, .05f, .2f), 0)], 1);
            if (type > ItemType.Material) Part(prefab, "attach_skin", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>().sharedMesh =
                Boxes(name + "_worn", [(new Vector3(-.003f, -.0015f, .009f), new Vector3(.003f, .0015f, .011f), 0)], Skeleton.Length);
            db.m_items.Add(prefab);
            return prefab;
        }
        foreach (string material in new[] { "Chitin", "Iron", "DeerHide", "GreydwarfEye", "Resin", "LeatherScraps" }) Item(material, ItemType.Material);
        GameObject helmet = Item("HelmetLeather", ItemType.Helmet, 2), chest = Item("ArmorLeatherChest", ItemType.Chest, 2);
        Item("ArmorLeatherLegs", ItemType.Legs, 2);
        GameObject lox = Item("CapeLox", ItemType.Shoulder, 1), deer = Item("CapeDeerHide", ItemType.Shoulder, 1);
        Item("BeltStrength", ItemType.Utility);
        // The deer cape's cloth, over a skeleton of its own.
        GameObject deerSkin = deer.transform.Find("attach_skin").gameObject;
        SkinnedMeshRenderer deerRenderer = deerSkin.GetComponent<SkinnedMeshRenderer>();
        deerRenderer.bones = Bones(deerSkin.transform);
        deerSkin.AddComponent<MagicaCloth>().GetSerializeData2().initData.clothSetupDataList.Add(
            new RenderSetupSerializeData { originalMesh = deerRenderer.sharedMesh, vertexCount = deerRenderer.sharedMesh.vertexCount });

        foreach (var (station, label, item) in new[] { ("forge", "$piece_forge", chest), ("piece_workbench", "$piece_workbench", helmet), ("blackforge", "$piece_blackforge", lox) })
        {
            var prefab = new GameObject(station);
            prefab.AddComponent<CraftingStation>().m_name = label;
            scene.m_prefabs.Add(prefab);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            (recipe.m_item, recipe.m_craftingStation, recipe.m_repairStation) = (item.GetComponent<ItemDrop>(), prefab.GetComponent<CraftingStation>(), prefab.GetComponent<CraftingStation>());
            // Every recipe here costs only DeerHide, 6 to craft and (quality - 1) * 3 to upgrade,
            // so quality 2 costs 3 and quality 3 costs 6, with one station for both crafting and
            // repair, whatever the game's own recipe for that item holds.
            recipe.m_resources = [new Piece.Requirement { m_resItem = db.m_items.Find(i => i.name == "DeerHide").GetComponent<ItemDrop>(), m_amount = 6, m_amountPerLevel = 3 }];
            db.m_recipes.Add(recipe);
        }
        foreach (var (name, effect, ttl) in new (string, StatusEffect, float)[] {
            ("Wet", ScriptableObject.CreateInstance<SE_Wet>(), 60), ("Cold", ScriptableObject.CreateInstance<StatusEffect>(), 0),
            ("Freezing", ScriptableObject.CreateInstance<StatusEffect>(), 0), ("Campfire", ScriptableObject.CreateInstance<StatusEffect>(), 0),
            ("SetEffect_TrollArmor", ScriptableObject.CreateInstance<SE_Stats>(), 0) })
        {
            (effect.name, effect.m_name, effect.m_ttl) = (name, "$se_" + name.ToLowerInvariant(), ttl);
            db.m_StatusEffects.Add(effect);
        }
        world.SetActive(true);
        return db;
    }

    /// <summary>
    /// A player (model index 0, male) with the skeleton, both body meshes and colliders on the trunk, arms and legs.
    /// </summary>
    public static Player SpawnPlayer()
    {
        var go = new GameObject("Player");
        go.SetActive(false);
        var player = go.AddComponent<Player>();
        var vis = go.AddComponent<VisEquipment>();
        Transform visual = Part(go, "Visual").transform;
        Transform[] bones = Bones(visual);
        foreach (Transform bone in bones.Where(b => b.name is "Spine2" or "LeftArm" or "RightArm" or "LeftUpLeg" or "RightUpLeg" or "LeftLeg" or "RightLeg"))
            bone.gameObject.AddComponent<ColliderComponent>();
        vis.m_bodyModel = Part(visual.gameObject, "body", typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
        (vis.m_bodyModel.bones, vis.m_bodyModel.rootBone, vis.m_helmet, vis.m_isPlayer) = (bones, bones[0], bones[5], true);
        vis.m_bodyModel.localBounds = new Bounds(new Vector3(0, 0, .01f), new Vector3(.013f, .003f, .02f));
        vis.m_models = new[] { 1f, .92f }.Select(width => new VisEquipment.PlayerModel { m_mesh = Boxes(
            width == 1f ? "body_male" : "body_female",
            Skeleton.Select((b, i) => (new Vector3(b.X0 * width, -.0012f, b.Z0), new Vector3(b.X1 * width, .0012f, b.Z1), i)).Where(b => b.Item1.x != b.Item2.x),
            Skeleton.Length) }).ToArray();
        go.SetActive(true);
        return player;
    }

    private static GameObject Part(GameObject parent, string name, params System.Type[] components)
    {
        var part = new GameObject(name, components);
        part.transform.SetParent(parent.transform, false);
        foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true)) renderer.sharedMaterial = new Material(Shader) { name = parent.name + "_mat" };
        return part;
    }

    private static Transform[] Bones(Transform parent)
    {
        var bones = new Transform[Skeleton.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i] = new GameObject(Skeleton[i].Name).transform;
            bones[i].SetParent(Skeleton[i].Parent < 0 ? Part(parent.gameObject, "Armature").transform : bones[Skeleton[i].Parent], false);
        }
        return bones;
    }

    // A readable mesh of boxes, each weighted fully to one bone, with every channel filled.
    private static Mesh Boxes(string name, IEnumerable<(Vector3 Min, Vector3 Max, int Bone)> boxes, int boneCount)
    {
        var vertices = new List<Vector3>();
        var weights = new List<BoneWeight>();
        var triangles = new List<int>();
        foreach (var (min, max, bone) in boxes)
        {
            int first = vertices.Count;
            for (int corner = 0; corner < 8; corner++)
            {
                vertices.Add(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z));
                weights.Add(new BoneWeight { boneIndex0 = bone, weight0 = 1f });
            }
            foreach (int[] q in new[] { new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 } })
                triangles.AddRange(new[] { q[0], q[1], q[2], q[0], q[2], q[3] }.Select(c => first + c));
        }
        var mesh = new Mesh
        {
            name = name, vertices = vertices.ToArray(), boneWeights = weights.ToArray(), triangles = triangles.ToArray(),
            uv = vertices.Select(v => new Vector2(v.x * 50f + v.y * 50f + .5f, v.z * 50f)).ToArray(),
            bindposes = Enumerable.Repeat(Matrix4x4.identity, boneCount).ToArray()
        };
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
