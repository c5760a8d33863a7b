using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using Bit.Blow.Json;

namespace Bit.Blow
{
    /// <summary>
    /// Has no members, so an instance carries no edge settings.
    /// </summary>
    public sealed class BlowDefaultEdgeOptions
    {
    }
}
