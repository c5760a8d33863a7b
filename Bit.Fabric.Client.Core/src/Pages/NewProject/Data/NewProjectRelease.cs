/*
 * Describes a published release by its version, date and the computers that have installers, and
 * exposes the current release as one shared static instance that HasInstaller checks by array
 * membership.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

public sealed record NewProjectRelease(
    string Version,
    DateOnly ReleasedOn,
    NewProjectComputer[] Installers)
{
    public static NewProjectRelease Current { get; } = new(
        Version: "11.0.0",
        ReleasedOn: new(2026, 11, 3),
        Installers: [
            NewProjectComputer.Windows,
            NewProjectComputer.MacOs,
            NewProjectComputer.Linux
        ]
    );

    public bool HasInstaller(NewProjectComputer computer) => Installers.Contains(computer);
}
