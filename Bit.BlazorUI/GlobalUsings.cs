global using System.Diagnostics.CodeAnalysis;
global using System.Globalization;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Rendering;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.JSInterop;
