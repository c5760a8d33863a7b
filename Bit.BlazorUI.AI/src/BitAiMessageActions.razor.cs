namespace Bit.BlazorUI;

public partial class BitAiMessageActions
{
    /// <summary>
    /// The time zone the message time is shown in: asked from the browser when a time is
    /// shown and none is set up. Null until the answer comes.
    /// </summary>
    private TimeZoneInfo? _browserTimeZone;
    /// <summary>
    /// Set once the browser has been asked, whatever the answer, so the question is never repeated.
    /// </summary>
    private bool _browserTimeZoneAsked;
}
