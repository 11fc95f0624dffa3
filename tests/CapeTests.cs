/*
 * Checks the cape-dye feature through the World harness, which takes text commands such as wear,
 * barber, slide, apply and wait, and whose look reports each player's cape and the barber panel.
 * Each test asserts on that text and on the string under Plugin.SaveKey in the local player's
 * m_customData, whose entries read Name=RRGGBB joined by semicolons. Wearing puts a saved string
 * in place before the cape goes on, so the colour comes from the save and not from the panel.
 */
using System.Linq;
using AldeLio;
using UnityEngine;
using Xunit;

public class CapeTests
{
    /// <summary>
    /// The deer hide cape's own colour with no tint on it.
    /// </summary>
    private const string Undyed = "You: cape CapeDeerHide RGBA(0.600, 0.450, 0.300, 1.000)";

    private static World Wearing(string saved)
    {
        var world = new World();
        world.Local.m_customData[Plugin.SaveKey] = saved;
        world.Do("wear CapeDeerHide");
        world.Do("wait 0.3");
        return world;
    }

    [Fact]
    public void OpeningSlidingAndApplyingSavesTheColorThePanelOpensAt()
    {
        var world = new World();
        world.Do("wear CapeDeerHide");
        world.Do("barber");
        Assert.Contains("panel: Cape color | Deer Hide Cape | Hue | 0° | Saturation | 0% | Brightness | 100% | No dye; swatch RGBA(1.000, 1.000, 1.000, 1.000); sliders on", world.Do("look"));

        // Hue 0.5 and saturation 0.5 at full brightness give RGB (0.5, 1, 1), saved as 80FFFF
        // since 0x80 is 128, and the 0.301 shown is 0.6 × 128/255, so the preview already uses the
        // byte-sized colour.
        world.Do("slide hue 0.5");
        world.Do("slide saturation 0.5");
        Assert.Contains("You: cape CapeDeerHide RGBA(0.301, 0.450, 0.300, 1.000)", world.Do("look"));
        world.Do("apply");
        Assert.Equal("CapeDeerHide=80FFFF", world.Local.m_customData[Plugin.SaveKey]);

        world.Do("barber");
        // Reopening reads the saved 80FFFF back as 180° and 50%.
        Assert.Contains("Hue | 180° | Saturation | 50% | Brightness | 100%", world.Do("look"));
    }

    [Fact]
    public void WithoutACapeTheSlidersAreOffAndWithThePanelOffThereIsNone()
    {
        var world = new World();
        world.Do("barber");
        var look = world.Do("look");
        Assert.Contains("Cape color | Wear a cape to dye it", look);
        Assert.Contains("sliders off", look);

        world = new World();
        world.Do("config \"Barber panel\" false");
        try
        {
            world.Do("wear CapeDeerHide");
            world.Do("barber");
            Assert.DoesNotContain("panel:", world.Do("look"));
        }
        finally
        {
            // Turns the panel back on even when an assertion fails.
            world.Do("config \"Barber panel\" true");
        }
    }

    [Fact]
    public void CancelAndLeavingTheChairDropThePreviewHidingKeepsIt()
    {
        var world = new World();
        world.Do("wear CapeDeerHide");
        // Each way out is tried on the same world after hiding and showing the panel; saturation 1
        // at hue 0 tints the base to (0.6, 0, 0), and afterwards the cape must be Undyed with
        // nothing saved.
        foreach (var leave in new[] { "cancel", "stand" })
        {
            world.Do("barber");
            world.Do("slide saturation 1");
            world.Do("hide");
            world.Do("show");
            world.Do("wait 0.3");
            var look = world.Do("look");
            Assert.Contains("Saturation | 100%", look);
            Assert.Contains("You: cape CapeDeerHide RGBA(0.600, 0.000, 0.000, 1.000)", look);

            world.Do(leave);
            world.Do("wait 0.3");
            Assert.Contains(Undyed, world.Do("look"));
        }

        Assert.Empty(world.Local.m_customData);
    }

    [Fact]
    public void FitBringsAPanelThatWouldLeaveTheScreenBackInside()
    {
        var world = new World();
        // At (700, 300) the frame would carry the panel past the right edge; its corners must end
        // inside 1920 by 1080 with the right edge at 1920.
        world.Frame.anchoredPosition = new Vector2(700f, 300f);
        world.Do("barber");

        var corners = new Vector3[4];
        var panel = (RectTransform)Utils.FindChild(world.Barber.transform, "AldeLio_CapePanel", Utils.IterativeSearchType.DepthFirst);
        panel.GetWorldCorners(corners);
        Assert.All(corners, corner => Assert.InRange(corner.x, -0.01f, 1920.01f));
        Assert.All(corners, corner => Assert.InRange(corner.y, -0.01f, 1080.01f));
        Assert.Equal(1920f, corners.Max(corner => corner.x), 2);
    }

    [Fact]
    public void ASavedColorReachesThePeersCape()
    {
        var world = Wearing("CapeDeerHide=FF0000");
        world.Do("peer");
        var look = world.Do("look");
        Assert.Contains("You: cape CapeDeerHide RGBA(0.600, 0.000, 0.000, 1.000)", look);
        Assert.Contains("Peer: cape CapeDeerHide RGBA(0.600, 0.000, 0.000, 1.000)", look);
    }

    [Fact]
    public void AColorPickedForAnotherCapeIsNotDrawnUntilItHasItsOwn()
    {
        var world = Wearing("CapeDeerHide=FF0000");
        // In this frame the ZDO still holds the colour, picked for the deer hide cape.
        world.Do("wear CapeTrollHide");
        // 0.3, 0.4, 0.7 is the troll hide cape untinted.
        Assert.Contains("You: cape CapeTrollHide RGBA(0.300, 0.400, 0.700, 1.000)", world.Look());

        world.Local.m_customData[Plugin.SaveKey] = "CapeDeerHide=FF0000;CapeTrollHide=0000FF";
        world.Do("wait 0.3");
        // Blue 0000FF times that base keeps only the 0.7 in blue.
        Assert.Contains("You: cape CapeTrollHide RGBA(0.000, 0.000, 0.700, 1.000)", world.Do("look"));
    }

    [Fact]
    public void ShowCapeColorsOffTakesTheTintOff()
    {
        var world = Wearing("CapeDeerHide=FF0000");
        Assert.DoesNotContain(Undyed, world.Do("look"));
        try
        {
            world.Do("config \"Show cape colors\" false");
            Assert.Contains(Undyed, world.Do("look"));
        }
        finally
        {
            world.Do("config \"Show cape colors\" true");
        }
    }

    [Fact]
    public void BadSavedTextIsSkippedWhiteIsNoColorAndBlackIsOne()
    {
        var world = new World();
        // Only CapeTrollHide survives: zzzzzz is not hex, =00FF00 has no name and CapeLinen no
        // value, while black stays an entry and packs to a nonzero value.
        world.Local.m_customData[Plugin.SaveKey] = "CapeDeerHide=zzzzzz;=00FF00;CapeLinen;CapeTrollHide=000000";
        var saved = Plugin.Saved(world.Local);
        Assert.Equal(new[] { "CapeTrollHide" }, saved.Keys);
        Assert.NotEqual(0, Plugin.Packed(saved["CapeTrollHide"]));

        // Saving white removes the entry, and with none left the key itself goes.
        Plugin.Save(world.Local, "CapeTrollHide", Color.white);
        Assert.Empty(world.Local.m_customData);
    }
}
