/*
 * Backs the page where a project's public status page is edited and incidents are posted to it. On
 * init it loads the status page settings and then the open incidents. Language, component and name
 * edits change the loaded `statusPage` in place until `Save` sends it, and every server call that
 * returns settings replaces `statusPage` with the server's copy. Posting builds per-culture title
 * and text dictionaries, which `DraftMissing` can fill with drafted translations. After a post it
 * resets the composer and reloads the open incidents.
 */
using Bit.Butil;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;
using Bit.Fabric.Shared.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

public partial class ProjectStatusPage : AppComponentBase
{
    [AutoInject] IStatusPagesController statusPagesController = default!;
    [AutoInject] IProjectIncidentsController incidentsController = default!;
    [AutoInject] Clipboard clipboard = default!;

    [Parameter, EditorRequired] public Guid ProjectId { get; set; }

    private StatusPageSettingsDto? statusPage;
    /// <summary>
    /// Each flag is set before its await and cleared in a finally block, so a failed call doesn't
    /// leave the action blocked, and a repeat click during the call is ignored.
    /// </summary>
    private bool isSaving, isConnecting, isPosting, isDrafting;
    private string? hostname;
    private string? copied;

    /// <summary>
    /// Holds only incidents without `EndedAt`, and `Post` reads the concurrency `Version` from
    /// here.
    /// </summary>
    private ProjectIncidentDto[] openIncidents = [];
    /// <summary>
    /// Null means a new incident or announcement is being composed. Otherwise it holds the id of
    /// the open incident being updated, which changes the default phase, whether a title is
    /// required and whether titles are drafted.
    /// </summary>
    private Guid? updatingIncidentId;
    private ProjectIncidentKind postKind;
    private ProjectHealth postImpact = ProjectHealth.Degraded;
    private IEnumerable<Guid> postComponents = [];
    private ProjectIncidentPhase postPhase;
    /// <summary>
    /// Keyed by culture name, like `postText` and the component names.
    /// </summary>
    private Dictionary<string, string> postTitle = [];
    private Dictionary<string, string> postText = [];
    private bool notifiesFollowers = true;
    private string? editingLanguage;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        statusPage = await statusPagesController.GetStatusPage(ProjectId, CurrentCancellationToken);

        // The hostname is edited as a separate copy, so typing doesn't change the settings until
        // `Connect` runs.
        hostname = statusPage.CustomHostname;
        editingLanguage = statusPage.Languages.FirstOrDefault();

