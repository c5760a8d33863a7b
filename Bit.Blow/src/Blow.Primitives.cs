/*
 * Enumerations that name the fixed choices shared across the flow library: placement and
 * alignment, change kinds and their origins, connection rules and rejection reasons, edge and
 * marker shapes, input modifiers, resize directions, run states and validation severity. Only the
 * resize directions are meant to be combined.
 */
namespace Bit.Blow;

public enum BlowAlignEdge
{
	Left,
	CenterX,
	Right,
	Top,
	CenterY,
	Bottom,
}

public enum BlowChangeKind
{
	Added,
	Removed,
	Moved,
	Resized,
	Connected,
	Reconnected,
	Replaced,
	Edited,
}

public enum BlowChangeOrigin
{
	User,
	Api,
	History,
	Remote,
}

public enum BlowColorMode
{
	Light,
	Dark,
	System,
}

public enum BlowConnectionMode
{
	Strict,
	Loose,
}

public enum BlowConnectionRejection
{
	/// <summary>
	/// As the first member, with value zero, None is also the default of any rejection field that
	/// is never assigned.
	/// </summary>
	None,
	MissingNode,
	NotConnectable,
	SameHandleType,
	SelfConnection,
	Duplicate,
	IncompatibleTypes,
	SourceFull,
	TargetFull,
	Cycle,
	RejectedByRule,
	Unsettled,
}

public enum BlowEdgeType
{
	Bezier,
	Straight,
	Step,
	SmoothStep,
	SimpleBezier,
	Routed,
}

public enum BlowGuideOrientation
{
	Vertical,
	Horizontal,
}

public enum BlowHandleType
{
	Source,
	Target,
}

public enum BlowMarkerType
{
	Arrow,
	ArrowClosed,
}

public enum BlowModifierKey
{
	Shift,
	Control,
	Alt,
	Meta,
}

public enum BlowPanOnScrollMode
{
	Free,
	Horizontal,
	Vertical,
}

public enum BlowPanelPosition
{
	TopLeft,
	TopCenter,
	TopRight,
	BottomLeft,
	BottomCenter,
	BottomRight,
}

public enum BlowPosition
{
	Left,
	Top,
	Right,
	Bottom,
}

public enum BlowReducedMotion
{
	System,
	Always,
	Never,
}

/// <summary>
/// Directions combine bitwise: TopLeft is Top | Left, 1 | 8 = 9, so a corner tests true for both of
/// its sides, while None is 0.
/// </summary>
[Flags]
public enum BlowResizeDirection
{
	None = 0,
	Top = 1,
	Right = 2,
	Bottom = 4,
	Left = 8,
	TopLeft = Top | Left,
	TopRight = Top | Right,
	BottomLeft = Bottom | Left,
	BottomRight = Bottom | Right,
}

public enum BlowRunStatus
{
	Idle,
	Queued,
	Running,
	Succeeded,
	Failed,
	Skipped,
	Waiting,
	Cancelled,
}

public enum BlowSelectionMode
{
	Partial,
	Full,
}

public enum BlowValidationSeverity
{
	Info,
	Warning,
	Error,
}

public enum BlowZIndexMode
{
	Auto,
	Basic,
	Manual,
}
