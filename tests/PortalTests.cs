/*
 * Exercises linkable teleport stones through GameWorld.Use with a held key: Shift starts,
 * completes or cancels a link, Ctrl disconnects or cancels, Alt renames, and a use with no key
 * travels. The tests cover the 30 m link range, refusals while another player has a link pending,
 * hover text, fuel cost and cooldown, and a missing partner. They also cover how links fare when a
 * stone is destroyed through ZNetScene versus merely unloaded.
 */
using DrameVia.Example;
using UnityEngine;
using Xunit;

namespace DrameVia.Tests;

public class PortalTests
{
    private static BrivovelPortalPairPiece Stone(float x) => GameWorld.PlaceStone(new Vector3(x, 0f, 0f));

    /// <summary>
    /// Shift on the first stone starts a link and Shift on the second completes it; the default 20
    /// m gap lies within the 30 m range that the hover text shows.
    /// </summary>
    private static (BrivovelPortalPairPiece, BrivovelPortalPairPiece, Player) LinkedPair(float distance = 20f)
    {
        var player = World.NewPlayer();
        var a = Stone(0f);
        var b = Stone(distance);
        GameWorld.Use(a, player, KeyCode.LeftShift);
        GameWorld.Use(b, player, KeyCode.RightShift);
        return (a, b, player);
    }

    [Fact]
    public void TwoStones_LinkAndMoveThePlayerToTheOtherExit()
    {
        var (a, b, player) = LinkedPair();
        Assert.Equal("Stones linked", player.m_lastMessage);
        a.m_visualConnected = new GameObject("connected");
        a.m_visualUnconnected = new GameObject("unconnected");
        a.m_visualPending = new GameObject("pending");
        // Shift on an already linked stone starts a new pending link, so only the pending visual
        // is on.
        GameWorld.Use(a, player, KeyCode.LeftShift);
        Assert.Equal(new[] { false, false, true }, new[] { a.m_visualConnected.activeSelf, a.m_visualUnconnected.activeSelf, a.m_visualPending.activeSelf });
        // Finishing on b again relinks the pair and switches a to the connected visual.
        GameWorld.Use(b, player, KeyCode.LeftShift);
        Assert.Equal(new[] { true, false, false }, new[] { a.m_visualConnected.activeSelf, a.m_visualUnconnected.activeSelf, a.m_visualPending.activeSelf });
        Assert.NotEmpty(a.GetComponent<ZNetView>().GetZDO().GetString("bpp_portal_id"));
        Assert.Equal(b.GetPortalId(), a.GetLinkedPortalId());
        Assert.Equal(a.GetPortalId(), b.GetLinkedPortalId());
        // Stone b has no name yet, so the travel line is empty before the newline, and the 20 m
        // gap is shown against the 30 m limit.
        Assert.Contains("Travel to: \nDistance: 20/30m", a.GetHoverText());
        Assert.True(GameWorld.Use(a, player));
        // The player lands by stone b at x 20, raised 0.5 and moved 1.5 along z.
        Assert.Equal(new Vector3(20f, 0.5f, 1.5f).ToString(), player.transform.position.ToString());
    }

    [Fact]
    public void Hover_ShowsUnlinkedState()
    {
        World.Start();
        Assert.Contains("[Not linked]\n[<color=green><b>Shift+E</b></color>] Link", Stone(0f).GetHoverText());
    }

    [Fact]
    public void StonesTooFarApart_AreNotLinked()
    {
        // A 31 m gap is one past the 30 m limit.
        var (a, _, player) = LinkedPair(31f);
        Assert.Equal("Too far away to link", player.m_lastMessage);
        Assert.False(a.HasLinkedPortal());
    }

    [Fact]
    public void StonePendingForAnotherPlayer_Refuses()
    {
        var first = World.NewPlayer();
        var other = World.NewPlayer();
        var a = Stone(0f);
        GameWorld.Use(a, first, KeyCode.LeftShift);
        Assert.Equal("Link started: use Shift on a second stone", first.m_lastMessage);
        // While the first player's link is pending, the second player is refused both a Shift link
        // and a Ctrl disconnect, and the pending link stays in the manager.
        foreach (var key in new[] { KeyCode.LeftShift, KeyCode.LeftControl })
        {
            other.m_lastMessage = "";
            GameWorld.Use(a, other, key);
            Assert.Equal("Pending link not available", other.m_lastMessage);
        }
        Assert.True(PortalPendingLinkManager.TryGet(first.GetPlayerID(), out _));
    }

