namespace Bit.Fabric.Client.Core.Components.Pages.Home;

/// <summary>
/// How an option fares on a row of the home page's comparison.
/// </summary>
public enum AppHomeMark
{
    Good,
    Partly,
    Bad
}
