/*
 * Declares five named values numbered zero to four, so an unset field of this type defaults to
 * Card.
 */
namespace Bit.Fabric.Client.Diagrams.Components;

public enum AppHomePictureKind
{
    Card,
    Bar,
    Room,
    Wall,
    Chip
}