    [Fact]
    public void PendingLink_IsCanceledByShiftOnTheSameStoneOrCtrl()
    {
        var player = World.NewPlayer();
        var other = World.NewPlayer();
        var a = Stone(0f);
        GameWorld.Use(a, player, KeyCode.LeftShift);
        // Shift a second time on the same stone cancels the pending link.
        GameWorld.Use(a, player, KeyCode.LeftShift);
        Assert.Equal("Link canceled", player.m_lastMessage);
        GameWorld.Use(a, player, KeyCode.LeftShift);
        // Ctrl on another stone also drops the pending link, after which a different player may
        // start one on a.
        GameWorld.Use(Stone(5f), player, KeyCode.RightControl);
        Assert.False(PortalPendingLinkManager.Has(player.GetPlayerID()));
        GameWorld.Use(a, other, KeyCode.LeftShift);
        Assert.Equal("Link started: use Shift on a second stone", other.m_lastMessage);
    }

    [Fact]
    public void Ctrl_DisconnectsBothStones()
    {
        var (a, b, player) = LinkedPair();
        GameWorld.Use(b, player, KeyCode.LeftControl);
        Assert.Equal("Stones disconnected", player.m_lastMessage);
        Assert.False(a.HasLinkedPortal());
        Assert.False(b.HasLinkedPortal());
    }

    [Fact]
    public void Use_WaitsForCooldownAndTakesTheCost()
    {
        var (a, _, player) = LinkedPair();
        var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
        // With 2 wood as fuel, the first use fails because the inventory is empty; after 3 wood
        // are added, a use takes 2 and leaves 1, and an immediate third use leaves the player in
        // place because of the cooldown.
        a.m_fuel = wood;
        a.m_fuelConsume = 2;
        GameWorld.Use(a, player);
        Assert.Equal("Need [item_wood] x2", player.m_lastMessage);
        Assert.Equal(Vector3.zero, player.transform.position);
        player.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = wood.m_itemData.m_shared, m_stack = 3 });
        GameWorld.Use(a, player);
        Assert.Equal(1, player.GetInventory().CountItems("$item_wood"));
        player.transform.position = Vector3.zero;
        GameWorld.Use(a, player);
        Assert.Equal(Vector3.zero, player.transform.position);
    }

    [Fact]
    public void MissingTarget_IsShownAndUnlinkedOnUse()
    {
        var (a, b, player) = LinkedPair();
        // Removing only the partner's ZNetView makes it count as missing: the hover text reports
        // it, and the next use unlinks a.
        Object.Destroy(b.GetComponent<ZNetView>());
        Assert.Contains("[Linked stone is missing]", a.GetHoverText());
        GameWorld.Use(a, player);
        Assert.Equal("The linked stone is missing", player.m_lastMessage);
        Assert.False(a.HasLinkedPortal());
    }

    [Fact]
    public void Alt_RenamesWithinTheLimit()
    {
        var (a, b, player) = LinkedPair();
        GameWorld.Use(b, player, KeyCode.LeftAlt);
        // A 36 character name is cut to its first 32 characters, and the partner's hover text
        // shows the new name.
        TextInput.instance.OnEnter(new string('x', 32) + "tail");
        Assert.Equal(new string('x', 32), b.GetText());
        Assert.Contains("Travel to: " + new string('x', 32) + "\n", a.GetHoverText());
    }

    [Fact]
    public void DestroyedStone_UnlinksPartnerAndDropsPendingLinks()
    {
        var (a, b, _) = LinkedPair();
        var player = World.NewPlayer();
        GameWorld.Use(b, player, KeyCode.LeftShift);
        // Destroying through ZNetScene counts as removing the stone: its partner loses the link,
        // and a pending link started on it is dropped.
        ZNetScene.instance.Destroy(b.gameObject);
        Assert.False(a.HasLinkedPortal());
        Assert.False(PortalPendingLinkManager.Has(player.GetPlayerID()));
    }

    [Fact]
    public void UnloadedStone_KeepsThePartnersLink()
    {
        var (a, b, _) = LinkedPair();
        // A plain Object.Destroy, as when the stone unloads, leaves the partner's link in place.
        Object.Destroy(b.gameObject);
        Assert.True(a.HasLinkedPortal());
    }
}
