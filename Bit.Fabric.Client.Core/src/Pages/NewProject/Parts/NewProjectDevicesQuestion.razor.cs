/*
 * Gives the devices question part a setup link and a note for each device, choosing the note from
 * whether the current answers allow building for that device.
 */
using Microsoft.AspNetCore.Components;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public partial class NewProjectDevicesQuestion : NewProjectPartBase
{
    [Parameter] public string HeadingElement { get; set; } = "h2";
    [Parameter] public bool OffersLater { get; set; } = true;

    /// <summary>
    /// Puts the device's enum name in lower case as the devices query value on the culture-prefixed
    /// setup path, so Ios gives ?devices=ios.
    /// </summary>
    static string LaterUrl(NewProjectDevice device) => $"{CultureInfoManager.GetCurrentCultureUrl("/setup")}?devices={device.ToString().ToLowerInvariant()}";

    /// <summary>
    /// Matches on the device together with Answers.CanBuild. The iOS note also depends on whether
    /// the chosen computer is Windows. Android gets the same note either way, and any other device
    /// uses the Mac notes.
    /// </summary>
    string DeviceNote(NewProjectDevice device) => (device, Answers.CanBuild(device)) switch
    {
        (NewProjectDevice.Ios, true) => Answers.Computer is NewProjectComputer.Windows
                                        ? Localizer["NewProjectDeviceIosNoteOnWindows"]
                                        : Localizer["NewProjectDeviceIosNote"],
        (NewProjectDevice.Ios, false) => Localizer["NewProjectDeviceIosNeedsMac"],
        (NewProjectDevice.Windows, true) => Localizer["NewProjectDeviceWindowsNote"],
        (NewProjectDevice.Windows, false) => Localizer["NewProjectDeviceWindowsNeedsPc"],
        (NewProjectDevice.Android, _) => Localizer["NewProjectDeviceAndroidNote"],
        (_, true) => Localizer["NewProjectDeviceMacNote"],
        _ => Localizer["NewProjectDeviceMacNeedsMac"]
    };
}
