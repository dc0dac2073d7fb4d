// Stand-in for Valheim's items and build pieces (ItemDrop, HitData, Skills, Piece, PieceTable, ObjectDB): the data the plug-in reads.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public HitData.DamageTypes GetDamage()
        {
            // Returns the shared damages unchanged, where Valheim's version adds per-level damage
            // for the item's quality.
            return m_shared.m_damages;
        }

        public class SharedData
        {
            public string m_name = "";
            public Skills.SkillType m_skillType;
            public PieceTable m_buildPieces;
            public HitData.DamageTypes m_damages;
        }
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_pickaxe;
    }
}

public class Skills
{
    public enum SkillType
    {
        None,
        Pickaxes
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public PieceCategory m_category;
    public Sprite m_icon;

    public enum PieceCategory
    {
        Misc
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }

    private void Awake()
    {
        instance = this;
    }
}
