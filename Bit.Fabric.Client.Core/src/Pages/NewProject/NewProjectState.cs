using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject;

/// <summary>
/// What the questions and clicks change, restored from the link and kept in the page link.
/// </summary>
public partial class NewProjectState
{
    /// <summary>
    /// Raised after every change made through the wizard.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Holds a trimmed name or null, never blank.
    /// </summary>
    public string? ProductName { get; private set; }

    public NewProjectGoal? Goal { get; private set; }
    public NewProjectStart Start { get; private set; }
    public bool IsOneOrganization { get; private set; }
    public NewProjectDatabase? Database { get; private set; }
    public bool IsAssistantOff { get; private set; }
    public bool IsPushOff { get; private set; }
    public NewProjectErrors Errors { get; private set; }
    public bool IsGitHubRepoOff { get; private set; }
    public bool IsOffline { get; private set; }
    public NewProjectDevice[]? Devices { get; private set; }
    public IReadOnlyDictionary<string, string> TemplateOptions { get; private set; } = new Dictionary<string, string>();
    public NewProjectComputer? Computer { get; private set; }

    /// <summary>
    /// The operating system the browser reports, empty until it has been read. The page link does not keep it.
    /// </summary>
    public string? BrowserOs { get; private set; }

    /// <summary>
    /// Never below zero.
    /// </summary>
    public int Step { get; private set; }

    /// <summary>
    /// The topic the help is opened in, <see langword="null"/> while it is closed.
    /// Not kept in the page link.
    /// </summary>
    public string? HelpTopic { get; private set; }

    public bool IsMoreOpen { get; private set; }

    public bool IsSuperTechnicalOpen { get; private set; }
    /// <summary>
    /// The help topic and the open sections below are left alone by Restore, so they survive
    /// reading the link again.
    /// </summary>
    public bool IsLineExplained { get; private set; }

    /// <summary>
    /// All of the wizard's answers, put together.
    /// </summary>
    public NewProjectAnswers Answers => new()
    {
        Name = ProductName,
        Goal = Goal ?? default,
        Start = Start,
        IsMultiTenant = !IsOneOrganization,
        PickedDatabase = Database,
        HasAssistant = !IsAssistantOff,
        HasPush = !IsPushOff,
        Errors = Errors,
        PickedDevices = Devices ?? [],
        Computer = Computer ?? DetectedComputer ?? default,
        HasGitHubRepo = !IsGitHubRepoOff,
        IsOffline = IsOffline,
        TemplateOptions = TemplateOptions
    };

    /// <summary>
    /// The computer the visitor is on, as far as their browser tells.
    /// </summary>
    public NewProjectComputer? DetectedComputer => FromBrowser(BrowserOs);

    /// <summary>
    /// The computer the operating system description names; <see langword="null"/> where it names a phone or
    /// tablet (Android, iOS), ChromeOS, or nothing known.
    /// </summary>
    private static NewProjectComputer? FromBrowser(string? os) => os?.ToLowerInvariant() switch
    {
        null => null,
        var lower when lower.Contains("windows") => NewProjectComputer.Windows,
        var lower when lower.Contains("mac") || lower.Contains("os x") => NewProjectComputer.MacOs,
        var lower when lower.Contains("android") || lower.Contains("ios") || lower.Contains("chrome") => null,
        var lower when lower.Contains("linux") || lower.Contains("ubuntu") || lower.Contains("fedora") || lower.Contains("debian") => NewProjectComputer.Linux,
        _ => null
    };

    /// <summary>
    /// A blank or whitespace name is kept as null, so "no name" has one form.
    /// </summary>
    public void Rename(string? name) => Change(() => ProductName = string.IsNullOrWhiteSpace(name) ? null : name.Trim());

    public void Aim(NewProjectGoal goal) => Change(() =>
    {
        Goal = goal;

        // A project to try has no place for its data, so the database question leaves as well.
        if (goal == NewProjectGoal.Try)
        {
            Database = null;
        }
    });

    public void StartWith(NewProjectStart start) => Change(() => Start = start);
    public void Serve(bool isOneOrganization) => Change(() => IsOneOrganization = isOneOrganization);
    public void PickDatabase(NewProjectDatabase database) => Change(() => Database = database);
    public void SwitchAssistant(bool isOn) => Change(() => IsAssistantOff = !isOn);
    public void SwitchPush(bool isOn) => Change(() => IsPushOff = !isOn);
    public void SendErrorsTo(NewProjectErrors errors) => Change(() => Errors = errors);
    public void SwitchGitHubRepo(bool isOn) => Change(() => IsGitHubRepoOff = !isOn);
    public void SwitchOffline(bool isOn) => Change(() => IsOffline = isOn);

    /// <summary>
    /// Removing the device first keeps each device at most once; switching one on moves it to the
    /// end. Switching off the last device leaves an empty array, not null.
    /// </summary>
    public void SwitchDevice(NewProjectDevice device, bool isOn) => Change(() => Devices = isOn
        ? [.. (Devices ?? []).Where(d => d != device), device]
        : [.. (Devices ?? []).Where(d => d != device)]);

