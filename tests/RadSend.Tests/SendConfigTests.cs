/*
 * Checks that SendConfig round-trips its destinations and last-used choices through a JSON file,
 * and falls back to defaults when that file is missing or unreadable. Before every test the
 * constructor redirects the static FilePath, which both Save and Load use.
 */
using RadSend.Services;

namespace RadSend.Tests;

public sealed class SendConfigTests
{
    // Points the settings at a temporary file, so no test touches the user's own.
    public SendConfigTests() => SendConfig.FilePath = Path.Combine(Dcmtk.TempFolder(), "RadSend", "config.json");

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var config = new SendConfig
        {
            CallingAe = "WORKSTATION",
            LastFolder = "/exams/cd1",
            LastDestination = "Archive",
            LastTransferSyntax = DicomSender.TransferSyntaxChoices[1].uid,
        };
        config.Destinations.Add(new() { Name = "PACS", Host = "imaging-host", Port = 104, CalledAe = "STORE" });
        config.Destinations.Add(new() { Name = "Archive", Host = "archive-host", Port = 11112, CalledAe = "ARCH" });
        config.Save();

        var loaded = SendConfig.Load();

        // Each destination prints as Name (CalledAe@Host:Port), so this shows that the order and
        // every field survive the round trip.
        Assert.Equal(["PACS (STORE@imaging-host:104)", "Archive (ARCH@archive-host:11112)"],
            loaded.Destinations.Select(d => d.ToString()));
        Assert.Equal(("WORKSTATION", "/exams/cd1", "Archive", "1.2.840.10008.1.2"),
            (loaded.CallingAe, loaded.LastFolder, loaded.LastDestination, loaded.LastTransferSyntax));
    }

    [Fact]
    public void MissingOrInvalidFileLoadsDefaults()
    {
        // The per-test folder is new, so no file exists yet, and Load gives the default calling
        // AE.
        Assert.Equal("RADSEND", SendConfig.Load().CallingAe);

        Directory.CreateDirectory(Path.GetDirectoryName(SendConfig.FilePath)!);
        // Malformed JSON must not throw; Load returns defaults with no destinations.
        File.WriteAllText(SendConfig.FilePath, "{ not json");
        var config = SendConfig.Load();

        Assert.Empty(config.Destinations);
        Assert.Equal("RADSEND", config.CallingAe);
    }
}
