/*
 * Supplies the default English text that screen readers announce for a node-and-edge diagram,
 * along with small value types that describe connections being drawn. The labels class holds
 * get-only properties that are either fixed strings or formatter delegates. Callers pass names,
 * counts, keys or state objects to the delegates to get a sentence. The node and edge state
 * formatters build a list of short phrases and join them with ". ", closing with a final period.
 * Status messages, validation messages and the connection summary all go through this join. The
 * record structs carry only values; their optional members are set through init accessors or a
 * with expression.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace Bit.Blow
{
    public sealed class BlowAriaLabels
    {
        public BlowAriaLabels() { }
        /// <summary>
        /// Shared instance. The only constructor sets nothing, and every property is get-only with
        /// an initializer, so each instance built here yields the same strings and delegates as
        /// this one.
        /// </summary>
        public static readonly BlowAriaLabels Default = new BlowAriaLabels();
        public global::System.Func<string, string> NodeLabel { get; } = name => name;
        public string NodeRoleDescription { get; } = "node";
        public string EdgeRoleDescription { get; } = "edge";
        /// <summary>
        /// Example: ("a", "b") gives "Edge from a to b".
        /// </summary>
        public global::System.Func<string, string, string> EdgeLabel { get; } = (source, target) => "Edge from " + source + " to " + target;
        public global::System.Func<BlowNodeState, string> NodeState { get; } = DefaultNodeState;
        public global::System.Func<BlowEdgeState, string> EdgeState { get; } = DefaultEdgeState;
        public global::System.Func<string, string> NodeSelected { get; } = name => name + " selected";
        public global::System.Func<string, string> NodeDeselected { get; } = name => name + " deselected";
        public global::System.Func<string, string, string> EdgeSelected { get; } = (source, target) => $"Edge {source} to {target} selected";
        public global::System.Func<string, string, string> EdgeDeselected { get; } = (source, target) => $"Edge {source} to {target} deselected";
        public string SelectionCleared { get; } = "Selection cleared";
        /// <summary>
        /// The position is inserted using its own string form, so its format depends on how
        /// BlowXYPosition turns into text.
        /// </summary>
        public global::System.Func<string, BlowXYPosition, string> NodeMoved { get; } = (name, position) => $"{name} moved to {position}";
        public global::System.Func<int, string> NodesMoved { get; } = count => $"{count} nodes moved";
        /// <summary>
        /// The count goes through Count for the plural. Example: ("Group", 1) gives "Group
        /// collapsed, 1 node hidden", and ("Group", 3) gives "Group collapsed, 3 nodes hidden".
        /// </summary>
        public global::System.Func<string, int, string> NodeCollapsed { get; } = (name, count) => name + " collapsed, " + Count(count, "node") + " hidden";
        public global::System.Func<string, int, string> NodeExpanded { get; } = (name, count) => name + " expanded, " + Count(count, "node") + " shown";
        /// <summary>
        /// Unlike the collapse labels, this does not use Count; it writes "node(s)" and "edge(s)"
        /// literally whatever the numbers.
        /// </summary>
        public global::System.Func<int, int, string> Deleted { get; } = (nodes, edges) => $"Deleted {nodes} node(s) and {edges} edge(s)";
        public global::System.Func<string, string, string> Connected { get; } = (source, target) => "Connected " + source + " to " + target;
        public global::System.Func<BlowConnectionRejection, string> ConnectionRejected { get; } = DefaultRejection;
        /// <summary>
        /// A null port drops the ", port" clause. Example: ("A", null, k) starts with "Connecting
        /// from A." and ("A", "out", k) starts with "Connecting from A, out.". The key text is
        /// inserted exactly as given.
        /// </summary>
        public global::System.Func<string, string, string, string> KeyboardConnectionStarted { get; } = (node, port, key) => $"Connecting from {node}{(port == null ? "" : ", " + port)}. Move to another node and press Enter to " +
                $"connect, {key} to choose another port, or Escape to cancel.";
        /// <summary>
        /// Same null-port rule: ("B", null) gives "Press Enter to connect to B.".
        /// </summary>
        public global::System.Func<string, string, string> KeyboardConnectionTarget { get; } = (node, port) => "Press Enter to connect to " + node + (port == null ? "" : ", " + port) + ".";
        public string KeyboardConnectionCancelled { get; } = "Connection cancelled.";
        public global::System.Func<string, string> KeyboardConnectionUnavailable { get; } = node => "No connection can start from " + node + ".";
        /// <summary>
        /// The edge, the end being moved and the key that switches to the other end are all
        /// inserted as given.
        /// </summary>
        public global::System.Func<string, string, string, string> KeyboardReconnectionStarted { get; } = (edge, end, key) => $"Moving the end of {edge} at {end}. Move to another node and press Enter to attach it there, {key} to move " +
                "its other end instead, or Escape to leave it as it was.";
        public string KeyboardReconnectionCancelled { get; } = "Reconnection cancelled. The edge is unchanged.";
        public global::System.Func<string, string> KeyboardReconnectionUnavailable { get; } = edge => edge + " cannot be reconnected.";
        public global::System.Func<string, string, string> Reconnected { get; } = (source, target) => "Reconnected " + source + " to " + target;
        public string PaneInstructions { get; } = "Press Tab to move between the nodes and edges of the diagram.";
        public string NodeInstructions { get; } = "Press Enter or Space to select it, Shift with Enter to add it to the selection, the arrow keys to move the selected " +
                "nodes, Delete to remove them and Escape to clear the selection.";
        public global::System.Func<string, string> KeyboardConnectionInstructions { get; } = key => "Press " + key + " to start a connection from it.";
        public string EdgeInstructions { get; } = "Press Enter or Space to select it, Delete to remove it and Escape to clear the selection.";
        public global::System.Func<string, string> KeyboardReconnectionInstructions { get; } = key => "Press " + key + " to move its end to another node.";

        /// <summary>
        /// Phrases are added in a fixed order: selection, collapse, run status, at most three
        /// issues plus an overflow count, and then the connection summary. The summary is always
        /// added, so the result is never empty. Example: selected, no run status, no issues, 2
        /// outgoing and 0 incoming gives "Selected. 2 outgoing connections.".
        /// </summary>
        private static string DefaultNodeState(BlowNodeState state)
        {
            var parts = new List<string>();
            if (state.Node.Selected) { parts.Add("Selected"); }
            if (state.Node.Collapsed) { parts.Add("Collapsed"); }
            // A null label means the run status had no text, so no phrase is added for it.
            var label = DefaultRunState(state.Run);
            if (label is not null) { parts.Add(label); }
            AddIssues(parts, state.Issues);
            // The switch checks Outgoing first. Zero on both sides gives "Not connected", and one
            // side at zero names only the other side. Example: 1 incoming and 3 outgoing gives "1
            // incoming connection and 3 outgoing connections".
            parts.Add(state.Outgoing switch
            {
                0 when state.Incoming == 0 => "Not connected",
                0 => Count(state.Incoming, "incoming connection") ?? "",
                _ when state.Incoming == 0 => Count(state.Outgoing, "outgoing connection") ?? "",
                _ => Count(state.Incoming, "incoming connection") + " and " + Count(state.Outgoing, "outgoing connection"),
            });

            return string.Join(". ", parts) + ".";
        }
        /// <summary>
        /// Returns null for any status value outside the seven listed here. A status that is listed
        /// gets ": message" appended only when the message is non-empty.
        /// </summary>
        private static string? DefaultRunState(BlowRunState run)
        {
            var status = run.Status switch
            {
                BlowRunStatus.Queued => "Queued",
                BlowRunStatus.Running => "Running",
                BlowRunStatus.Succeeded => "Succeeded",
                BlowRunStatus.Failed => "Failed",
                BlowRunStatus.Skipped => "Skipped",
                BlowRunStatus.Waiting => "Waiting",
                BlowRunStatus.Cancelled => "Cancelled",
                _ => null,
            };
            // Trailing periods are trimmed from the message so the ". " join does not produce a
            // doubled period. Example: Failed with message "Timeout." gives "Failed: Timeout".
            return status is null ? null : string.IsNullOrEmpty(run.Message) ? status : status + ": " + run.Message.TrimEnd('.');
        }
        /// <summary>
        /// Returns an empty string when the edge is unselected and has no issues; otherwise it uses
        /// the same ". " join and closing period as node state.
        /// </summary>
        private static string DefaultEdgeState(BlowEdgeState state)
        {
            var parts = new List<string>();
            if (state.Edge.Selected) { parts.Add("Selected"); }
            AddIssues(parts, state.Issues);
            return parts.Count == 0 ? "" : string.Join(". ", parts) + ".";
        }
        /// <summary>
        /// Spells out at most the first three issues and summarizes the rest as a count. Example:
        /// five issues give three severity phrases followed by "2 more problems". Any severity
        /// other than Warning or Error reads as "Note".
        /// </summary>
        private static void AddIssues(List<string> parts, IReadOnlyList<BlowValidationIssue> issues)
        {
            for (var i = 0; i < issues.Count && i < 3; i++)
            {
                var issue = issues[i];
                var severity = issue.Severity switch
                {
                    BlowValidationSeverity.Warning => "Warning",
                    BlowValidationSeverity.Error => "Error",
                    _ => "Note",
                };
                // Trimming the message's trailing periods keeps it from ending in ".." once the
                // joined text gets its closing period.
                parts.Add(severity + ": " + issue.Message.TrimEnd('.'));
            }
            if (issues.Count > 3) { parts.Add(Count(issues.Count - 3, "more problem")); }
        }
        /// <summary>
        /// Only 1 takes the singular form; every other value, including 0, adds an "s". Example:
        /// (0, "node") gives "0 nodes".
        /// </summary>
        private static string Count(int count, string noun) => count == 1 ? "1 " + noun : $"{count} {noun}s";

        /// <summary>
        /// Any value not listed, including BlowConnectionRejection.None, falls back to the plain
        /// "Cannot connect".
        /// </summary>
        private static string DefaultRejection(BlowConnectionRejection reason) => reason switch
        {
            BlowConnectionRejection.NotConnectable => "Cannot connect: that node does not take connections",
            BlowConnectionRejection.SameHandleType => "Cannot connect: an output must be joined to an input",
            BlowConnectionRejection.SelfConnection => "Cannot connect a node to itself",
            BlowConnectionRejection.Duplicate => "Cannot connect: those two are already connected",
            BlowConnectionRejection.IncompatibleTypes => "Cannot connect: the two ports carry incompatible types",
            BlowConnectionRejection.SourceFull => "Cannot connect: the output has no free connections",
            BlowConnectionRejection.TargetFull => "Cannot connect: the input has no free connections",
            BlowConnectionRejection.Cycle => "Cannot connect: the connection would create a cycle",
            BlowConnectionRejection.MissingNode => "Cannot connect: the node is no longer there",
            BlowConnectionRejection.Unsettled => "Cannot connect: the edge kept changing while the connection was being confirmed",
            _ => "Cannot connect",
        };
    }

    /// <summary>
    /// Where an endpoint of an edge slide is released.
    /// <para/>
    /// For a <b>new</b> connection <see cref="IsReconnect"/> is <see langword="false"/>.
    /// </summary>
    public readonly record struct BlowConnectEndInfo : IEquatable<BlowConnectEndInfo>
    {
        private readonly BlowConnectionStartInfo start;
        private readonly BlowXYPosition flowPosition;
        private readonly double clientX;
        private readonly double clientY;
        private readonly bool isValid;
        private readonly bool isDropped;
        private readonly bool isReconnect;
        private readonly BlowConnectionRejection rejection;
        /// <summary>
        /// This constructor always sets IsDropped and IsReconnect to false and Rejection to None.
        /// Those three can differ only when set through their init accessors or a with expression.
        /// </summary>
        public BlowConnectEndInfo(BlowConnectionStartInfo Start, BlowXYPosition FlowPosition, double ClientX, double ClientY, bool IsValid) { isDropped = false; isReconnect = false; rejection = BlowConnectionRejection.None; start = Start; flowPosition = FlowPosition; clientX = ClientX; clientY = ClientY; isValid = IsValid; }
        public BlowConnectionStartInfo Start { get { return start; } }
        public BlowXYPosition FlowPosition { get { return flowPosition; } }
        public double ClientX { get { return clientX; } }
        public double ClientY { get { return clientY; } }
        public bool IsValid { get { return isValid; } }
        public bool IsDropped { get { return isDropped; } init { isDropped = value; } }
        public bool IsReconnect { get { return isReconnect; } init { isReconnect = value; } }
        public BlowConnectionRejection Rejection { get { return rejection; } init { rejection = value; } }
    }

    /// <summary>
    /// Two identified ends of a connection, with their optional handle ids.
    /// </summary>
    public readonly record struct BlowConnection : IEquatable<BlowConnection>
    {
        private readonly string source;
        private readonly string target;
        private readonly string sourceHandle;
        private readonly string targetHandle;
        /// <summary>
        /// Assigns the four values as given; none of them is checked.
        /// </summary>
        public BlowConnection(string Source, string Target, string SourceHandle, string TargetHandle) { source = Source; target = Target; sourceHandle = SourceHandle; targetHandle = TargetHandle; }
        public string Source { get { return source; } }
        public string Target { get { return target; } }
        public string SourceHandle { get { return sourceHandle; } }
        public string TargetHandle { get { return targetHandle; } }
    }

    /// <summary>
    /// Everything a connection line needs in order to draw itself: where it starts, where it is
    /// drawn to, and whether releasing it now would be accepted.
    /// </summary>
    public sealed class BlowConnectionLineContext
    {
        /// <summary>
        /// Required, so an object initializer must name the starting node; every other member keeps
        /// its default unless it is set.
        /// </summary>
        public required string FromNode { init; get; }
        public string? FromHandle { init; get; }
        public BlowHandleType FromHandleType { init; get; }
        public BlowPosition FromPosition { init; get; }
        public BlowXYPosition From { init; get; }
        public BlowXYPosition To { init; get; }
        public BlowPosition ToPosition { init; get; }
        public bool IsValid { init; get; }
        public BlowConnectionRejection Rejection { init; get; }
    }

    /// <summary>
    /// A handle's full identity: the node id, the handle id and the handle type.
    /// </summary>
    public readonly record struct BlowConnectionStartInfo : IEquatable<BlowConnectionStartInfo>
    {
        private readonly string nodeId;
        private readonly string handleId;
        private readonly BlowHandleType handleType;
        /// <summary>
        /// HandleType has no init accessor. A with expression can therefore change NodeId or
        /// HandleId, but the handle type stays whatever this constructor received.
        /// </summary>
        public BlowConnectionStartInfo(string NodeId, string HandleId, BlowHandleType HandleType) { nodeId = NodeId; handleId = HandleId; handleType = HandleType; }
        public string NodeId { get { return nodeId; } init { nodeId = value; } }
        public string HandleId { get { return handleId; } init { handleId = value; } }
        public BlowHandleType HandleType { get { return handleType; } }
    }
}
