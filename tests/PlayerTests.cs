/*
 * Checks that a player's pending stone link is dropped when that player dies or is removed.
 * PendingLink starts a link with Shift on one stone, and AssertReleased confirms that the manager
 * no longer holds the player and that a second player can now start a link on the same stone.
 */
using DrameVia.Example;
using UnityEngine;
using Xunit;

namespace DrameVia.Tests;

public class PlayerTests
{
    private static (Player, BrivovelPortalPairPiece) PendingLink()
    {
        var player = World.NewPlayer();
        var stone = GameWorld.PlaceStone(Vector3.zero);
        GameWorld.Use(stone, player, KeyCode.LeftShift);
        return (player, stone);
    }

    private static void AssertReleased(long playerId, BrivovelPortalPairPiece stone)
    {
        Assert.False(PortalPendingLinkManager.Has(playerId));
        var other = World.NewPlayer();
        GameWorld.Use(stone, other, KeyCode.LeftShift);
        Assert.Equal("Link started: use Shift on a second stone", other.m_lastMessage);
    }

    [Fact]
    public void Death_DropsPendingLinkAndTellsThePlayer()
    {
        var (player, stone) = PendingLink();
        player.SetHealth(0f);
        Assert.Equal("Pending link not available", player.m_lastMessage);
        AssertReleased(player.GetPlayerID(), stone);
    }

    [Fact]
    public void Removal_DropsPendingLink()
    {
        var (player, stone) = PendingLink();
        long id = player.GetPlayerID();
        // The id is read before the destroy because the player object is gone afterward; removal
        // alone, without death, must still release the link.
        Object.Destroy(player.gameObject);
        AssertReleased(id, stone);
    }
}
