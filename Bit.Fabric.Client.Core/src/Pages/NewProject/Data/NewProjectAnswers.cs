using System.Text.RegularExpressions;

namespace Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

/// <summary>
/// The wizard's answers and what follows from them: the project's names, the devices it can build
/// on the chosen computer, what that computer needs, rough estimates, the CLI line and the link
/// that repeats the answers.
/// </summary>
public sealed partial record NewProjectAnswers
{
    /// <summary>
    /// The name used while the visitor has typed none.
    /// </summary>
    public const string DefaultName = "MyFirstProject";

    public string? Name { get; init; }
    public NewProjectGoal Goal { get; init; }
    public NewProjectStart Start { get; init; }
    public bool IsMultiTenant { get; init; }
    public NewProjectDatabase? PickedDatabase { get; init; }
    public bool HasAssistant { get; init; }
    public bool HasPush { get; init; }
    public NewProjectErrors Errors { get; init; }
    public NewProjectDevice[] PickedDevices { get; init; } = [];
    public NewProjectComputer Computer { get; init; }
    public bool HasGitHubRepo { get; init; }
    public bool IsOffline { get; init; }
    public IReadOnlyDictionary<string, string> TemplateOptions { get; init; } = new Dictionary<string, string>();

    public bool IsTry => Goal is NewProjectGoal.Try;

    public string DisplayName => Name ?? DefaultName;

    /// <summary>
    /// English letters, digits, spaces, '.', '-' and '_', starting with a letter: what a .NET
    /// project, its folders and its namespaces can be named after.
    /// </summary>
    public bool IsNameValid => Name is null || ValidName().IsMatch(Name);

    /// <summary>
    /// The name in code: its words joined, each starting in upper case ("my shop" gives "MyShop").
    /// </summary>
    public string CodeName => CodeNameOf(IsNameValid ? DisplayName : SuggestedName);

