using Microsoft.AspNetCore.Components;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;

public partial class NewProjectLineSteps : NewProjectPartBase
{
    [Parameter, EditorRequired]
    public string Arguments { get; set; } = default!;

    [Parameter]
    public RenderFragment LookAround { get; set; } = default!;

    private string InstallLine => NewProjectAnswers.LineFor(Answers.Computer, Arguments);
    private string ManualLines => NewProjectAnswers.ManualLinesFor(Arguments);

    /// <summary>
    /// The line the walkthrough shows for the computer chosen. When the current
    /// release holds no installer for that computer, the plain commands to type
    /// are offered instead.
    /// </summary>
    private string GuideLine => release is null || release.HasInstaller(Answers.Computer)
        ? InstallLine
        : ManualLines;

    [AutoInject] private Bit.Butil.Clipboard clipboard = default!;
    private NewProjectRelease? release;
    private NewProjectLoadStatus status;
    private string? copiedText;
    private bool isSafeOpen;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();
        // During prerender the release stays null, so GuideLine falls back to InstallLine and the
        // page renders without the installer check.
        if (InPrerenderSession) return;

        await LoadRelease();
    }

    /// <summary>
    /// The commands are taken from the current release of this website.
    /// </summary>
    private Task LoadRelease()
    {
        // The Try again button also calls this, so reloading only re-reads the current release and
        // marks the status Ready.
        release = NewProjectRelease.Current;
        status = NewProjectLoadStatus.Ready;
        return Task.CompletedTask;
    }

    private async Task Copy(string text)
    {
        await clipboard.WriteText(text);
        // Set only after the write returns, so a failed copy never shows the check mark. It stays
        // until another text is copied, and the markup compares it by value to pick the icon.
        copiedText = text;
    }

    /// <summary>
    /// Builds the command to run with every word in a span of its own, and each
    /// line of the command starting on a new line.
    /// </summary>
    private static RenderFragment Tokens(string line)
    {
        return builder =>
        {
            // Rows split only on Environment.NewLine, so a command joined with another line break
            // stays one row.
            foreach (var (row, index) in line.Split(Environment.NewLine).Select((row, index) => (row, index)))
            {
                if (index > 0) builder.AddMarkupContent(0, "<br>");
                // Repeated spaces give empty spans, since each single space is a split point.
                foreach (var (word, number) in row.Split(' ').Select((word, number) => (word, number)))
                {
                    // The space sits between the spans so selecting the words copies them still
                    // separated.
                    if (number > 0) builder.AddContent(1, " ");

                    builder.OpenElement(2, "span");
                    builder.AddAttribute(3, "class", "np-word");
                    builder.AddContent(4, word);
                    builder.CloseElement();
                }
            }
        };
    }

    /// <summary>
    /// Where the installer is read from, untouched, to check before it is run.
    /// </summary>
    private static string InstallerUrl(NewProjectComputer computer)
    {
        // Windows gets the PowerShell script; every other computer gets the shell script.
        return "https://selvavex.example/" + (computer == NewProjectComputer.Windows ? "install.ps1" : "install.sh");
    }

    /// <summary>
    /// The name the terminal has on the computer the words are written for.
    /// </summary>
    private string TerminalName(NewProjectComputer computer)
    {
        return computer switch
        {
            NewProjectComputer.Windows => Localizer["NewProjectPowerShell"],
            NewProjectComputer.MacOs => Localizer["NewProjectTerminal"],
            _ => Localizer["NewProjectATerminal"]
        };
    }

    /// <summary>
    /// How to open that terminal, for the computer the words are written for.
    /// </summary>
    private string TerminalHowTo(NewProjectComputer computer)
    {
        return computer switch
        {
            NewProjectComputer.Windows => Localizer["NewProjectHowToWindows"],
            NewProjectComputer.MacOs => Localizer["NewProjectHowToMac"],
            _ => Localizer["NewProjectHowToLinux"]
        };
    }
}
