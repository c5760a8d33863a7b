/*
 * Declares three values numbered zero to two, so an unset field of this type defaults to Neutral.
 */
namespace Bit.Fabric.Client.Diagrams.Components;

public enum AppHomePictureTone
{
    Neutral,
    Good,
    Bad
}
