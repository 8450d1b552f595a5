// Stand-in for the game's item data (Valheim): ItemDrop with ItemData and SharedData, Recipe,
// Piece.Requirement with the game's per-quality cost rule, CraftingStation and HitData's damage types.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        /// <summary>
        /// Only a few types, numbered 0 to 6 in order here, while the game's enum has many more and
        /// numbers these ones otherwise (Helmet is 6 there), so only the names and Material coming
        /// before every armor type carry over.
        /// </summary>
        public enum ItemType { None, Material, Helmet, Chest, Legs, Shoulder, Utility }
        public enum HelmetHairType { Default, Hidden }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_quality = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = [];
            public int m_maxQuality = 1;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public Material m_armorMaterial;
            public HelmetHairType m_helmetHideHair;
            public HelmetHairType m_helmetHideBeard;
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = [];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        // Crafting (quality 1) costs m_amount; the upgrade to quality q costs (q - 1) * m_amountPerLevel.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class HitData
{
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}
