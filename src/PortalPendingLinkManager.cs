/*
 * Tracks, for each player ID, the portal ID that player has started linking, in one static
 * dictionary shared by every caller. Each player has at most one pending portal, and setting a new
 * one replaces the old.
 */
using System.Collections.Generic;

namespace DrameVia;

public static class PortalPendingLinkManager
{
    private static readonly Dictionary<long, string> PendingLinks = new();

    public static bool TryGet(long playerId, out string portalId)
    {
        return PendingLinks.TryGetValue(playerId, out portalId);
    }

    /// <summary>
    /// A null or empty portal ID removes the player's entry instead of storing it.
    /// </summary>
    public static void Set(long playerId, string portalId)
    {
        if (string.IsNullOrEmpty(portalId))
        {
            PendingLinks.Remove(playerId);
            return;
        }

        PendingLinks[playerId] = portalId;
    }

    public static bool Has(long playerId)
    {
        return PendingLinks.ContainsKey(playerId);
    }

    public static void Clear(long playerId)
    {
        PendingLinks.Remove(playerId);
    }

    /// <summary>
    /// Keys are collected first because removing from a Dictionary while enumerating it throws;
    /// every player waiting on that portal is cleared.
    /// </summary>
    public static void ClearByPortalId(string portalId)
    {
        if (string.IsNullOrEmpty(portalId))
        {
            return;
        }

        var playersToRemove = new List<long>();
        foreach (var pair in PendingLinks)
        {
            if (pair.Value == portalId)
            {
                playersToRemove.Add(pair.Key);
            }
        }

        for (var index = 0; index < playersToRemove.Count; index++)
        {
            PendingLinks.Remove(playersToRemove[index]);
        }
    }

    public static void ClearAll()
    {
        PendingLinks.Clear();
    }
}
