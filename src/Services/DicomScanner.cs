using System.IO;
using RadSend.Models;

namespace RadSend.Services;

// Finds the exams in a folder: one per Study Instance UID, from the DICOM files in the folder
// and all its subfolders.
public static class DicomScanner
{
    // Reports (files scanned, DICOM files in an exam so far); the last report gives the final
    // counts. A file that is not DICOM, cannot be read or has no Study Instance UID (DICOMDIR,
    // for one) is scanned but joins no exam.
    public static Task<List<ExamGroup>> ScanAsync(string folder, IProgress<(int scanned, int dicom)> progress,
        CancellationToken ct) => Task.Run(() =>
    {
        var exams = new Dictionary<string, ExamGroup>();
        int scanned = 0, dicom = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 };
        foreach (var path in Directory.EnumerateFiles(folder, "*", options))
        {
            ct.ThrowIfCancellationRequested();
            scanned++;
            string? study;
            try
            {
                study = DicomFile.Read(path).StudyInstanceUid();
            }
            catch (Exception)
            {
                study = null;
            }

            if (study is not null)
            {
                if (!exams.TryGetValue(study, out var exam)) exams[study] = exam = new();
                exam.FilePaths.Add(path);
                dicom++;
            }
            if (scanned % 50 == 0) progress.Report((scanned, dicom));
        }

        progress.Report((scanned, dicom));
        return exams.Values.ToList();
    }, ct);
}
