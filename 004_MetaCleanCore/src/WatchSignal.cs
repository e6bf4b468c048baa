namespace MetaClean.Core;

/// <summary>Signals in a file's metadata that a watched folder reports.</summary>
public static class WatchSignal
{
    private static readonly HashSet<string> DigitalSourceTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "digitalCapture", "computationalCapture", "negativeFilm", "positiveFilm", "print", "humanEdits",
        "minorHumanEdits", "compositeCapture", "algorithmicallyEnhanced", "digitalCreation", "digitalArt",
        "dataDrivenMedia", "trainedAlgorithmicMedia", "compositeWithTrainedAlgorithmicMedia",
        "compositeSynthetic", "algorithmicMedia", "screenCapture", "virtualRecording", "composite", "softwareImage"
    };

    /// <summary>
    /// Whether the entry is an IPTC Digital Source Type (the AI label) holding a term of the IPTC
    /// vocabulary, given as the bare term or as its cv.iptc.org URI.
    /// </summary>
    public static bool IsRecognizedDigitalSourceType(MetadataEntry e)
    {
        if (!e.Tag.Equals("DigitalSourceType", StringComparison.OrdinalIgnoreCase)) return false;
        var value = e.DisplayValue.Trim();
        const string vocabulary = "cv.iptc.org/newscodes/digitalsourcetype/";
        var at = value.IndexOf(vocabulary, StringComparison.OrdinalIgnoreCase);
        return DigitalSourceTypes.Contains(at >= 0 ? value[(at + vocabulary.Length)..] : value);
    }

    /// <summary>
    /// The Content Credentials and AI-label signals in a report: a C2PA manifest (or credential
    /// metadata) and a recognised IPTC Digital Source Type. Empty when the file carries neither.
    /// </summary>
    public static IReadOnlyList<string> DetectionReasons(InspectionReport report)
    {
        var reasons = new List<string>();
        if (report.Credentials.Status is CredentialStatus.Valid or CredentialStatus.Invalid or CredentialStatus.PresentUnvalidated
            || report.Metadata.Any(e => e.Category == MetadataCategory.Credentials))
            reasons.Add("Content Credentials");
        if (report.Metadata.Any(IsRecognizedDigitalSourceType)) reasons.Add("AI label");
        return reasons;
    }
}
