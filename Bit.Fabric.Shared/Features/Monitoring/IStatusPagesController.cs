/*
 * Declares the status page API. The settings calls and the three custom hostname calls each return
 * the full StatusPageSettingsDto. Post takes titles and texts keyed by string, and
 * DraftTranslations returns a string-to-string dictionary.
 */
using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Features.Monitoring.Dtos;

namespace Bit.Fabric.Shared.Features.Monitoring;

/// <summary>
/// The public status page of a project: its settings, host name and posts. Called at api/v1/StatusPages/{Action}.
/// </summary>
public interface IStatusPagesController : IAppController
{
    /// <summary>
    /// This is the only GET here, and projectId goes in the query string.
    /// </summary>
    [HttpGet]
    Task<StatusPageSettingsDto> GetStatusPage(Guid projectId, CancellationToken cancellationToken);

    Task<StatusPageSettingsDto> SaveStatusPage(StatusPageSettingsDto statusPage, CancellationToken cancellationToken);

    Task<StatusPageSettingsDto> ConnectCustomHostname(ConnectCustomHostnameRequestDto request, CancellationToken cancellationToken);

    Task<StatusPageSettingsDto> RefreshCustomHostname(Guid projectId, CancellationToken cancellationToken);

    Task<StatusPageSettingsDto> DisconnectCustomHostname(Guid projectId, CancellationToken cancellationToken);

    Task<Dictionary<string, string>> DraftTranslations(DraftTranslationsRequestDto request, CancellationToken cancellationToken);

    Task Post(StatusPostRequestDto request, CancellationToken cancellationToken);
}
