/*
 * The start's update check, against the local release stand-in, and its language setting.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using BuildingSketcher2.Core;
using BuildingSketcher2.Resources;
using Xunit;

namespace BuildingSketcher2.Tests;

public class UpdateAndLanguageTests
{
    [Theory]
    [InlineData("2.2", 1, true)]     // newer version
    [InlineData("2.1", 87, true)]    // same version, newer build
    [InlineData("2.1", 86, false)]   // same release
    [InlineData("2.0", 99, false)]   // older version
    [InlineData("2.1", null, false)] // no build given
    [InlineData(null, 90, false)]    // no version given
    [InlineData("two", 90, false)]   // unreadable version
    public void EvaluateReportsOnlyANewerRelease(string? latestVersion, int? latestBuild, bool update)
    {
        Assert.Equal(update, UpdateChecker.Evaluate("2.1", "86", latestVersion, latestBuild) != null);
    }

    [Fact]
    public async Task CheckAsksTheConfiguredServerForTheNewestRelease()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var release = Path.GetTempFileName();
        File.WriteAllText(release, """{ "version": "2.3", "build": 5 }""");
        using var server = UpdateServer.ReleaseServer.Start(port, release);
        AppSettings.Current.UpdateUrl = $"http://127.0.0.1:{port}/latest";

        Assert.Equal(new UpdateInfo("2.3", 5), await UpdateChecker.CheckForUpdateAsync());
    }

    /// <summary>Runs the check with the stored language "de" applied, then restores the UI culture.</summary>
    internal static void InGerman(Action check)
    {
        var before = CultureInfo.CurrentUICulture;
        try
        {
            App.ApplyLanguage("de");
            check();
        }
        finally
        {
            CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = before;
        }
    }

    [AvaloniaFact]
    public void StoredGermanLanguageGivesGermanStrings()
    {
        InGerman(() => Assert.Equal("_Datei", Strings.Menu_File));
    }
}
