// Stand-in for the game's characters, players, status effects and inventories. Movement, combat and
// the game's death handling are not rebuilt; a player keeps the last message it was shown.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected SEMan m_seman;
    public float m_health = 25f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
    }

    public virtual bool IsPlayer() => false;

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public bool IsDead() => m_health <= 0f;

    public SEMan GetSEMan() => m_seman;

    public void SetHealth(float health)
    {
        bool wasDead = IsDead();
        m_health = health;
        if (!wasDead && IsDead())
            OnDeath();
    }

    protected virtual void OnDeath()
    {
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public string m_lastMessage = "";
    private long m_playerID;

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_playerID;

    public void SetPlayerID(long playerID) => m_playerID = playerID;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_lastMessage = Localization.instance.Localize(msg);
        Console.WriteLine("Message: " + m_lastMessage);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // Moves the player at once and always returns true. The game's teleport takes effect later
        // and refuses while one is already under way.
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    // Declared on Player, as in the game, where the plug-in's patches find them.
    protected override void OnDeath()
    {
        base.OnDeath();
    }

    private void OnDestroy()
    {
    }
}

public class SEMan
{
    public Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        // resetTime is ignored here, so an effect already present comes back unchanged; the game
        // restarts that effect's timer when resetTime is true.
        StatusEffect existing = m_statusEffects.Find(x => x.m_nameHash == nameHash);
        if (existing != null)
            return existing;
        StatusEffect statusEffect = ObjectDB.instance.GetStatusEffect(nameHash);
        if (statusEffect != null)
            m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(x => x.m_nameHash == nameHash) > 0;

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(x => x.m_nameHash == nameHash);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name)
                count += item.m_stack;
        return count;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (amount <= 0 || item.m_shared.m_name != name)
                continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
        }
        m_inventory.RemoveAll(x => x.m_stack <= 0);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}
