using System;
using System.Collections.Generic;

namespace Bit.Bonboarding;

/// <summary>The live host components, keyed by the built-in host's SessionId.</summary>
/// <remarks>A Blazor Web App renders an interactive component in two trees - on the
/// server and on the client - but the session those two components represent is one,
/// so it must never be shown by both at once.</remarks>
internal sealed class BonboardingHostRegistry
{
    /// <summary>
    /// Ordinal comparison: session ids that differ only in case are separate claims.
    /// </summary>
    private readonly HashSet<string> _claimed = new(StringComparer.Ordinal);

    /// <summary>Raised whenever a host is claimed or released.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether another host is already showing the session.</summary>
    public bool IsClaimed(string sessionId) => this._claimed.Contains(sessionId);

    /// <summary>Claims the session for the host calling - a no-op when it already holds it.</summary>
    public void Claim(string sessionId)
    {
        // Changed fires only when the set actually changes, so a repeated Claim raises nothing.
        if (this._claimed.Add(sessionId)) this.Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Releases the session - a no-op when the caller didn't hold it.</summary>
    public void Release(string sessionId)
    {
        // Releasing an id that was never claimed, or already released, raises nothing.
        if (this._claimed.Remove(sessionId)) this.Changed?.Invoke(this, EventArgs.Empty);
    }
}
