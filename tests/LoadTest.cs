/*
 * Loads one world and checks the plug-in's four settings with their defaults, the six game methods
 * it patches, and that the adjust key answers even with nothing on the back.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

// The plug-in's state is static, as in the game: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoadTest
{
    [Fact]
    public void LoadingBindsTheSettingsAppliesThePatchesAndRunsTheHolster()
    {
        var world = new World();

        var config = Chainloader.PluginInfos[AldeLio.Plugin.Id].Instance.Config;
        Assert.Equal(
            new[] { "General/Show cape colors=True", "General/Barber panel=True", "Holster/Enabled=True", "Holster/Adjust key=RightControl" },
            config.Entries.Select(entry => entry.Section + "/" + entry.Key + "=" + entry.DefaultValue));
        Assert.Equal(
            new[] { "Player.Update", "PlayerCustomizaton.OnApply", "PlayerCustomizaton.OnCancel", "PlayerCustomizaton.ShowBarberGui", "VisEquipment.SetBackEquipped", "VisEquipment.UpdateVisuals" },
            Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name, StringComparer.Ordinal));
        world.Do("hold RightControl");
        Assert.Contains("Nothing on your back to move", world.Do("press UpArrow"));
    }
}
