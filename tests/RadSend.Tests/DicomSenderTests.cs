/*
 * Runs DicomSender against a local storescp wrapped by StoreScp, and against a free port with no
 * StoreScp. It checks echo results, per-file counts, progress, failure log lines and the stored
 * data sets. Failures come back as result values and "! " log lines; only cancellation throws.
 * xUnit makes a new instance for each test, so _log starts empty.
 */
using RadSend.Models;
using RadSend.Services;

namespace RadSend.Tests;

public sealed class DicomSenderTests
{
    /// <summary>
    /// Choice 0 is explicit VR little endian: the theory below pairs it with dcmconv +te, and
    /// choice 1 with +ti.
    /// </summary>
    private static readonly string Explicit = DicomSender.TransferSyntaxChoices[0].uid;
    private readonly List<string> _log = new();

    [Fact]
    public async Task EchoToStoreScpSucceeds()
    {
        using var scp = new StoreScp();

        var (ok, message) = await DicomSender.EchoAsync(scp.Destination, "RADSEND", CancellationToken.None);

        Assert.True(ok, message);
    }

    [Fact]
    public async Task EchoFailuresComeBackWithoutThrowing()
    {
        var (ok, _) = await DicomSender.EchoAsync(Nowhere(), "RADSEND", CancellationToken.None);
        Assert.False(ok);

        using var scp = new StoreScp("--refuse");
        (ok, var message) = await DicomSender.EchoAsync(scp.Destination, "RADSEND", CancellationToken.None);
        Assert.False(ok);
        Assert.Contains("association rejected", message);
    }

    // storescp +uc gives the UN elements of formerly implicit files their dictionary VRs again,
    // so every file's data set dumps as dcmconv's conversion of the original does.
    [Theory]
    [InlineData(0, "+te")]
    [InlineData(1, "+ti")]
    public async Task SendStoresEveryFileInTheChosenSyntax(int choice, string dcmconvOption)
    {
        var folder = TwoExams();
        using var scp = new StoreScp("+uc");
        var reports = new List<(int files, int totalFiles)>();

        var result = await DicomSender.SendAsync(await ScanAsync(folder), scp.Destination, "RADSEND",
            DicomSender.TransferSyntaxChoices[choice].uid, _log.Add, new InlineProgress<(int, int)>(reports.Add), CancellationToken.None);

        // Each study holds one implicit and one explicit file, so whichever syntax is chosen,
        // exactly two of the four files need transcoding.
        Assert.Equal((4, 0, 2, 0), (result.Sent, result.Failed, result.Transcoded, result.SentOriginalFallback));
        Assert.Equal((4, 4), reports[^1]);
        var received = Directory.GetFiles(scp.Folder);
        Assert.Equal(4, received.Length);
        foreach (var file in received)
        {
            var expected = Path.Combine(folder, "expected");
            // Received files carry a three-character prefix before the SOP instance UID, as in
            // SC.1.2.3.3.2, so [3..] recovers the source file's name; expected is overwritten on
            // each pass.
            Dcmtk.Run("dcmconv", dcmconvOption, Path.Combine(folder, Path.GetFileName(file)[3..]), expected);
            Assert.Equal(DataSetDump(expected), DataSetDump(file));
        }
    }

