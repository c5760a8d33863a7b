// The settings sections are named bare (SettingsSections.Profile) where links are built.
global using static Bit.Fabric.Client.Core.Components.PageUrls;
global using Bit.Fabric.Shared.Infrastructure.Attributes;
global using Bit.Fabric.Shared.Infrastructure.Services;
global using Bit.Fabric.Shared.Resources;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Routing;
global using Bit.Fabric.Client.Core.Infrastructure.Services;
global using Bit.Fabric.Client.Core.Components.Pages.Home.Parts;
// The usings of the checked-in _Imports.cs whose namespaces exist (that file stays out of the compile).
global using Bit.BlazorUI;
global using Bit.Fabric.Client.Core.Components.Common;
global using Bit.Fabric.Client.Core.Components.Pages.NewProject.Data;
global using Bit.Fabric.Client.Core.Components.Pages.NewProject.Parts;
global using Bit.Fabric.Shared.Serializers;
global using Microsoft.AspNetCore.Components.Authorization;
global using Microsoft.AspNetCore.Components.Forms;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.AspNetCore.SignalR.Client;
global using Microsoft.Extensions.Configuration;
global using Microsoft.Extensions.Logging;
global using Microsoft.Extensions.Options;
global using Microsoft.JSInterop;
// Named bare by the menu, the auth manager and the pages.
global using Bit.Fabric.Shared.Features.Identity;
global using Bit.Fabric.Shared.Features.Identity.Dtos;
global using Bit.Fabric.Shared.Features.PushNotification;
global using Bit.Fabric.Shared.Infrastructure.Services.Contracts;
global using Bit.Fabric.Client.Core.Infrastructure.Services.Contracts;
global using Bit.Fabric.Client.Core.Components.Pages.Identity.Components;
global using Microsoft.Extensions.DependencyInjection;
global using Bit.Fabric.Shared.Features.Tenants;
global using Bit.Fabric.Shared.Features.Tenants.Dtos;
global using Microsoft.AspNetCore.Components.WebAssembly.Services;
global using Bit.Fabric.Client.Core.Components.Layout.AiChat;
global using Bit.Fabric.Shared.Features.Monitoring;
global using Bit.Fabric.Shared.Features.Monitoring.Dtos;
global using Bit.Butil;