    public void SetTemplateOption(string name, string value) => Change(() =>
    {
        // Options with an unknown name or a value that does not normalize are ignored, yet Changed
        // is still raised.
        var option = NewProjectTemplateOption.Find(name);
        var normalized = option?.Normalize(value);

        if (option is null || normalized is null)
        {
            return;
        }

        // A new dictionary is built each time so a TemplateOptions already handed out is never
        // changed under its reader.
        var edited = new Dictionary<string, string>(TemplateOptions);

        // Only values that differ from the default are kept, so the same settings always give the
        // same set of entries.
        if (normalized == option.Default)
        {
            edited.Remove(option.Name);
        }
        else
        {
            edited[option.Name] = normalized;
        }

        TemplateOptions = edited;
    });

    public void PickComputer(NewProjectComputer computer) => Change(() => Computer = computer);
    public void ReadBrowser(string? os) => Change(() => BrowserOs = os);
    public void GoToStep(int step) => Change(() => Step = Math.Max(0, step));

    public void OpenHelp(string? topic) => Change(() => HelpTopic = topic);
    public void ShowMore(bool isOpen) => Change(() => IsMoreOpen = isOpen);
    public void ShowSuperTechnical(bool isOpen) => Change(() => IsSuperTechnicalOpen = isOpen);
    public void ExplainLine(bool isOpen) => Change(() => IsLineExplained = isOpen);

    /// <summary>
    /// The browser's operating system is kept, so the detected computer still applies after
    /// starting over.
    /// </summary>
    public void StartOver() => Change(() =>
    {
        ProductName = null;
        Goal = null;
        Start = NewProjectStart.Blank;
        IsOneOrganization = false;
        Database = null;
        IsAssistantOff = false;
        IsPushOff = false;
        Errors = NewProjectErrors.OwnServer;
        IsGitHubRepoOff = false;
        IsOffline = false;
        Devices = null;
        TemplateOptions = new Dictionary<string, string>();
        Computer = null;
        Step = 0;
        HelpTopic = null;
        IsMoreOpen = false;
        IsSuperTechnicalOpen = false;
        IsLineExplained = false;
    });

    /// <summary>
    /// Puts the answers back from the query the page was sent with, without raising <see cref="Changed"/>.
    /// What the query lacks goes back to its default; the help and the open sections stay as they are.
    /// </summary>
    public void Restore(Func<string, string?> query)
    {
        // Blank names come back as null, matching Rename.
        ProductName = string.IsNullOrWhiteSpace(query("name")) ? null : query("name")!.Trim();
        // Only "try" restores a goal; any other value leaves the goal unanswered.
        Goal = query("goal") == "try" ? NewProjectGoal.Try : null;
        Start = Parse(query("start"), NewProjectStart.Blank);
        IsOneOrganization = query("customers") == "one";
        // An unknown or missing database leaves the question unanswered rather than falling back
        // to a default.
        Database = Enum.TryParse<NewProjectDatabase>(query("db"), ignoreCase: true, out var database) ? database : null;
        IsAssistantOff = query("assistant") == "off";
        IsPushOff = query("push") == "off";
        Errors = Parse(query("errors"), NewProjectErrors.OwnServer);
        IsGitHubRepoOff = query("github") == "off";
        IsOffline = query("offline") == "on";

        // Unknown names and repeats are dropped, so "android,ios,android,x" restores Android and
        // iOS.
        var devices = (query("devices") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Enum.TryParse<NewProjectDevice>(d, ignoreCase: true, out var device) ? device : (NewProjectDevice?)null)
            .OfType<NewProjectDevice>().Distinct().ToArray();
        // An empty list is kept as null, the same as no devices having been picked.
        Devices = devices.Length == 0 ? null : devices;

        // Options whose values are missing, invalid or equal to their default are left out, as in
        // SetTemplateOption.
        TemplateOptions = NewProjectTemplateOption.All
            .Select(option => (option, value: option.Normalize(query(option.Name))))
            .Where(pair => pair.value is not null && pair.value != pair.option.Default)
            .ToDictionary(pair => pair.option.Name, pair => pair.value!);

        // A negative step such as "-2" restores as 0, and a non-number does too.
        Step = int.TryParse(query("step"), out var step) ? Math.Max(0, step) : 0;
    }

    /// <summary>
    /// Comparison ignores case, so "ownserver" and "OwnServer" both parse; anything unknown gives
    /// the fallback.
    /// </summary>
    private static T Parse<T>(string? value, T fallback)
        where T : struct, Enum => Enum.TryParse<T>(value, ignoreCase: true, out var parsed) ? parsed : fallback;

    private void Change(Action change)
    {
        change();

        // Raised after the change is made, so handlers already see the new values.
        Changed?.Invoke();
    }
}
