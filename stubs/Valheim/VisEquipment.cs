// Stand-in for the game's worn-equipment visuals (Valheim's VisEquipment): item names per slot, the body
// model chosen by model index, and UpdateVisuals, which attaches each slot's item once its name hash changes
// and sets up a shoulder item's cloth with the body's colliders. Nothing is animated or drawn.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MagicaCloth2;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public class PlayerModel
    {
        public Mesh m_mesh;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = [];
    public bool m_isPlayer;
    public Transform m_helmet;
    private int m_modelIndex;
    private int m_currentModelIndex = -1;
    private string m_helmetItem = "", m_chestItem = "", m_legItem = "", m_shoulderItem = "", m_utilityItem = "";
    private int m_currentHelmetItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash;
    private GameObject m_helmetItemInstance, m_shoulderItemInstance;
    private List<GameObject> m_chestItemInstances = new(), m_legItemInstances = new(), m_utilityItemInstances = new();

    public void SetModel(int index) => m_modelIndex = index;
    public int GetModelIndex() => m_modelIndex;
    public void SetHelmetItem(string name) => m_helmetItem = name;
    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;
    public void SetShoulderItem(string name) => m_shoulderItem = name;
    public void SetUtilityItem(string name) => m_utilityItem = name;

    /// <summary>
    /// Only the body model and five armor slots are handled here; the game's method also covers
    /// weapons, hair, beard and other equipment.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        UpdateBaseModel();
        int hash = Hash(m_helmetItem);
        if (hash != m_currentHelmetItemHash)
        {
            Destroy(m_helmetItemInstance);
            m_currentHelmetItemHash = hash;
            m_helmetItemInstance = hash == 0 ? null : AttachItem(hash, m_helmet);
        }
        UpdateArmor(m_chestItem, ref m_currentChestItemHash, ref m_chestItemInstances);
        UpdateArmor(m_legItem, ref m_currentLegItemHash, ref m_legItemInstances);
        hash = Hash(m_shoulderItem);
        if (hash != m_currentShoulderItemHash)
        {
            Destroy(m_shoulderItemInstance);
            m_currentShoulderItemHash = hash;
            m_shoulderItemInstance = hash == 0 ? null : AttachItem(hash, transform);
            if (m_shoulderItemInstance != null) SetupCloth(m_shoulderItemInstance);
        }
        UpdateArmor(m_utilityItem, ref m_currentUtilityItemHash, ref m_utilityItemInstances);
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    private void UpdateArmor(string item, ref int current, ref List<GameObject> instances)
    {
        int hash = Hash(item);
        if (hash == current) return;
        foreach (GameObject instance in instances) Destroy(instance);
        current = hash;
        instances = hash == 0 ? new List<GameObject>() : AttachArmor(hash);
    }

    // Puts the mesh of the current model index on the body, every time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBaseModel()
    {
        m_currentModelIndex = GetModelIndex();
        m_bodyModel.sharedMesh = m_models[m_currentModelIndex].m_mesh;
    }

    // Skinned parts of the item's prefab ("attach_skin"), bound to the body's bones.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<GameObject> AttachArmor(int itemHash)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null) return new List<GameObject>();
        return prefab.transform.Cast<Transform>().Where(c => c.name == "attach_skin").Select(c => Attach(c.gameObject, m_bodyModel.transform.parent)).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, Transform joint)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        Transform part = prefab == null ? null : prefab.transform.Find("attach_skin");
        return part == null ? null : Attach(part.gameObject, joint);
    }

    private GameObject Attach(GameObject part, Transform parent)
    {
        GameObject instance = Instantiate(part, parent);
        foreach (SkinnedMeshRenderer skin in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            skin.bones = m_bodyModel.bones;
            skin.rootBone = m_bodyModel.rootBone;
        }
        return instance;
    }

    // The item's cloth collides with the body's colliders.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupCloth(GameObject item)
    {
        foreach (MagicaCloth cloth in item.GetComponentsInChildren<MagicaCloth>(true))
        {
            cloth.SerializeData.colliderCollisionConstraint.colliderList = m_bodyModel.rootBone.GetComponentsInChildren<ColliderComponent>(true).ToList();
            cloth.BuildAndRun();
        }
    }
}
