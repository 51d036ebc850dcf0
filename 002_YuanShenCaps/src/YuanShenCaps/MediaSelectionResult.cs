/*
 * Bundles a Windows media session with three strings and a reason value, all in mutable fields.
 */
using Windows.Media.Control;

namespace YuanShenCaps;

internal sealed class MediaSelectionResult
{
    internal GlobalSystemMediaTransportControlsSession Session;
    internal string Title;
    internal string Message;
    internal string Report;
    internal MediaSelectionReason Reason;
}
