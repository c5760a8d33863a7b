/*
 * Holds the settings for SVG export and declares the extension points for edge routing, layout and
 * validation. Padding, colors and font are fixed by their initializers, and only the title, node
 * origin and router can be reassigned.
 */
using System.Collections;
using System.Collections.Generic;

namespace Bit.Blow;

public sealed class BlowSvgExportOptions
{
	public string? Title { get; set; } = "Flow diagram";
	public double Padding { get; } = 20;
	public BlowXYPosition NodeOrigin { get; set; } = BlowXYPosition.Zero;
	public string Background { get; } = "#ffffff";
	public string NodeFill { get; } = "#ffffff";
	public string NodeStroke { get; } = "#1a192b";
	public string TextColor { get; } = "#222222";
	public string GroupFill { get; } = "#f3f3f8";
	public string GroupStroke { get; } = "#9aa0b5";
	public string EdgeStroke { get; } = "#b1b1b7";
	public string FontFamily { get; } = "sans-serif";
	public double FontSize { get; } = 12;
	public IBlowEdgeRouter? Routing { get; set; }
}

public interface IBlowEdgeRouter
{
	/// <summary>
	/// The nullable return lets a router produce no path for a request.
	/// </summary>
	BlowPathResult? Route(BlowRouteRequest request);
}

public interface IBlowLayout
{
	void Arrange(IReadOnlyList<BlowNode> nodes, IReadOnlyList<BlowEdge> edges);
}

public interface IBlowValidationRule
{
	IEnumerable<BlowValidationIssue> Validate(BlowValidationContext context);
}
