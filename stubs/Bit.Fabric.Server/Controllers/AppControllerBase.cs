using Microsoft.AspNetCore.Mvc;
using Bit.Fabric.Shared.Infrastructure.Exceptions;

namespace Bit.Fabric.Server.Controllers;

/// <summary>
/// The convention of the app's controller proxy: api/v1/{Controller}/{Action}, a class argument as
/// the JSON body, the rest in the query string.
/// </summary>
[ApiController, Route("api/v1/[controller]/[action]")]
public abstract class AppControllerBase : ControllerBase
{
    protected FabricStore Store => HttpContext.RequestServices.GetRequiredService<FabricStore>();

    protected ProjectMonitor Monitor => HttpContext.RequestServices.GetRequiredService<ProjectMonitor>();

    protected IConfiguration Configuration => HttpContext.RequestServices.GetRequiredService<IConfiguration>();

    /// <summary>The app's own address, under which its pages (/status/{slug}, /projects/add/callback) are.</summary>
    protected string AppAddress => Configuration["AppAddress"] ?? "http://127.0.0.1:5000/";

    protected Guid UserId => Guid.TryParse(User.FindFirst("nameid")?.Value, out var id) ? id : throw new UnauthorizedException();

    /// <summary>The tenant selected in the access token (the "t-id" claim; the TENANT_SELECTED policy asks for it).</summary>
    protected Guid TenantId => User.GetTenantId() ?? throw new UnauthorizedException();

    /// <summary>A project of the current tenant. Call with the store locked.</summary>
    protected ProjectState ProjectOf(Guid projectId) => Store.ProjectOf(TenantId, projectId);

    /// <summary>The projects of the current tenant. Call with the store locked.</summary>
    protected IEnumerable<ProjectState> TenantProjects => Store.Projects.Values.Where(p => p.TenantId == TenantId);
}
