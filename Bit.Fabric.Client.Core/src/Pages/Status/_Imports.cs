/*
 * Declares an _Imports class in the Status pages namespace under a wide set of using directives
 * for Blazor, SignalR, localization, configuration, logging, JSON and the Bit libraries; the class
 * keeps no state, and its one method, Execute, has an empty body.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Metadata;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Bit.BlazorUI;
using Bit.Braretor.Blazor;
using Bit.Fabric.Shared;
using Bit.Butil;

namespace Bit.Fabric.Client.Core.Components.Pages.Status
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
