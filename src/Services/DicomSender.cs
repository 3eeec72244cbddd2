using System.Diagnostics;
using System.IO;
using RadSend.Models;

namespace RadSend.Services;

// What a send did: files stored by the destination (Sent, of which Transcoded were re-encoded to
// the chosen syntax and SentOriginalFallback went as stored in their compressed syntax) and files
// that were not (Failed).
public sealed class SendResult
{
    public int Sent { get; set; }
    public int Failed { get; set; }
    public int Transcoded { get; set; }
    public int SentOriginalFallback { get; set; }
}

// Verification (C-ECHO) and storage (C-STORE) toward a destination (PS3.7).
public static class DicomSender
{
    private const string VerificationSopClass = "1.2.840.10008.1.1";

    // The syntaxes the program can produce from any uncompressed file; the first is the default.
    public static readonly (string label, string uid)[] TransferSyntaxChoices =
    [
        ("Explicit VR Little Endian", DicomFile.ExplicitLittleEndian),
        ("Implicit VR Little Endian", DicomFile.ImplicitLittleEndian),
    ];

    // Never throws: every failure comes back as (false, message).
    public static async Task<(bool ok, string message)> EchoAsync(DicomDestination dest, string callingAe, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            using var association = await DicomAssociation.OpenAsync(dest, callingAe,
                [(VerificationSopClass, DicomFile.ImplicitLittleEndian)], ct);
            var context = association.ContextFor(VerificationSopClass, DicomFile.ImplicitLittleEndian)
                          ?? throw new IOException("verification not accepted");
            var status = await association.RequestAsync(context, 0x0030,
                [(0x0002, VerificationSopClass)], null, ct);
            await association.ReleaseAsync(ct);
            return status == 0
                ? (true, $"Echo OK ({watch.ElapsedMilliseconds} ms)")
                : (false, $"Echo failed: status 0x{status:X4}");
        }
        catch (Exception ex)
        {
            return (false, $"Echo failed: {ex.Message}");
        }
    }

    // Sends each exam on an association of its own, so a failure in one exam does not stop the
    // others. Failures are counted and logged ("! " lines); only a cancel throws.
    public static Task<SendResult> SendAsync(ExamGroup[] exams, DicomDestination dest, string callingAe,
        string transferSyntaxUid, Action<string> log, IProgress<(int files, int totalFiles)> progress,
        CancellationToken ct) => Task.Run(async () =>
    {
        var result = new SendResult();
        var total = exams.Sum(e => e.FileCount);
        var done = 0;
        void Done(int files, bool sent)
        {
            if (sent) result.Sent += files;
            else result.Failed += files;
            done += files;
            progress.Report((done, total));
        }

        foreach (var exam in exams)
        {
            // The file meta of each file gives its SOP class and stored syntax, and so the contexts.
            var files = new List<(string path, string sopClass, string syntax)>();
            foreach (var path in exam.FilePaths)
            {
                try
                {
                    var file = DicomFile.Read(path);
                    files.Add((path, file.SopClassUid, file.TransferSyntaxUid));
                }
                catch (Exception ex)
                {
                    log($"! {path}: {ex.Message}");
                    Done(1, false);
                }
            }
            if (files.Count == 0) continue;
            var contexts = files.Select(f => (f.sopClass, transferSyntaxUid))
                .Concat(files.Where(f => !DicomFile.IsUncompressed(f.syntax)).Select(f => (f.sopClass, f.syntax)))
                .Distinct().ToArray();

            var stored = 0;
            DicomAssociation? association = null;
            try
            {
                association = await DicomAssociation.OpenAsync(dest, callingAe, contexts, ct);
                foreach (var (path, _, _) in files)
                {
                    ct.ThrowIfCancellationRequested();
                    var error = await StoreAsync(association, path, transferSyntaxUid, result, ct);
                    if (error is not null) log($"! {path}: {error}");
                    stored++;
                    Done(1, error is null);
                }
                await association.ReleaseAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // A failed release leaves nothing to fail: every file has been counted by then.
                if (stored < files.Count)
                {
                    log($"! {files[stored].path} and {files.Count - stored - 1} more file(s) of the exam not sent: {ex.Message}");
                    Done(files.Count - stored, false);
                }
            }
            finally
            {
                association?.Dispose();
            }
        }
        return result;
    }, ct);

    // Stores one file; returns null when the destination took it, else why not. A file in the
    // other uncompressed syntax is re-encoded; a compressed one goes as stored on its own context.
    private static async Task<string?> StoreAsync(DicomAssociation association, string path, string transferSyntaxUid,
        SendResult result, CancellationToken ct)
    {
        DicomFile file;
        ReadOnlyMemory<byte> dataSet;
        bool compressed, transcode;
        try
        {
            file = DicomFile.Read(path);
            compressed = !DicomFile.IsUncompressed(file.TransferSyntaxUid);
            transcode = !compressed && file.TransferSyntaxUid != transferSyntaxUid;
            dataSet = transcode
                ? DicomFile.Transcode(file.DataSet, transferSyntaxUid == DicomFile.ExplicitLittleEndian)
                : file.DataSet;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        var syntax = compressed ? file.TransferSyntaxUid : transferSyntaxUid;
        if (association.ContextFor(file.SopClassUid, syntax) is not { } context)
            return $"the destination did not accept {file.SopClassUid} in {syntax}";
        var status = await association.RequestAsync(context, 0x0001,
            [(0x0002, file.SopClassUid), (0x0700, (ushort)0), (0x1000, file.SopInstanceUid)], dataSet, ct);
        // Success and warnings (0001, Bxxx) count as stored.
        if (status != 0 && status != 1 && status >> 12 != 0xB) return $"status 0x{status:X4}";
        if (transcode) result.Transcoded++;
        if (compressed) result.SentOriginalFallback++;
        return null;
    }
}
