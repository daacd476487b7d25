using System.Windows;
using Solraro.App.Services.Ocr;
using Xunit;

namespace Solraro.App.Tests;

/// <summary>How TextRegionGrouper puts OCR boxes into rows.</summary>
[Collection("AppData")]
public class OcrGroupingTests
{
    [Fact]
    public void FarApartRegionsOnOneLineStayInSeparateRows()
    {
        using var appData = new AppDataFolder();
        // Same line, 400 px apart; the left one sits 1 px lower, so it is sorted after the right one.
        var right = new OcrRegion("Options", new Rect(500, 10, 100, 20), 0.9);
        var left = new OcrRegion("Start", new Rect(0, 11, 100, 20), 0.9);

        var rows = new TextRegionGrouper().Group(new[] { right, left });

        Assert.Equal(2, rows.Count);
    }
}
