/// <summary>
/// Lists eight named outcomes, Matched first, that media-session selection may report.
/// </summary>
internal enum MediaSelectionReason
{
    Matched,
    NoSessions,
    UnsupportedSource,
    ReadFailed,
    NoBilibili,
    KeywordMismatch,
    Inactive,
    Ambiguous
}
