using System;

namespace Bit.Belemetry;

/// <summary>
/// Configures durable browser outbox and retry settings.
/// </summary>
public sealed class BelemetryPersistenceOptions
{
    /// <summary>Backing store for <see cref="Enabled"/>.</summary>
    private bool enabled = true;
    /// <summary>Backing store for <see cref="Directory"/>.</summary>
    private string? directory;
    /// <summary>Backing store for <see cref="MaxBytes"/>.</summary>
    private long maxBytes = 20L * 1024 * 1024;
    /// <summary>Backing store for <see cref="BrowserMaxBytes"/>.</summary>
    private long browserMaxBytes = 1024 * 1024;
    /// <summary>Backing store for <see cref="MaxAge"/>.</summary>
    private TimeSpan maxAge = TimeSpan.FromHours(48);
    /// <summary>Backing store for <see cref="RetryInterval"/>.</summary>
    private TimeSpan retryInterval = TimeSpan.FromMinutes(1);
    /// <summary>Gets whether recoverable batches survive page reloads.</summary>
    public bool Enabled { get => enabled; set => enabled = value; }

    /// <summary>Gets an optional host-specific storage directory.</summary>
    public string? Directory { get => directory; set => directory = value; }

    /// <summary>Gets the maximum persisted outbox size in bytes.</summary>
    public long MaxBytes { get => maxBytes; set => maxBytes = value; }

    /// <summary>
    /// Gets the maximum localStorage bytes persisted for browser diagnostics.
    /// Default 1 MiB. 0 = unlimited.
    /// </summary>
    public long BrowserMaxBytes { get => browserMaxBytes; set => browserMaxBytes = value; }

    /// <summary>Gets how long persisted batches are retained before expiry.</summary>
    public TimeSpan MaxAge { get => maxAge; set => maxAge = value; }

    /// <summary>Gets the interval between retries of persisted batches.</summary>
    public TimeSpan RetryInterval { get => retryInterval; set => retryInterval = value; }
}
