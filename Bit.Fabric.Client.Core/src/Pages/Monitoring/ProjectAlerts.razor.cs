/*
 * Lets a user edit a project's alert escalation routes and send a test alert. Settings are loaded
 * once, copied into a local route list that the UI edits, and the whole list is sent back on save;
 * the server's reply then replaces local state through Show. Routes are grouped by step: steps
 * stay numbered from 0 with no gaps, step 0 fires with no delay, and all routes in a later step
 * share one delay. Test results come back per route, and the problem codes in them are turned into
 * localized text here.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.Monitoring;

using Microsoft.Extensions.Localization;
using Bit.Fabric.Shared.Features.Monitoring;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

public partial class ProjectAlerts : AppComponentBase
{
    [AutoInject] IProjectIncidentsController incidentsController = default!;

    ProjectAlertSettingsDto? alertSettings;
    /// <summary>
    /// Working copy of the routes that Add, Remove and SetDelay change in place; Save sends it, and
    /// Show replaces it with the list the server returns.
    /// </summary>
    List<ProjectAlertRouteDto> routes = [];
    ProjectAlertDto[]? testResults;

    bool isSaving;
    bool isTesting;
    bool isDirty;

    ProjectAlertChannel newChannel;
    Guid? newUserId;
    int newDelay = 10;
    string? newAddress;
    ProjectWebhookFormat newFormat;
    int newStep;

    [Parameter, EditorRequired] public Guid ProjectId { get; set; } = default!;

    protected override async Task OnInitAsync()
    {
        await base.OnInitAsync();

        Show(await incidentsController.GetAlertSettings(ProjectId, CurrentCancellationToken));
    }

    void Show(ProjectAlertSettingsDto loaded)
    {
        alertSettings = loaded;
        routes = loaded.Routes.ToList();

        // The ??= keeps the member the user picked across saves, so only the first load chooses a
        // default. It stays null when the project has no members.
        newUserId ??= loaded.Members.FirstOrDefault()?.UserId;
        isDirty = false;
    }

    IEnumerable<IGrouping<int, ProjectAlertRouteDto>> Steps()
        => routes.GroupBy(route => route.Step).OrderBy(step => step.Key);

    /// <summary>
    /// The step a brand-new group would get. For example, steps 0 and 1 give 2, and an empty list
    /// gives 0.
    /// </summary>
    int NextStep => routes.Count is 0 ? 0 : routes.Max(route => route.Step) + 1;

    void SetDelay(int step, int minutes)
    {
        foreach (var route in routes.Where(route => route.Step == step))
        {
            // Every route in the step gets the same delay, so the step keeps one shared wait. The
            // value is clamped to 1–1440 minutes, at most one day.
            route.DelayMinutes = Math.Clamp(minutes, 1, 1440);
        }

        isDirty = true;
    }

    void Remove(ProjectAlertRouteDto route)
    {
        routes.Remove(route);

        // Maps each remaining step number to its rank so that no gaps are left. For example, steps
        // {0, 2, 3} become {0→0, 2→1, 3→2}. If step 0 is emptied, the old step 1 becomes step 0
        // and its delay is cleared below.
        var renumbered = routes.Select(r => r.Step).Distinct().Order().Select((step, index) => (step, index)).ToDictionary(pair => pair.step, pair => pair.index);

        foreach (var remaining in routes)
        {
            remaining.Step = renumbered[remaining.Step];

            if (remaining.Step is 0)
            {
                remaining.DelayMinutes = 0;
            }
        }

        isDirty = true;
    }

    /// <summary>
    /// A webhook needs an absolute http(s) address; the other channels a member to reach.
    /// </summary>
    bool CanAdd => newChannel is ProjectAlertChannel.Webhook
        ? Uri.TryCreate(newAddress?.Trim(), UriKind.Absolute, out var address) && address.Scheme is "https" or "http"
        : newUserId is not null;

    void Add()
    {
        if (CanAdd is false)
        {
            return;
        }

        // Lets the new route join an existing step or open exactly one new step past the last. For
        // example, with steps 0 and 1, a requested step of 5 becomes 2.
        var step = Math.Clamp(newStep, 0, NextStep);

        // A route that joins an existing later step takes that step's delay, so the shared delay
        // is kept. Only a brand-new later step uses newDelay.
        routes.Add(new ProjectAlertRouteDto
        {
            Step = step,
            // Tempo só faz sentido em uma etapa posterior.
            DelayMinutes = step is 0 ? 0 : routes.FirstOrDefault(route => route.Step == step)?.DelayMinutes ?? Math.Clamp(newDelay, 1, 1440),
            Channel = newChannel,
            UserId = newChannel is not ProjectAlertChannel.Webhook ? newUserId : null,
            UserName = alertSettings!.Members.FirstOrDefault(member => member.UserId == newUserId)?.Name,
            Address = newChannel is ProjectAlertChannel.Webhook ? newAddress!.Trim() : null,
            WebhookFormat = newChannel is ProjectAlertChannel.Webhook ? newFormat : null
        });

        // Only the address is cleared; the channel, member, step and delay stay set for the next
        // route.
        newAddress = null;
        isDirty = true;
    }

    async Task Save()
    {
        // Ignores repeat clicks while a save is in flight. The finally block resets the flag even
        // if the call throws, and in that case isDirty stays set because Show is never reached.
        if (isSaving)
        {
            return;
        }

        isSaving = true;

        try
        {
            Show(await incidentsController.SaveAlertSettings(new ProjectAlertSettingsDto
            {
                ProjectId = ProjectId,
                Routes = routes.ToArray()
            }, CurrentCancellationToken));
        }
        finally
        {
            isSaving = false;
        }
    }

    async Task SendTest()
    {
        if (isTesting)
        {
            return;
        }

        isTesting = true;

        try
        {
            // Replaces the previous results as a whole, not merged with them.
            testResults = await incidentsController.SendTestAlert(ProjectId, CurrentCancellationToken);
        }
        finally
        {
            isTesting = false;
        }
    }

    ProjectTeamMemberDto? MemberOf(Guid? userId) => alertSettings?.Members.FirstOrDefault(member => member.UserId == userId);

    /// <summary>Por que uma etapa não chega a alguém, e o que falta para chegar.</summary>
    string? Problem(ProjectAlertRouteDto route)
    {
        // Returns a hint only when the route's member is known and lacks a confirmed email or
        // phone for that channel. Push, webhook and unknown members give null.
        var member = MemberOf(route.UserId);

        return route.Channel switch
        {
            ProjectAlertChannel.Email when member is not null && member.HasEmail is false => Localizer["MonitoringNoConfirmedEmail"],
            ProjectAlertChannel.Sms when member is not null && member.HasPhoneNumber is false => Localizer["MonitoringNoConfirmedPhoneNumber"],
            _ => null
        };
    }

    static string ChannelIcon(ProjectAlertChannel channel) => channel switch
    {
        ProjectAlertChannel.Push => "Ringer",
        ProjectAlertChannel.Email => "Mail",
        ProjectAlertChannel.Sms => "CellPhone",
        _ => "PlugConnected"
    };

    string ChannelText(ProjectAlertChannel channel) => channel switch
    {
        ProjectAlertChannel.Push => Localizer["MonitoringAPush"],
        ProjectAlertChannel.Email => Localizer["MonitoringAnEmail"],
        ProjectAlertChannel.Sms => Localizer["MonitoringAnSms"],
        _ => Localizer["MonitoringAWebhook"]
    };

    /// <summary>
    /// A null or unrecognized format is shown as "JSON".
    /// </summary>
    static string FormatText(ProjectWebhookFormat? format) => format switch
    {
        ProjectWebhookFormat.Slack => "Slack",
        ProjectWebhookFormat.Discord => "Discord",
        ProjectWebhookFormat.Teams => "Microsoft Teams",
        _ => "JSON"
    };

    /// <summary>O servidor devolve só o mínimo; o texto e o jeito de resolver ficam aqui.</summary>
    public static string? ProblemText(IStringLocalizer localizer, ProjectAlertDto alert)
        => alert.Problem switch
        {
            null => null,
            ProjectAlertProblem.MissingTarget => localizer["MonitoringAlertProblemNoDevice"],
            ProjectAlertProblem.MissingEmail => localizer["MonitoringNoConfirmedEmail"],
            ProjectAlertProblem.MissingPhoneNumber => localizer["MonitoringNoConfirmedPhoneNumber"],
            ProjectAlertProblem.InvalidWebhook => localizer["MonitoringAlertProblemInvalidWebhook"],
            ProjectAlertProblem.WebhookRejected => localizer["MonitoringAlertProblemWebhookRefused", alert.ProblemStatusCode.GetValueOrDefault()],
            _ => localizer["MonitoringAlertProblemFailed"]
        };

    /// <summary>
    /// Shows only the host of an absolute address. Text that does not parse is returned as is, and
    /// null becomes an empty string.
    /// </summary>
    static string Host(string? address) => Uri.TryCreate(address, UriKind.Absolute, out var uri) ? uri.Host : address ?? "";
}
