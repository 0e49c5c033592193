using RevitRebarColumns2025.Models;
using RevitRebarColumns2025.Services;
using Xunit;

namespace RevitRebar2025.Tests;

/// <summary>The last accepted values that the four 001 dialogs restore.</summary>
public class SettingsStoreTests
{
    [Fact]
    public void SavedValuesComeBackAndAnUnreadableFileReadsAsNothingSaved()
    {
        string folder = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "RevitRebarColumns2025");
        Assert.Null(SettingsStore.LoadBeams());

        SettingsStore.Save(new BeamRebarSettingsData { BottomBarTypeName = "16M", BottomBars = 3, MainExtensionAMm = 450, ConfinedAutomatic = true });
        BeamRebarSettingsData beams = SettingsStore.LoadBeams();
        Assert.Equal(("16M", 3, 450.0, true), (beams.BottomBarTypeName, beams.BottomBars, beams.MainExtensionAMm, beams.ConfinedAutomatic));
        // Each kind of element has its own file.
        Assert.Null(SettingsStore.Load());

        // Fields missing from the file keep their defaults; the nullable ones stay null for the dialog to fill.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "muros.json"), "{\"CoverMm\": 25}");
        WallRebarSettingsData walls = SettingsStore.LoadWalls();
        Assert.Equal(25, walls.CoverMm);
        Assert.Null(walls.VerticalExtendAutomatic);

        File.WriteAllText(Path.Combine(folder, "muros.json"), "{ not json");
        Assert.Null(SettingsStore.LoadWalls());
    }
}
