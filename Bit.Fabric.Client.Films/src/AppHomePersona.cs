/*
 * Declares five enums of named constants with no behaviour of their own; each starts at zero, so
 * Sara, Neutral, None, Phone and Photo are the default values of unset fields of these types.
 */
namespace Bit.Fabric.Client.Films.Components
{
    public enum AppHomePerson
    {
        Sara,
        Emma,
        Lucas,
        Noah
    }

    public enum AppHomeTone
    {
        Neutral,
        Good,
        Bad,
        Accent
    }

    public enum AppHomeMark
    {
        None,
        New,
        Picked,
        Used,
        Off
    }

    public enum AppHomeDevice
    {
        Phone,
        Browser,
        Desktop,
        Kiosk,
        Laptop,
        Tablet,
        Editor
    }

    public enum AppHomePicture
    {
        Photo,
        Blocked,
        Crop,
        Rotate,
        Scan,
        Face,
        Fingerprint,
        Voice,
        Video
    }
}
