#pragma warning disable CA1050 // Declare types in namespaces

global using System.Net.Http.Json;

global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.Extensions.Localization;

global using Bit.BlazorUI;

global using Bit.Fabric.Shared;
global using Bit.Fabric.Client;

#pragma warning restore CA1050 // Declare types in namespaces
