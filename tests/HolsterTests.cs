/*
 * Tests the holster adjuster through the World harness: with RightControl held, arrow presses move
 * the selected back item, RightShift makes them tilts, Home steps through the items and End puts
 * one back. Tests read places off the player's transforms and check the text under
 * Holster.SaveKey, in m_customData and in the player's ZDO. The quiver is checked against
 * BetterArchery's QuiverModelPosition setting instead.
 */
using System.Linq;
using AldeLio;
using BetterArchery;
using UnityEngine;
using Xunit;

public class HolsterTests
{
    private static Transform Item(Player player, string name) => Utils.FindChild(player.transform, name, Utils.IterativeSearchType.DepthFirst);

    /// <summary>
    /// The prefab's attach child holds the place the game gives an item, which the tests treat as
    /// its unmoved position.
    /// </summary>
    private static Vector3 GamePlace(string prefab) =>
        Utils.FindChild(ObjectDB.instance.GetItemPrefab(prefab).transform, "attach", Utils.IterativeSearchType.DepthFirst).localPosition;

    /// <summary>
    /// Each item's position and a probe vector turned by its rotation, printed at three decimals,
    /// so equal strings mean equal placements.
    /// </summary>
    private static string Places(World world) => string.Join(" ", new[] { "AxeBronze", "BowFineWood" }
        .Select(name => Item(world.Local, name)).Select(item => item.localPosition + " " + item.localRotation * new Vector3(1f, 2f, 3f)));

