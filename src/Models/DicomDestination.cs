namespace RadSend.Models;

// A DICOM destination (a PACS): where exams are echoed and sent.
public sealed class DicomDestination
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 104;
    public string CalledAe { get; set; } = "";

    // The text of the destination combo box and of the send log, e.g. "PACS (STORE@imaging-host:104)".
    public override string ToString() => $"{Name} ({CalledAe}@{Host}:{Port})";
}
