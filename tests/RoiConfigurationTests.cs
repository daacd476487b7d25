/*
 * Checks that RoiConfigurationService keeps saved areas per monitor id. A roi_config.json holding
 * only a top-level Rois list is loaded for monitor A, and A then adds an area. Monitor B still
 * gets just that one top-level area, while a new service for A reads back both.
 */
using System.Windows;
using Solraro.App.Services.Display;
using Solraro.App.Services.Roi;
using Xunit;

namespace Solraro.App.Tests;

[Collection("AppData")]
public class RoiConfigurationTests
{
    /// <summary>
    /// Every instance reports the same 1920x1080 bounds, so the monitor id is the only thing that
    /// tells A and B apart.
    /// </summary>
    private sealed class Monitor(string id) : IScreenBoundsProvider
    {
        public System.Drawing.Rectangle GetBounds() => new(0, 0, 1920, 1080);
        public string GetMonitorId() => id;
    }

    [Fact]
    public void AreasSavedOnOneMonitorKeepTheOlderTopLevelListForTheOthers()
    {
        using var appData = new AppDataFolder();
        Directory.CreateDirectory(appData.SolraroRoaming);
        File.WriteAllText(Path.Combine(appData.SolraroRoaming, "roi_config.json"),
            """{ "Rois": [ { "X": 10, "Y": 20, "Width": 300, "Height": 100 } ] }""");

        var first = new RoiConfigurationService(new Monitor("A"));
        Assert.Equal(1, first.RoiCount);
        first.AddRoi(new Rect(500, 500, 200, 80));

        var other = Assert.Single(new RoiConfigurationService(new Monitor("B")).GetRois());
        Assert.Equal((10.0, 20.0, 300.0, 100.0), (other.X, other.Y, other.Width, other.Height));
        Assert.Equal(2, new RoiConfigurationService(new Monitor("A")).RoiCount);
    }
}
