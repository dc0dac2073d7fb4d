// Stand-in for Valheim's characters (Character, Humanoid, Player) and the HUD's message types:
// a player who walks, holds one item, picks a piece of that item's table, aims a placement ghost with the main camera and places.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 25f;
    private Vector3 m_lookDir = new Vector3(0f, 0f, 1f);

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public void SetLookDir(Vector3 dir)
    {
        m_lookDir = dir;
    }

    // The HUD: messages go to standard output.
    public void Message(MessageHud.MessageType type, string msg)
    {
        System.Console.WriteLine("[" + type + "] " + msg);
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;

    public virtual void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    public bool InPlaceMode()
    {
        return m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    }

    private ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_walkSpeed = 5f;
    public float m_maxPlaceDistance = 50f;
    private readonly List<Piece> m_buildPieces = new List<Piece>();
    private string m_selectedPieceName;
    private GameObject m_placementGhost;
    private Vector3 m_moveDir;
    private bool m_attack;

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        UpdateAvailablePiecesList();
    }

    // Selects, by name, a piece of those the player has read from the equipped tool's table.
    public bool SetSelectedPiece(string pieceName)
    {
        m_selectedPieceName = pieceName;
        return GetSelectedPiece() != null;
    }

    public Piece GetSelectedPiece()
    {
        return InPlaceMode() ? m_buildPieces.Find(piece => piece != null && piece.m_name == m_selectedPieceName) : null;
    }

    // Move input: x right, z forward of the look direction; attack places the selected piece.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack)
    {
        m_moveDir = movedir;
        m_attack = attack;
    }

    private void Awake()
    {
        m_localPlayer = this;
    }

    private void Update()
    {
        Vector3 forward = GetLookDir();
        forward.y = 0f;
        forward.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Vector3 position = transform.position + (right * m_moveDir.x + forward * m_moveDir.z) * (m_walkSpeed * Time.deltaTime);
        position.y = ZoneSystem.instance.GetGroundHeight(position);
        transform.position = position;
        UpdatePlacementGhost();
        Piece piece = GetSelectedPiece();
        if (m_attack && piece != null)
        {
            TryPlacePiece(piece);
        }
    }

    private void UpdateAvailablePiecesList()
    {
        m_buildPieces.Clear();
        if (!InPlaceMode())
        {
            return;
        }
        foreach (GameObject prefab in m_rightItem.m_shared.m_buildPieces.m_pieces)
        {
            m_buildPieces.Add(prefab.GetComponent<Piece>());
        }
    }

    // The ghost stands where the main camera's ray first meets the terrain, while a piece is selected.
    private void UpdatePlacementGhost()
    {
        Camera camera = Camera.main;
        RaycastHit[] hits = new RaycastHit[0];
        if (GetSelectedPiece() != null && camera != null)
        {
            hits = Physics.RaycastAll(new Ray(camera.transform.position, camera.transform.forward), m_maxPlaceDistance, ~0, QueryTriggerInteraction.Ignore);
        }
        if (hits.Length == 0)
        {
            Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        if (m_placementGhost == null)
        {
            // A bare object, where Valheim copies the selected piece's prefab, so this ghost
            // carries no Piece or TerrainOp.
            m_placementGhost = new GameObject("PlacementGhost");
        }
        m_placementGhost.transform.position = hits[0].point;
    }

    // Places the piece at the ghost: its TerrainOp works on the terrain through each heightmap's TerrainComp.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        TerrainOp terrainOp = piece.GetComponent<TerrainOp>();
        if (m_placementGhost == null || terrainOp == null)
        {
            return false;
        }
        // Nothing is spawned and nothing is charged. Valheim instead places a copy of the piece,
        // whose TerrainOp then edits the ground.
        foreach (Heightmap heightmap in FindObjectsOfType<Heightmap>())
        {
            heightmap.GetAndCreateTerrainCompiler().DoOperation(m_placementGhost.transform.position, terrainOp.m_settings);
        }
        return true;
    }
}
