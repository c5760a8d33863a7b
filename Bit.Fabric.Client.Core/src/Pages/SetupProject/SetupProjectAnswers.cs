using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;

namespace Bit.Fabric.Client.Core.Components.Pages.SetupProject;

public sealed partial record SetupProjectAnswers
{
    // The address of the project's repository - an https:// address or an ssh one. Empty when the project is this computer's own.
    public string? Repository { get; init; }

    // Whether this computer's own project is the one to set up - so there is no remote address to take it from.
    public bool IsOnThisComputer { get; init; }

    // The operating system the install line is written for.
    public NewProjectComputer Computer { get; init; }

    // The devices to set up as well - empty when this computer is all there is.
    public IReadOnlyList<NewProjectDevice> Devices { get; init; } = [];

    public string? RepositoryAddress => string.IsNullOrWhiteSpace(Repository) ? null : Repository.Trim().TrimEnd('/');

    // The address is checked by shape, not by reaching it.
    public bool IsRepositoryValid => IsValidRepository(RepositoryAddress);

    // The name the project keeps, it being the address's last part without ".git"; null unless the address is valid.
    public string? RepositoryName
    {
        get
        {
            if (!IsRepositoryValid)
            {
                return null;
            }

            // Takes what follows the last '/' or ':', so that "git@host:team/app.git" yields
            // "app.git" and, once ".git" is cut, "app".
            var name = RepositoryAddress![(RepositoryAddress!.LastIndexOfAny(['/', ':']) + 1)..];

            return name.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
                ? name[..^".git".Length]
                : name;
        }
    }

    /// <summary>
    /// The command can be built from the local project alone, without any address.
    /// </summary>
    public bool HasLine => IsOnThisComputer || IsRepositoryValid;

    // The arguments of "setup": the repository address unless the project is this computer's own, the devices' platforms, and "--yes".
    public string BitSetupArguments
    {
        get
        {
            // "setup" always comes first and "--yes" always last; a local project leaves out the
            // address, e.g. "setup --platforms android,ios --yes".
            var arguments = new List<string>(1) { "setup" };
            if (!IsOnThisComputer && RepositoryAddress is { } repositoryAddress)
            {
                arguments.Add(repositoryAddress);
            }

            if (Devices.Count > 0)
            {
                arguments.AddRange(
                    ["--platforms", string.Join(',', Devices.Select(d => d.ToString().ToLowerInvariant()))]);
            }

            arguments.Add("--yes");

            return string.Join(' ', arguments);
        }
    }

    public string InstallLine => NewProjectAnswers.LineFor(Computer, BitSetupArguments);

    // A link to the setup page that repeats these answers.
    public string ShareLink
    {
        get
        {
            var parameters = new List<string>();
            // When both apply, "here=1" wins and the repository address is dropped from the link.
            if (IsOnThisComputer)
            {
                parameters.Add("here=1");
            }
            else if (RepositoryAddress is { } repositoryAddress)
            {
                parameters.Add($"repo={Uri.EscapeDataString(repositoryAddress)}");
            }

            if (Devices.Count > 0)
            {
                parameters.Add($"devices={string.Join(',', Devices.Select(d => d.ToString().ToLowerInvariant()))}");
            }

            // With no answers at all, the link has no query and no '?'.
            return $"https://setup.example/setup{(parameters.Count == 0 ? string.Empty : '?' + string.Join('&', parameters))}";
        }
    }

    public static bool IsValidRepository(string? address)
    {
        if (address is null)
        {
            return false;
        }

        // Either the https form or the user@host:path form is accepted; any other shape is
        // rejected before its path is checked.
        var path = HttpsRegex().Match(address) is { Success: true } https
            ? https.Groups["path"].Value
            : SshRegex().Match(address) is { Success: true } ssh
                ? ssh.Groups["path"].Value
                : null;
        if (path is null)
        {
            return false;
        }

        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            path = path[..^".git".Length];
        }

        // Each segment must be non-empty and must not be "." or "..", so "a//b" and "a/../b" are
        // both rejected.
        static bool IsSafePart(string part) => part is not "" and not "." and not "..";
        return path.Split('/').All(IsSafePart);
    }

    /// <summary>
    /// The path needs at least two segments, such as owner/name; the port, when present, has one to
    /// five digits.
    /// </summary>
    [GeneratedRegex(@"^https://[A-Za-z0-9.-]+(:[0-9]{1,5})?/(?<path>[A-Za-z0-9._~-]+(/[A-Za-z0-9._~-]+)+)$")]
    private static partial Regex HttpsRegex();

    [GeneratedRegex(@"^[A-Za-z0-9._-]+@[A-Za-z0-9.-]+:(?<path>[A-Za-z0-9._~-]+(/[A-Za-z0-9._~-]+)+)$")]
    private static partial Regex SshRegex();
}
