/*
 * Checks the link's query values, sends signed-out users to sign-in, then issues a license on
 * request. OnInitAsync sets either a message for a missing value or the redirect flag, and the
 * redirect waits for OnAfterFirstRenderAsync. Issue sends the link's values to the license
 * controller and keeps the result for Command, while Copy records the text last written to the
 * clipboard.
 */
using Bit.Butil;
using Bit.Fabric.Shared.Features.Licensing;
using Bit.Fabric.Shared.Features.Licensing.Dtos;
using Bit.Fabric.Shared.Infrastructure.Exceptions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components;

namespace Bit.Fabric.Client.Core.Components.Pages.Licensing;

/// <summary>
/// Turns the link bit prints in a project's folder into the license that lets that project run. Signing in comes first.
/// </summary>
[Route("/license"), Route("{culture?}/license")]
public partial class LicensePage
{
    /// <summary>
    /// True while the sign-in check runs, and kept true when the page is about to send the user to sign in.
    /// </summary>
    private bool isLoading = true;

    private bool redirectToSignIn;
    private bool isIssuing;
    private string? missing;
    private string? error;
    private string? copied;
    private IssuedLicenseDto? issued;

    [AutoInject] private ILicenseController licenseController = default!;
    [AutoInject] private Clipboard clipboard = default!;

    [Parameter, SupplyParameterFromQuery(Name = "project")] public string? ProjectName { get; set; }
    [Parameter, SupplyParameterFromQuery(Name = "id")] public string? Id { get; set; }
    [Parameter, SupplyParameterFromQuery(Name = "commit")] public string? Commit { get; set; }
    [Parameter, SupplyParameterFromQuery(Name = "code")] public string? Code { get; set; }

    /// <summary>The command that hands the issued license to bit in the project's folder.</summary>
    private string? Command => $"bit license {issued?.License}";

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        // A missing or unparsable id, the all-zero Guid or a blank project name gives the first
        // message; the commit is checked only once these pass.
        if (!Guid.TryParse(Id, out var id) || id == Guid.Empty || string.IsNullOrWhiteSpace(ProjectName))
        {
            missing = Localizer["This page opens from the link bit prints in a project's folder. Run any bit command there, such as bit license, for the link."];
        }
        else if (string.IsNullOrWhiteSpace(Commit))
        {
            missing = Localizer["A license names the project's first git commit, and this link has none. Commit the project to git, then run bit license in its folder for a new link."];
        }

        // Sign-in is checked only for a complete link, so a broken link shows its message without
        // a redirect.
        redirectToSignIn = missing is null && !(await AuthenticationStateTask).User.IsAuthenticated();

        isLoading = redirectToSignIn;
    }

    protected override async Task OnAfterFirstRenderAsync()
    {
        await base.OnAfterFirstRenderAsync();

        if (redirectToSignIn)
        {
            // The escaped return URL carries the current path and query; replace keeps this page
            // out of history.
            NavigationManager.NavigateTo($"/sign-in?return-url={Uri.EscapeDataString(NavigationManager.GetRelativePath())}", replace: true);
        }
    }

    private async Task Issue()
    {
        // Stops a second click from sending another request while one is pending.
        if (isIssuing) return;

        isIssuing = true;
        error = null;

        try
        {
            // Guid.Parse and Commit! rely on the checks in OnInitAsync having passed.
            issued = await licenseController.Issue(new()
            {
                Project = Guid.Parse(Id!),
                Name = ProjectName,
                Commit = Commit!,
                Code = Code
            }, CurrentCancellationToken);
        }
        catch (KnownException e)
        {
            // Only KnownException is shown; other exceptions leave the method after isIssuing is
            // reset.
            error = e.Message;
        }
        finally
        {
            isIssuing = false;
        }
    }

    private async Task Copy(string? text)
    {
        await clipboard.WriteText(text);
        copied = text;
    }
}
