/*
 * Builds a temporary exam folder with dcmtk tools. It checks that DicomScanner.ScanAsync groups
 * DICOM files by study UID across transfer syntaxes and subfolders, and that an already cancelled
 * token makes the scan throw.
 */
using RadSend.Services;

namespace RadSend.Tests;

public sealed class DicomScannerTests
{
    [Fact]
    public async Task ScanGroupsFilesByStudyAcrossSyntaxesAndSubfolders()
    {
        var folder = Dcmtk.TempFolder();
        Dcmtk.MakeFile(Path.Combine(folder, "a1.dcm"), "1.2.3.1", "1.2.3.1.1", "+ti", "-e");
        Dcmtk.MakeFile(Path.Combine(folder, "cd", "a2.dcm"), "1.2.3.1", "1.2.3.1.2", "+te");
        Directory.CreateDirectory(Path.Combine(folder, "cd", "deep"));
        var b1 = Dcmtk.MakeFile(Path.Combine(folder, "b1"), "1.2.3.2", "1.2.3.2.1", "+te", "-e");
        Dcmtk.Run("dcmcrle", b1, Path.Combine(folder, "cd", "deep", "b1.dcm"));
        Dcmtk.Run("dcmconv", "+td", b1, Path.Combine(folder, "b2.dcm"));
        File.Delete(b1);
        Dcmtk.MakeFile(Path.Combine(folder, "DICOMDIR"), null, "1.2.3.9", "+te");
        File.WriteAllText(Path.Combine(folder, "cd", "README.txt"), "Exam CD");
        var reports = new List<(int scanned, int dicom)>();

        var exams = await DicomScanner.ScanAsync(folder, new InlineProgress<(int, int)>(reports.Add), CancellationToken.None);

        Assert.Equal([2, 2], exams.Select(e => e.FileCount).Order());
        Assert.Contains(exams, e => e.FilePaths.All(p => Path.GetFileName(p).StartsWith('a')));
        // Six files are seen (a1, a2, b1.dcm, b2.dcm, DICOMDIR, README.txt), but only four count
        // as DICOM, so DICOMDIR and the text file join no exam.
        Assert.Equal((6, 4), reports[^1]);
    }

    [Fact]
    public async Task CancelledScanThrows()
    {
        var folder = Dcmtk.TempFolder();
        Dcmtk.MakeFile(Path.Combine(folder, "a1.dcm"), "1.2.3.1", "1.2.3.1.1", "+te");

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            DicomScanner.ScanAsync(folder, new InlineProgress<(int, int)>(_ => { }), new CancellationToken(true)));
    }
}
