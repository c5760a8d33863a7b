/*
 * Event binding record; ChildInstanceId defaults to null, and the init-only HandlerMethod, set by
 * an initializer, still counts in value equality.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;

namespace Bit.BevTools
{
    public sealed record BevToolsEventBinding(string Target, string Event, string Handler, BevToolsEventBindingKind Kind, long? ChildInstanceId = null)
    {
        public MethodInfo? HandlerMethod { get; init; }
    }
}
