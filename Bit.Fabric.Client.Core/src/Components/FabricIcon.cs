/*
 * Each constant's value is its own identifier text, through nameof, so the values are exactly
 * "CellPhone", "CheckMark" and so on, in the same casing. Renaming a constant changes the string
 * the pages use, not just the name the code refers to.
 */
namespace Bit.Fabric.Client.Core.Components;

/// <summary>
/// The names of the icons the monitoring pages show.
/// </summary>
public static class FabricIcon
{
    public const string CellPhone = nameof(CellPhone);
    public const string CheckMark = nameof(CheckMark);
    public const string ChevronDown = nameof(ChevronDown);
    public const string ChevronUp = nameof(ChevronUp);
    public const string CompletedSolid = nameof(CompletedSolid);
    public const string ConstructionCone = nameof(ConstructionCone);
    public const string Copy = nameof(Copy);
    public const string Deploy = nameof(Deploy);
    public const string Headset = nameof(Headset);
    public const string Mail = nameof(Mail);
    public const string PlugConnected = nameof(PlugConnected);
    public const string Ringer = nameof(Ringer);
    public const string Robot = nameof(Robot);
    public const string Search = nameof(Search);
    public const string Send = nameof(Send);
    public const string StatusErrorFull = nameof(StatusErrorFull);
    public const string View = nameof(View);
    public const string WarningSolid = nameof(WarningSolid);
}
