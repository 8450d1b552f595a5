namespace NovaChitinArmor;

internal static class PotentialUpgrades
{
    /// <summary>
    /// The four cost slots price qualities 1 to 4, so the crafted item, as db holds it, gets max quality 4.
    /// Returns true only when the item had to change.
    /// </summary>
    internal static bool Ensure(ObjectDB db, Recipe recipe)
    {
        if (recipe.m_item == null) return false;
        var item = db.m_items.Find(p => p != null && p.name == recipe.m_item.gameObject.name);
        var drop = item != null ? item.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData.m_shared.m_maxQuality == 4) return false;
        drop.m_itemData.m_shared.m_maxQuality = 4;
        return true;
    }
}
