// Stand-in for the game's build pieces, items and stations: the data the plug-in reads and writes.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public PieceCategory m_category;

    public enum PieceCategory
    {
        Misc
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>
/// Has no fields here, unlike the game's crafting station, which holds its name, range and level
/// data.
/// </summary>
public class CraftingStation : MonoBehaviour
{
}

public class Smelter : MonoBehaviour
{
    public Transform m_outputPoint;
    public GameObject m_enabledObject;
    public GameObject m_disabledObject;
    public GameObject m_haveFuelObject;
}

public class StationExtension : MonoBehaviour
{
    public GameObject m_connectionPrefab;
}

public class GuidePoint : MonoBehaviour
{
    public GameObject m_ravenPrefab;
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
}

public class Sign : MonoBehaviour
{
    public TMP_Text m_textWidget;
}
