using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;

namespace Bit.BevTools;

/// <summary>One component instance the session tracks, alive or recently disposed, and its renders.</summary>
public sealed class BevToolsComponentRecord
{
    private readonly List<BevToolsRenderSample> _renders = [];
    private readonly int _maxRenders;

    internal BevToolsComponentRecord(long instanceId, IComponent component, int maxRenders)
    {
        InstanceId = instanceId;
        Component = component;
        Type = component.GetType();
        TypeName = Type.FullName ?? Type.Name;
        DisplayName = BevToolsTypeNames.Short(Type);
        IsBevTools = BevToolsActivityObserver.IsBevToolsOwnComponent(TypeName);
        _maxRenders = Math.Max(1, maxRenders);
    }

    public long InstanceId { get; }

    /// <summary>The renderer's id of the component, once it is attached.</summary>
    public int? ComponentId { get; internal set; }

    public Type Type { get; }

    public string TypeName { get; }

    public string DisplayName { get; }

    /// <summary>Null once disposed, so a disposed component is not kept alive by the session.</summary>
    public IComponent? Component { get; private set; }

    public BevToolsComponentRecord? Parent { get; internal set; }

    public long? ParentInstanceId => Parent?.InstanceId;

    /// <summary>Errors the error store traced to this component.</summary>
    public int ErrorCount { get; internal set; }

    /// <summary>Renders noticed while capture was paused: they happened, but were not recorded.</summary>
    public int SkippedRenders { get; internal set; }

    public Renderer? Renderer { get; internal set; }

    public string? RenderModeName { get; internal set; }

    /// <summary>One of BevTools' own components.</summary>
    public bool IsBevTools { get; }

    /// <summary>Hidden from the tree (framework internals, hidden namespaces, BevTools).</summary>
    public bool IsHidden { get; internal set; }

    /// <summary>Created through BevTools' activator, rather than found already alive.</summary>
    public bool IsInstrumented { get; internal set; }

    public string? InstrumentationNote { get; internal set; }

    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? DisposedAt { get; private set; }

    public bool IsDisposed => DisposedAt is not null;

    public DateTimeOffset? FirstRenderAt { get; private set; }

    public DateTimeOffset? LastRenderAt => LastRender?.At;

    public long LastRenderTicks => LastRender?.StartTicks ?? 0;

    public bool HasRendered => RenderCount > 0;

    public int RenderCount { get; private set; }

    public double TotalRenderMs { get; private set; }

    public double MaxRenderMs { get; private set; }

    public double LastRenderMs => LastRender?.DurationMs ?? 0;

    public long TotalAllocatedBytes { get; private set; }

    public long MaxAllocatedBytes { get; private set; }

    /// <summary>Renders caused by the parent's render in which no parameter changed.</summary>
    public int ParentRendersWithUnchangedParameters { get; private set; }

    /// <summary>Renders whose parameters were compared with the previous ones.</summary>
    public int RendersWithComparedParameters { get; private set; }

    public DateTimeOffset? BaselineAt { get; private set; }

    public int RendersSinceBaseline { get; private set; }

    public double RenderMsSinceBaseline { get; private set; }

    public double MaxRenderMsSinceBaseline { get; private set; }

    public long AllocatedBytesSinceBaseline { get; private set; }

    public BevToolsRenderSample? LastRender
    {
        get { lock (_renders) return _renders.Count == 0 ? null : _renders[^1]; }
    }

    /// <summary>The last renders kept, oldest first.</summary>
    public IReadOnlyList<BevToolsRenderSample> Renders
    {
        get { lock (_renders) return [.. _renders]; }
    }

    /// <summary>How many of the kept renders had this cause, since <paramref name="since"/> when given.</summary>
    public int RendersByCause(BevToolsRenderCause cause, bool sinceBaseline = false)
    {
        var since = sinceBaseline ? BaselineAt : null;
        lock (_renders) return _renders.Count(r => r.Cause == cause && (since is null || r.At >= since));
    }

    private long _measuredStart;
    private long _measuredTicks;

    /// <summary>A render the renderer ran, timed around the component's render fragment.</summary>
    internal void NoteRenderTime(long from, long to)
    {
        lock (_renders)
        {
            if (_measuredTicks == 0)
                _measuredStart = from;
            _measuredTicks += to - from;
        }
    }

    /// <summary>When the renders timed since the last call started, and how long they took in all.</summary>
    internal (long StartTicks, double Ms)? TakeRenderTime()
    {
        lock (_renders)
        {
            if (_measuredTicks == 0)
                return null;
            var taken = (_measuredStart, _measuredTicks * 1000d / Stopwatch.Frequency);
            _measuredTicks = 0;
            return taken;
        }
    }

    internal void AddRender(BevToolsRenderSample sample)
    {
        lock (_renders)
        {
            _renders.Add(sample);
            if (_renders.Count > _maxRenders)
                _renders.RemoveAt(0);
        }

        FirstRenderAt ??= sample.At;
        RenderCount++;
        TotalRenderMs += sample.DurationMs;
        MaxRenderMs = Math.Max(MaxRenderMs, sample.DurationMs);
        RendersSinceBaseline++;
        RenderMsSinceBaseline += sample.DurationMs;
        MaxRenderMsSinceBaseline = Math.Max(MaxRenderMsSinceBaseline, sample.DurationMs);
        if (sample.AllocatedBytes is { } bytes)
        {
            TotalAllocatedBytes += bytes;
            AllocatedBytesSinceBaseline += bytes;
            MaxAllocatedBytes = Math.Max(MaxAllocatedBytes, bytes);
        }
        if (sample.Cause == BevToolsRenderCause.ParentRender)
        {
            RendersWithComparedParameters++;
            if (sample.IsWastedRender)
                ParentRendersWithUnchangedParameters++;
        }
    }

    internal void MarkBaseline(DateTimeOffset at)
    {
        BaselineAt = at;
        RendersSinceBaseline = 0;
        RenderMsSinceBaseline = 0;
        MaxRenderMsSinceBaseline = 0;
        AllocatedBytesSinceBaseline = 0;
    }

    internal void MarkDisposed()
    {
        DisposedAt ??= DateTimeOffset.UtcNow;
        Component = null;
    }

    internal BevToolsComponentSnapshot ToSnapshot()
    {
        var renders = Renders;
        return new(InstanceId, TypeName, DisplayName, Parent?.InstanceId, RenderCount, TotalRenderMs, MaxRenderMs, renders, ParentRendersWithUnchangedParameters, IsDisposed);
    }

    internal static long Now => Stopwatch.GetTimestamp();
}
