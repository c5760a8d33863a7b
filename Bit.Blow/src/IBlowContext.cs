/*
 * The calls a handle makes on its canvas: flags that tell it the connection mode, calls that drive
 * a connection gesture from start through hover to completion, queries that decide how to draw it,
 * and registration under a key while it is shown.
 */
namespace Bit.Blow;

/// <summary>
/// What a <see cref="BlowHandle"/> asks of the canvas it is rendered in; cascaded as "Bit.Blow.Context".
/// </summary>
public interface IBlowContext
{
    bool IsConnecting { get; }
    bool ConnectOnClick { get; }
    bool NodesConnectable { get; }
    void PointerPressed();
    /// <summary>
    /// Starting takes the pointer id and client coordinates of the press; completing names only the
    /// handle the connection ends on.
    /// </summary>
    void StartConnection(string nodeId, string? handleId, BlowHandleType handleType, BlowPosition position, long pointerId, double clientX, double clientY);
    void CompleteConnection(string nodeId, string? handleId, BlowHandleType handleType);
    void SetConnectionHover(string nodeId, string handleId, BlowHandleType handleType, bool isOver);
    bool IsConnectionSource(string nodeId, string? handleId, BlowHandleType handleType);
    bool IsValidConnectionTarget(string nodeId, string? handleId, BlowHandleType handleType);
    bool IsHandleAtLimit(string nodeId, string? handleId, BlowHandleType handleType);
    void RegisterHandle(string key, BlowHandleRegistration registration);
    void UnregisterHandle(string key, BlowHandleRegistration registration);
    BlowValidationSeverity? ValidationSeverityAt(string nodeId, BlowHandleType handleType, string? handleId);
}