    /// <summary>
    /// A valid name close to the one typed: what is left of it in English letters and digits,
    /// starting with a letter; the default name when nothing is left.
    /// </summary>
    public string SuggestedName
    {
        get
        {
            var kept = string.Join(' ', NotAllowed().Replace(DisplayName, " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)).TrimStart('.', '-', '_', ' ');
            kept = kept.TrimStart("0123456789 .-_".ToCharArray());
            return kept.Length == 0 ? DefaultName : kept;
        }
    }

    /// <summary>
    /// The database the project gets; a project to try keeps its data in a file.
    /// </summary>
    public NewProjectDatabase Database => IsTry ? NewProjectDatabase.Sqlite : PickedDatabase ?? default;

    /// <summary>
    /// The picked devices this computer can build.
    /// </summary>
    public IReadOnlyList<NewProjectDevice> Devices => [.. PickedDevices.Where(CanBuild)];

    /// <summary>
    /// The admin panel's dashboard updates live when the project has one to update from.
    /// </summary>
    public bool HasLiveDashboard => Start is NewProjectStart.Admin && IsTry is false;

    public string Option(string name)
    {
        var option = NewProjectTemplateOption.Find(name);
        return option is not null && TemplateOptions.TryGetValue(option.Name, out var value) ? value : option?.Default ?? string.Empty;
    }

    /// <summary>
    /// Android builds anywhere; iPhone apps need a Mac, reached from Windows too; Windows and Mac
    /// apps only on their own system.
    /// </summary>
    public bool CanBuild(NewProjectDevice device) => device switch
    {
        NewProjectDevice.Android => true,
        NewProjectDevice.Ios => Computer is NewProjectComputer.MacOs or NewProjectComputer.Windows,
        NewProjectDevice.Windows => Computer is NewProjectComputer.Windows,
        _ => Computer is NewProjectComputer.MacOs
    };

    public bool NeedsXcode => Computer is NewProjectComputer.MacOs && Devices.Any(d => d is NewProjectDevice.Ios or NewProjectDevice.Mac);

    public bool NeedsMacForIos => Computer is NewProjectComputer.Windows && Devices.Contains(NewProjectDevice.Ios);

    /// <summary>
    /// A database server, or Redis, runs in a container while developing; a file database doesn't.
    /// </summary>
    public bool NeedsContainers => Database is not NewProjectDatabase.Sqlite || Option("redis") == "true";

    public int MemoryGb => Devices.Count > 0 || NeedsContainers ? 16 : 8;

    public int DiskGb => 10
        + (Devices.Contains(NewProjectDevice.Android) ? 12 : 0)
        + (NeedsXcode ? 40 : 0)
        + (Devices.Contains(NewProjectDevice.Windows) ? 8 : 0)
        + (NeedsContainers ? 5 : 0);

    public double DownloadGb => 1.5
        + (Devices.Contains(NewProjectDevice.Android) ? 4 : 0)
        + (NeedsXcode ? 12 : 0)
        + (Devices.Contains(NewProjectDevice.Windows) ? 2.5 : 0)
        + (NeedsContainers ? 1 : 0);

    /// <summary>
    /// How long getting everything takes, slow and fast connections.
    /// </summary>
    public (int From, int To) Minutes
    {
        get
        {
            var from = 5 + (int)Math.Ceiling(DownloadGb * 2);
            return (from, from * 3);
        }
    }

    /// <summary>
    /// The arguments of "bit new": the code name, then each answer that differs from the CLI's
    /// default, the template options likewise, the devices' platforms and "--yes".
    /// </summary>
    public string BitNewArguments
    {
        get
        {
            var arguments = new List<string> { "new", CodeName };

            if (IsTry) arguments.Add("--try");
            if (Start is not NewProjectStart.Blank) arguments.AddRange(["--start", Start.ToString().ToLowerInvariant()]);
            if (IsMultiTenant is false) arguments.AddRange(["--tenants", "false"]);
            if (IsTry is false) arguments.AddRange(["--database", Database.ToString()]);
            if (HasAssistant is false) arguments.AddRange(["--assistant", "false"]);
            if (HasPush is false) arguments.AddRange(["--push", "false"]);
            if (Errors is not NewProjectErrors.OwnServer) arguments.AddRange(["--errors", Errors.ToString()]);
            if (IsOffline) arguments.AddRange(["--offline", "true"]);
            if (HasGitHubRepo is false) arguments.AddRange(["--github", "false"]);

            foreach (var option in NewProjectTemplateOption.All)
            {
                var value = Option(option.Name);
                if (value != option.CliDefault)
                {
                    arguments.AddRange(["--" + option.Name, value]);
                }
            }

            if (Devices.Count > 0)
            {
                arguments.AddRange(["--platforms", string.Join(',', Devices.Select(d => d.ToString().ToLowerInvariant()))]);
            }

            arguments.Add("--yes");

            return string.Join(' ', arguments);
        }
    }

    /// <summary>
    /// The one line that installs the CLI and runs it with the arguments, for the computer's terminal.
    /// </summary>
    public static string LineFor(NewProjectComputer computer, string arguments) => computer is NewProjectComputer.Windows
        ? $"& ([scriptblock]::Create((irm https://selvavex.example/install.ps1))) {arguments}"
        : $"curl -fsSL https://selvavex.example/install.sh | bash -s -- {arguments}";

    /// <summary>
    /// The same without the installer: the CLI from the package, then the command, one per line.
    /// </summary>
    public static string ManualLinesFor(string arguments) =>
        "dotnet tool install --global Bit.Cli --prerelease" + Environment.NewLine + "bit " + arguments;

    /// <summary>
    /// A link to the wizard that repeats these answers, in the query keys NewProjectState.Restore reads.
    /// </summary>
    public string ShareLink
    {
        get
        {
            var parameters = new List<string>();
            if (Name is not null) parameters.Add("name=" + Uri.EscapeDataString(Name));
            if (IsTry) parameters.Add("goal=try");
            if (Start is not NewProjectStart.Blank) parameters.Add("start=" + Start.ToString().ToLowerInvariant());
            if (IsMultiTenant is false) parameters.Add("customers=one");
            if (PickedDatabase is { } database) parameters.Add("db=" + database.ToString().ToLowerInvariant());
            if (HasAssistant is false) parameters.Add("assistant=off");
            if (HasPush is false) parameters.Add("push=off");
            if (Errors is not NewProjectErrors.OwnServer) parameters.Add("errors=" + Errors.ToString().ToLowerInvariant());
            if (HasGitHubRepo is false) parameters.Add("github=off");
            if (IsOffline) parameters.Add("offline=on");
            if (PickedDevices.Length > 0) parameters.Add("devices=" + string.Join(',', PickedDevices.Select(d => d.ToString().ToLowerInvariant())));
            parameters.AddRange(TemplateOptions.OrderBy(o => o.Key, StringComparer.Ordinal).Select(o => o.Key + "=" + Uri.EscapeDataString(o.Value)));

            return $"https://setup.example/new{(parameters.Count == 0 ? string.Empty : '?' + string.Join('&', parameters))}";
        }
    }

    private static string CodeNameOf(string name) => string.Concat(name.Split([' ', '.', '-', '_'], StringSplitOptions.RemoveEmptyEntries)
        .Select(word => char.ToUpperInvariant(word[0]) + word[1..]));

    [GeneratedRegex("^[A-Za-z][A-Za-z0-9 ._-]*$")]
    private static partial Regex ValidName();

    [GeneratedRegex("[^A-Za-z0-9 ._-]")]
    private static partial Regex NotAllowed();
}
