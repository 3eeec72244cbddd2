using System.IO;
using System.Text.Json;
using RadSend.Models;

namespace RadSend.Services;

// The window's settings, kept as JSON in a RadSend folder under the user's application data.
public sealed class SendConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string FilePath { get; internal set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RadSend", "config.json");

    public List<DicomDestination> Destinations { get; set; } = new();
    public string? LastDestination { get; set; }
    public string? LastTransferSyntax { get; set; }
    public string CallingAe { get; set; } = "RADSEND";
    public string? LastFolder { get; set; }

    // A missing or unreadable file gives the defaults.
    public static SendConfig Load()
    {
        try
        {
            return JsonSerializer.Deserialize<SendConfig>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }
}
