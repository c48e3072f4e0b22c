/*
 * Checks that changing the Portal.BuildRecipe setting reapplies the portal piece's build cost with
 * every requirement recoverable. Each bad value tried (blank, malformed, duplicated, unknown or
 * otherwise refused) must log an invalid config warning and fall back to the default cost. Each
 * test restores the default in a finally block so that the shared setting does not carry into
 * other tests.
 */
using System.Linq;
using Xunit;

namespace DrameVia.Tests;

public class RecipeTests
{
    private static Piece.Requirement[] PortalCost() =>
        ZNetScene.instance.m_prefabs.Find(x => x.name == "piece_obeliskPortal_bal").GetComponent<Piece>().m_resources;

    private static string Text(Piece.Requirement[] cost) => string.Join(",", cost.Select(r => r.m_resItem.name + ":" + r.m_amount));

    [Fact]
    public void ChangedSetting_ReappliesPortalCost()
    {
        World.Start();
        try
        {
            Launch.PortalBuildRecipe.Value = "Wood:3, Amber:1";
            Assert.Equal("Wood:3,Amber:1", Text(PortalCost()));
            Assert.All(PortalCost(), r => Assert.True(r.m_recover));
        }
        finally
        {
            Launch.PortalBuildRecipe.Value = Launch.DefaultPortalBuildRecipe;
        }
    }

    [Theory]
    [InlineData(" ")]
    [InlineData("Wood:x")]
    [InlineData("Wood:2,Wood:1")]
    [InlineData("Unknown:1")]
    [InlineData("Raven:1")]
    public void BadSetting_WarnsAndUsesDefault(string recipe)
    {
        World.Start();
        // A valid non-default cost is set first, so falling back to the default shows up as a real
        // change in the piece's cost.
        Launch.PortalBuildRecipe.Value = "Wood:3";
        try
        {
            string log = World.Log(() => Launch.PortalBuildRecipe.Value = recipe);
            Assert.Contains("Invalid Portal.BuildRecipe config", log);
            Assert.Equal(Launch.DefaultPortalBuildRecipe, Text(PortalCost()));
        }
        finally
        {
            Launch.PortalBuildRecipe.Value = Launch.DefaultPortalBuildRecipe;
        }
    }
}
