/*
 * Turns a Blazor render mode into a short label, flagging when prerendering is off for the three
 * built-in interactive modes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Bit.BevTools;

public static class BevToolsRenderModes
{
    public static string Describe(IComponentRenderMode? mode)
    {
        // A null mode yields null; other custom modes get their shortened type name with every
        // "RenderMode" removed.
        return mode switch
        {
            null => null!,
            InteractiveServerRenderMode m => "InteractiveServer" + (m.Prerender ? "" : ", no prerendering"),
            InteractiveWebAssemblyRenderMode m => "InteractiveWebAssembly" + (m.Prerender ? "" : ", no prerendering"),
            InteractiveAutoRenderMode m => "InteractiveAuto" + (m.Prerender ? "" : ", no prerendering"),
            _ => BevToolsTypeNames.Short(mode.GetType()).Replace("RenderMode", "")
        };
    }
}
