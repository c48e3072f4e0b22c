/*
 * Checks the prefab registration and piece setup that the plug-in performs once World.Start has
 * run. The first test checks that exactly one portal piece exists, that it sits in both
 * ZNetScene's list and its hash lookup, and that its build recipe and station are as expected. The
 * second test wakes a second ZNetScene and checks that the known prefab produces a warning and is
 * left untouched. The third test checks that a guide point gets the Raven prefab.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace DrameVia.Tests;

public class SceneTests
{
    /// <summary>
    /// Searches the current ZNetScene.instance on each access and yields null if no prefab has that
    /// name.
    /// </summary>
    private static GameObject Portal => ZNetScene.instance.m_prefabs.Find(x => x.name == "piece_obeliskPortal_bal");

    private static GameObject Scene(string name) => ZNetScene.instance.m_prefabs.Find(x => x.name == name);

    [Fact]
    public void SceneAwake_RegistersPortalPiece()
    {
        World.Start();
        Assert.Single(ZNetScene.instance.m_prefabs, x => x.name == "piece_obeliskPortal_bal");
        // The hash-keyed lookup must hold the same object as the list, or lookups by hash and by
        // name would find different prefabs.
        Assert.Same(Portal, ZNetScene.instance.m_namedPrefabs["piece_obeliskPortal_bal".GetStableHashCode()]);
        var pair = Portal.GetComponent<BrivovelPortalPairPiece>();
        Assert.NotNull(pair);
        // 30 matches the MaxLinkDistance value that World.Start writes into the config file.
        Assert.Equal(30f, pair.m_maxLinkDistance);
        Assert.Null(Portal.GetComponent<Smelter>());
        Assert.Null(Portal.GetComponent<StationExtension>());

        PieceTable table = Scene("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // Both hammers share one piece table, so a single entry serves both, and Assert.Single
        // also catches a duplicate entry.
        Assert.Same(table, Scene("HammerIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
        Assert.Single(table.m_pieces, x => x.name == "piece_obeliskPortal_bal");

        var piece = Portal.GetComponent<Piece>();
        Assert.Same(Scene("piece_stonecutter").GetComponent<CraftingStation>(), piece.m_craftingStation);
        Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
        // Assert.Equal compares the sequences in order, so the requirements must appear in exactly
        // this order, each as "name:amount".
        Assert.Equal(new[] { "Stone:10", "Thunderstone:2", "GreydwarfEye:4", "Iron:2" },
            piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
    }

    [Fact]
    public void LaterScene_WarnsOfKnownPrefabs_AndLeavesPieceSetupAlone()
    {
        World.Start();
        var piece = Portal.GetComponent<Piece>();
        var resources = piece.m_resources;
        // Emptying the requirements lets the later assertion show whether the second scene's Awake
        // rebuilt the recipe.
        piece.m_resources = new Piece.Requirement[0];
        var main = new GameObject("_GameMain");
        // The object starts inactive so that ZNetScene's Awake waits until SetActive(true) runs
        // inside World.Log, where console output is captured.
        main.SetActive(false);
        var scene = main.AddComponent<ZNetScene>();
        // Copying the registered prefabs means the portal is already present when Awake runs,
        // which is what should trigger the warning.
        scene.m_prefabs.AddRange(ZNetScene.instance.m_prefabs);
        var first = ZNetScene.instance;
        try
        {
            string log = World.Log(() => main.SetActive(true));
            Assert.Contains("Object exists: piece_obeliskPortal_bal", log);
            Assert.Single(scene.m_prefabs, x => x.name == "piece_obeliskPortal_bal");
            Assert.Empty(piece.m_resources);
        }
        finally
        {
            // World.Start runs only once per test run, so the prefab and the scene instance are
            // shared and must be put back for later tests.
            piece.m_resources = resources;
            ZNetScene.instance = first;
        }
    }

    [Fact]
    public void PieceWithGuidePoint_GetsWorkbenchRaven()
    {
        World.Start();
        var piece = World.Prefab("piece_guided");
        var guide = World.Prefab("GuidePoint", typeof(GuidePoint));
        // The guide point becomes a child of the piece before setupRavenGuide is called with the
        // scene's prefab list.
        guide.transform.parent = piece.transform;
        Launch.modResourceLoader.setupRavenGuide(piece, ZNetScene.instance.m_prefabs);
        Assert.Same(Scene("Raven"), guide.GetComponent<GuidePoint>().m_ravenPrefab);
    }
}