    [Fact]
    public async Task CompressedFileGoesAsStoredOnlyWhereTheDestinationTakesItsSyntax()
    {
        var folder = Dcmtk.TempFolder();
        Dcmtk.MakeFile(Path.Combine(folder, "1.2.3.3.1"), "1.2.3.3", "1.2.3.3.1", "+te");
        var source = Dcmtk.MakeFile(Path.Combine(Dcmtk.TempFolder(), "source"), "1.2.3.3", "1.2.3.3.2", "+te");
        Dcmtk.Run("dcmcrle", source, Path.Combine(folder, "1.2.3.3.2"));
        var exams = await ScanAsync(folder);

        // +xa lets storescp accept the RLE syntax, so the compressed file goes as stored and
        // counts as SentOriginalFallback, while the explicit file is sent normally.
        using (var scp = new StoreScp("+xa"))
        {
            var result = await DicomSender.SendAsync(exams, scp.Destination, "RADSEND", Explicit, _log.Add,
                new InlineProgress<(int, int)>(_ => { }), CancellationToken.None);
            Assert.Equal((2, 0, 1), (result.Sent, result.Failed, result.SentOriginalFallback));
            Assert.Contains("=RLELossless", Dcmtk.Run("dcmdump", Path.Combine(scp.Folder, "SC.1.2.3.3.2")));
        }

        using (var scp = new StoreScp())
        {
            var result = await DicomSender.SendAsync(exams, scp.Destination, "RADSEND", Explicit, _log.Add,
                new InlineProgress<(int, int)>(_ => { }), CancellationToken.None);
            Assert.Equal((1, 1, 0), (result.Sent, result.Failed, result.SentOriginalFallback));
            // Without +xa the RLE file fails and writes the only log line of the whole test, which
            // also shows that the +xa send above logged nothing.
            Assert.StartsWith($"! {Path.Combine(folder, "1.2.3.3.2")}:", Assert.Single(_log));
        }
    }

    [Fact]
    public async Task UnreachableDestinationFailsTheFilesWithoutThrowing()
    {
        var result = await DicomSender.SendAsync(await ScanAsync(TwoExams()), Nowhere(), "RADSEND", Explicit, _log.Add,
            new InlineProgress<(int, int)>(_ => { }), CancellationToken.None);

        Assert.Equal((0, 4), (result.Sent, result.Failed));
        // The four failed files produce only two failure lines, as many as there are exams.
        Assert.Equal(2, _log.Count(line => line.StartsWith("! ")));
    }

    [Fact]
    public async Task CancelStopsTheSendAndThrows()
    {
        var exams = await ScanAsync(TwoExams());
        using var scp = new StoreScp("+uc");
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DicomSender.SendAsync(exams, scp.Destination,
            "RADSEND", Explicit, _log.Add, new InlineProgress<(int, int)>(_ => cts.Cancel()), cts.Token));
        Assert.Single(Directory.GetFiles(scp.Folder));
    }

    // Two studies, each with an implicit and an explicit file; the files are named by SOP instance.
    private static string TwoExams()
    {
        var folder = Dcmtk.TempFolder();
        Dcmtk.MakeFile(Path.Combine(folder, "1.2.3.1.1"), "1.2.3.1", "1.2.3.1.1", "+ti", "-e");
        Dcmtk.MakeFile(Path.Combine(folder, "1.2.3.1.2"), "1.2.3.1", "1.2.3.1.2", "+te");
        Dcmtk.MakeFile(Path.Combine(folder, "1.2.3.2.1"), "1.2.3.2", "1.2.3.2.1", "+ti");
        Dcmtk.MakeFile(Path.Combine(folder, "1.2.3.2.2"), "1.2.3.2", "1.2.3.2.2", "+te", "-e");
        return folder;
    }

    private static async Task<ExamGroup[]> ScanAsync(string folder) =>
        (await DicomScanner.ScanAsync(folder, new InlineProgress<(int, int)>(_ => { }), CancellationToken.None)).ToArray();

    /// <summary>
    /// Uses a port from Dcmtk.FreePort with no StoreScp behind it, so the tests expect the
    /// connection to fail.
    /// </summary>
    private static DicomDestination Nowhere() => new() { Host = "127.0.0.1", Port = Dcmtk.FreePort(), CalledAe = "NOBODY" };

    private static string DataSetDump(string file)
    {
        var dump = Dcmtk.Run("dcmdump", file);
        // dcmdump prints the file meta information before the data set, so slicing from the data
        // set marker keeps it out of comparisons.
        return dump[dump.IndexOf("# Dicom-Data-Set")..];
    }
}