    private static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.Equal(expected.x, actual.x, 4);
        Assert.Equal(expected.y, actual.y, 4);
        Assert.Equal(expected.z, actual.z, 4);
    }

    private static World Holding(string right, string left)
    {
        var world = new World();
        world.Do("back " + right + " " + left);
        world.Do("hold RightControl");
        return world;
    }

    [Fact]
    public void UpMovesTheItemUpAlongTheBodyAndSavesIt()
    {
        var world = Holding("AxeBronze", "none");
        var axe = Item(world.Local, "AxeBronze");
        var before = axe.position;

        Assert.Contains("Bronze Axe moved", world.Do("press UpArrow"));
        // One press moves the item 0.01 up in world space.
        Near(before + new Vector3(0f, 0.01f, 0f), axe.position);
        Assert.StartsWith("AxeBronze=", world.Local.m_customData[Holster.SaveKey]);
        // The ZDO holds the same text, looked up by the stable hash of the key.
        Assert.Equal(world.Local.m_customData[Holster.SaveKey], World.Zdo(world.Local).GetString(Holster.SaveKey.GetStableHashCode(), ""));
    }

    [Fact]
    public void RightShiftTiltsThreeDegreesAboutTheBody()
    {
        var world = Holding("AxeBronze", "none");
        world.Do("hold RightShift");
        var axe = Item(world.Local, "AxeBronze");
        var (at, turned) = (axe.position, axe.rotation);

        Assert.Contains("Bronze Axe tilted", world.Do("press UpArrow"));
        Near(at, axe.position);
        var probe = new Vector3(1f, 2f, 3f);
        // The old rotation is turned a further 3° about the player's right axis, compared by its
        // effect on the probe.
        Near(Quaternion.AngleAxis(3f, world.Local.transform.right) * turned * probe, axe.rotation * probe);
    }

    [Fact]
    public void HomePicksEachItemInTurnAndEndPutsItBack()
    {
        var world = Holding("AxeBronze", "BowFineWood");
        // The first three presses pick the three items in some order, the quiver coming with the
        // bow, and the fourth wraps back to the first.
        var picks = Enumerable.Range(0, 4).Select(_ => world.Do("press Home").Trim()).ToArray();
        Assert.Equal(new[] { "[HUD] Moving: Bronze Axe", "[HUD] Moving: Finewood Bow", "[HUD] Moving: Quiver" }, picks.Take(3).OrderBy(pick => pick));
        Assert.Equal(picks[0], picks[3]);

        // Presses Home at most three more times until the axe is picked.
        for (var i = 0; i < 3 && !world.Do("press Home").Contains("Bronze Axe"); i++) { }
        var axe = Item(world.Local, "AxeBronze");
        var at = axe.localPosition;
        world.Do("press UpArrow");
        // End undoes the Up, and with the axe's entry gone the whole key is removed.
        Assert.Contains("Bronze Axe: back where the game puts it", world.Do("press End"));
        Near(at, axe.localPosition);
        Assert.False(world.Local.m_customData.ContainsKey(Holster.SaveKey));
    }

    [Fact]
    public void NothingMovesWithAMenuOpenTheKeyUpOrTheHolsterOff()
    {
        var world = Holding("AxeBronze", "none");
        var axe = Item(world.Local, "AxeBronze");
        var at = axe.localPosition;
        // The menu is opened and closed again, then each blocked case is tried before one last
        // press shows moving works again.
        world.Do("menu");
        world.Do("press UpArrow");
        world.Do("menu");
        world.Do("release RightControl");
        world.Do("press UpArrow");
        world.Do("hold RightControl");
        world.Do("config Enabled false");
        try
        {
            world.Do("press UpArrow");
        }
        finally
        {
            world.Do("config Enabled true");
        }

        Near(at, axe.localPosition);
        Assert.Contains("Bronze Axe moved", world.Do("press UpArrow"));
    }

    [Fact]
    public void AHeldKeyRepeatsAfterADelay()
    {
        var world = Holding("AxeBronze", "none");
        int Moves(string command) => world.Do(command).Split("moved").Length - 1;
        // Holding moves once at once, nothing more within 0.3 s, once more by 0.36 s and once in
        // the next 0.1 s; after release nothing moves.
        Assert.Equal(new[] { 1, 0, 1, 1, 0, 0 }, new[] { "hold UpArrow", "wait 0.3", "wait 0.06", "wait 0.1", "release UpArrow", "wait 0.5" }.Select(Moves));
    }

    [Fact]
    public void TheTextDropsBadEntriesAndReadsBackTheSame()
    {
        var world = new World();
        // Only the first AxeBronze entry is valid: the bow has three numbers instead of six, one
        // name is empty, the second axe has a non-number and Junk has no equals sign.
        world.Local.m_customData[Holster.SaveKey] = "AxeBronze=0,0.05,0,0,0,0;BowFineWood=1,2,3;=1,1,1,0,0,0;AxeBronze=x,0,0,0,0,0;Junk";
        world.Do("back AxeBronze BowFineWood");
        Near(GamePlace("AxeBronze") + new Vector3(0f, 0.05f, 0f), Item(world.Local, "AxeBronze").localPosition);
        Near(GamePlace("BowFineWood"), Item(world.Local, "BowFineWood").localPosition);

        world.Do("hold RightControl");
        world.Do("press LeftArrow");
        world.Do("hold RightShift");
        world.Do("press LeftArrow");
        // One move and one tilt must survive unequipping and equipping again.
        var placed = Places(world);
        world.Do("back none none");
        world.Do("back AxeBronze BowFineWood");
        Assert.Equal(placed, Places(world));
    }

    [Fact]
    public void APeersChangedTextIsApplied()
    {
        var world = Holding("AxeBronze", "none");
        world.Do("peer");
        world.Do("wait 1.1");
        world.Do("press UpArrow");
        world.Do("wait 1.1");
        // After the peer joins and the holder moves, the peer's copy ends at the same place.
        Near(Item(world.Local, "AxeBronze").localPosition, Item(world.Peer, "AxeBronze").localPosition);
    }

    [Fact]
    public void TheQuiverMovesThroughBetterArcherysEntries()
    {
        var world = Holding("none", "BowFineWood");
        for (var i = 0; i < 3 && !world.Do("press Home").Contains("Moving: Quiver"); i++) { }
        var quiver = Item(world.Local, "BetterArchery_QuiverInstance");
        var before = quiver.position;

        Assert.Contains("Quiver moved", world.Do("press UpArrow"));
        Near(before + new Vector3(0f, 0.01f, 0f), quiver.position);
        // The quiver's place is BetterArchery's setting, and End sets that back to its default.
        Near(quiver.localPosition, BetterArcheryPlugin.QuiverModelPosition.Value);
        world.Do("press End");
        Near((Vector3)BetterArcheryPlugin.QuiverModelPosition.DefaultValue, BetterArcheryPlugin.QuiverModelPosition.Value);
    }
}