        await LoadOpenIncidents();
    }

    private async Task LoadOpenIncidents()
    {
        var incidents = await incidentsController.GetIncidents(ProjectId, CurrentCancellationToken);

        openIncidents = [.. incidents.Where(incident => incident.EndedAt is null)];
    }

    /// <summary>
    /// The first entry of `Languages` is treated as the main language, for example
    /// `["de-DE","en-US"]` gives "de-DE". With no languages or no loaded page, it falls back to the
    /// current UI culture.
    /// </summary>
    private string MainLanguage => statusPage?.Languages.FirstOrDefault() ?? System.Globalization.CultureInfo.CurrentUICulture.Name;

    /// <summary>
    /// Each pair holds the culture name and its display name, taken from `Item2` and `Item1` of the
    /// supported cultures.
    /// </summary>
    private static readonly (string Value, string Name)[] cultures = [.. CultureInfoManager.SupportedCultures.Select(supported => (supported.Item2.Name, supported.Item1))];
    /// <summary>
    /// An unknown culture matches the default tuple, whose `Name` is null, so the culture code
    /// itself is shown.
    /// </summary>
    private string LanguageName(string culture) => cultures.FirstOrDefault(c => c.Value == culture).Name ?? culture;

    private void SetMainLanguage(string? culture)
    {
        if (culture is null || statusPage is null) return;
        // Moves the chosen culture to the front without duplicating it, so `["en","de","fr"]` with
        // "fr" becomes `["fr","en","de"]`.
        statusPage.Languages = [culture, .. statusPage.Languages.Where(language => language != culture)];
    }

    private void SetOtherLanguages(IEnumerable<string?> languages)
    {
        if (statusPage is null) return;
        // Keeps the main language first, drops nulls and drops any repeat of the main language
        // from the chosen list.
        statusPage.Languages = [MainLanguage, .. languages.OfType<string>().Where(language => language != MainLanguage)];
    }

    private void AddComponent()
    {
        // A new component starts with an empty name in the main language only, and other cultures
        // read as empty through `NameIn`.
        statusPage!.Components = [.. statusPage.Components, new() { Name = new() { [MainLanguage] = "" } }];
    }

    private void RemoveComponent(StatusComponentDto component)
    {
        // Removes every component that compares equal to the given one.
        statusPage!.Components = [.. statusPage.Components.Where(c => c != component)];
    }

    private static string NameIn(StatusComponentDto component, string culture) => component.Name.GetValueOrDefault(culture) ?? "";
    private static void SetName(StatusComponentDto component, string culture, string? name) => component.Name[culture] = name ?? "";

    private async Task Save()
    {
        if (isSaving || statusPage is null) return;

        isSaving = true;
        try
        {
            // The saved result replaces the local copy, so later edits build on what the server
            // returned.
            statusPage = await statusPagesController.SaveStatusPage(statusPage, CurrentCancellationToken);

            SnackBarService.Success(Localizer["MonitoringSaved"]);
        }
        finally
        {
            isSaving = false;
        }
    }

    private async Task Connect()
    {
        // Blank or whitespace-only hostnames are ignored.
        if (isConnecting || string.IsNullOrWhiteSpace(hostname)) return;

        isConnecting = true;
        try
        {
            statusPage = await statusPagesController.ConnectCustomHostname(new ConnectCustomHostnameRequestDto
            {
                ProjectId = ProjectId,
                Hostname = hostname!,
            }, CurrentCancellationToken);
        }
        finally
        {
            isConnecting = false;
        }
    }

    /// <summary>
    /// Unlike `Save` and `Connect`, `Refresh` and `Disconnect` use no busy flag.
    /// </summary>
    private async Task Refresh() =>
        statusPage = await statusPagesController.RefreshCustomHostname(ProjectId, CurrentCancellationToken);

    private async Task Disconnect()
    {
        statusPage = await statusPagesController.DisconnectCustomHostname(ProjectId, CurrentCancellationToken);
        hostname = null;
    }

    private void StartUpdate(Guid? incidentId)
    {
        updatingIncidentId = incidentId;
        postTitle = [];
        postText = [];
        // Clears earlier drafts. New posts start at Investigating and updates to an open incident
        // start at Identified.
        postPhase = incidentId is null ? ProjectIncidentPhase.Investigating : ProjectIncidentPhase.Identified;
    }

    private async Task DraftMissing()
    {
        if (isDrafting || statusPage is null) return;

        isDrafting = true;
        try
        {
            // Targets every configured language whose body is blank. The request is only sent when
            // the main-language body exists.
            var missing = statusPage.Languages.Where(language => string.IsNullOrWhiteSpace(postText.GetValueOrDefault(language))).ToArray();
            var bodySource = postText.GetValueOrDefault(MainLanguage);
            if (!string.IsNullOrEmpty(bodySource) && missing.Length > 0)
            {
                var draft = await statusPagesController.DraftTranslations(new DraftTranslationsRequestDto
                {
                    FromCulture = MainLanguage,
                    Text = bodySource,
                    ToCultures = missing,
                }, CurrentCancellationToken);
                // Drafted text overwrites the returned cultures, which were requested only because
                // they were blank.
                foreach (var (culture, text) in draft) postText[culture] = text;
            }
            // Titles are drafted only for new posts, because `CanPost` needs no title when
            // updating an incident.
            if (updatingIncidentId is null)
            {
                var titleSource = postTitle.GetValueOrDefault(MainLanguage);
                if (!string.IsNullOrEmpty(titleSource))
                {
                    var missingTitles = statusPage.Languages.Where(language => string.IsNullOrWhiteSpace(postTitle.GetValueOrDefault(language))).ToArray();
                    if (missingTitles.Length > 0)
                    {
                        var draftTitles = await statusPagesController.DraftTranslations(new DraftTranslationsRequestDto
                        {
                            FromCulture = MainLanguage,
                            Text = titleSource,
                            ToCultures = missingTitles,
                        }, CurrentCancellationToken);
                        foreach (var (culture, text) in draftTitles) postTitle[culture] = text;
                    }
                }
            }
        }
        finally
        {
            isDrafting = false;
        }
    }

    /// <summary>
    /// A post needs main-language text, and it also needs a main-language title when
    /// `updatingIncidentId` is null.
    /// </summary>
    private bool CanPost =>
        !string.IsNullOrEmpty(postText.GetValueOrDefault(MainLanguage)) &&
        (updatingIncidentId is not null || !string.IsNullOrEmpty(postTitle.GetValueOrDefault(MainLanguage)));

    private async Task Post()
    {
        if (isPosting || !CanPost) return;

        isPosting = true;
        try
        {
            // For a new post nothing matches, so `Version` is sent as 0.
            var updated = openIncidents.FirstOrDefault(incident => incident.Id == updatingIncidentId);
            await statusPagesController.Post(new StatusPostRequestDto
            {
                ProjectId = ProjectId,
                IncidentId = updatingIncidentId,
                Kind = postKind,
                Impact = postImpact,
                Phase = postKind == ProjectIncidentKind.Announcement ? ProjectIncidentPhase.Resolved : postPhase,
                ComponentIds = [.. postComponents],
                Title = postTitle,
                Text = postText,
                NotifiesFollowers = notifiesFollowers,
                Version = updated?.Version ?? 0,
            }, CurrentCancellationToken);

            SnackBarService.Success(Localizer["MonitoringPosted"]);

            // Resets the composer to a new post and reloads, so incidents that now have `EndedAt`
            // drop out of the list.
            StartUpdate(null);
            await LoadOpenIncidents();
        }
        finally
        {
            isPosting = false;
        }
    }

    /// <summary>
    /// Investigating and any unlisted phase share the default label.
    /// </summary>
    private string PhaseText(ProjectIncidentPhase phase) => phase switch
    {
        ProjectIncidentPhase.Identified => Localizer["MonitoringIdentified"],
        ProjectIncidentPhase.Monitoring => Localizer["MonitoringMonitoringAFix"],
        ProjectIncidentPhase.Resolved => Localizer["MonitoringResolved"],
        _ => Localizer["MonitoringInvestigating"],
    };

    /// <summary>
    /// Builds an absolute public URL from the server address, for example `Api("Badge")` with slug
    /// "my-slug" gives `.../api/v1/PublicStatus/Badge/my-slug`.
    /// </summary>
    private string Api(string kind) => new Uri(AbsoluteServerAddress!, $"api/v1/PublicStatus/{kind}/{statusPage?.Slug}").ToString();
    private string EmbedSnippet => $"<script src=\"{Api("Embed")}\" async></script>";
    private string BadgeSnippet => $"[![Status]({Api("Badge")})]({statusPage?.PublicUrl})";

    private async Task Copy(string text)
    {
        await clipboard.WriteText(text);
        // Records the last copied text only after the clipboard write completes.
        copied = text;
    }
}
