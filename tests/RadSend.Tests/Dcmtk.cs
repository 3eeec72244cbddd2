using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RadSend.Models;

namespace RadSend.Tests;

// dcmtk's tools (Debian package dcmtk): dump2dcm, dcmcrle and dcmconv make the test files,
// dcmdump reads what storescp received.
internal static class Dcmtk
{
    public static string Run(string tool, params string[] args)
    {
        var info = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{tool} {string.Join(' ', args)}: {error}");
        return output;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string TempFolder() => Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "radsend-" + Guid.NewGuid().ToString("N"))).FullName;

    // A small secondary capture image with a code sequence before the study, written by dump2dcm
    // with its options (+ti implicit, +te explicit, -e undefined lengths); no study when study is null.
    public static string MakeFile(string path, string? study, string instance, params string[] options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string[] lines =
        [
            "(0008,0016) UI =SecondaryCaptureImageStorage",
            $"(0008,0018) UI [{instance}]",
            "(0008,1032) SQ (Sequence #=1)",
            "  (fffe,e000) na (Item #=1)",
            "    (0008,0100) SH [CT123]",
            "  (fffe,e00d) na (ItemDelimitationItem)",
            "(fffe,e0dd) na (SequenceDelimitationItem)",
            "(0010,0010) PN [Doe^Jane]",
            .. study is null ? Array.Empty<string>() : [$"(0020,000d) UI [{study}]"],
            "(0028,0002) US 1", "(0028,0004) CS [MONOCHROME2]", "(0028,0010) US 2", "(0028,0011) US 2",
            "(0028,0100) US 8", "(0028,0101) US 8", "(0028,0102) US 7", "(0028,0103) US 0",
            "(7fe0,0010) OB 01\\02\\03\\04",
        ];
        File.WriteAllLines(path + ".dump", lines);
        Run("dump2dcm", [.. options, path + ".dump", path]);
        File.Delete(path + ".dump");
        return path;
    }
}

// Reports at once, on the caller's thread, so a test sees every report when the call returns.
internal sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

// dcmtk's storescp on a free loopback port, storing what it receives in Folder.
internal sealed class StoreScp : IDisposable
{
    private readonly Process _process;

    public string Folder { get; } = Dcmtk.TempFolder();
    public DicomDestination Destination { get; }

    public StoreScp(params string[] options)
    {
        var port = Dcmtk.FreePort();
        Destination = new() { Name = "storescp", Host = "127.0.0.1", Port = port, CalledAe = "STORESCP" };
        _process = Process.Start(new ProcessStartInfo("storescp", [.. options, "-od", Folder, port.ToString()])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
