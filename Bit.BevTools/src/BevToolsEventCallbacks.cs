using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;

namespace Bit.BevTools
{
    /// <summary>The renderer for any <see cref="EventCallback"/>. Three modes: unbound (nothing
    /// attached, or a framework `Empty`), a real handler (`Type → Method`, a compiler lambda
    /// resolved to the method it calls), or a `@bind` setter (printed as the binding, not its
    /// plumbing). Without a readable delegate, `HasDelegate` decides bound against unbound.
    /// Delegates are never invoked.</summary>
    public static class BevToolsEventCallbacks
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfo> HasDelegateProperties = new();

        public static string Describe(object callback)
        {
            // Only the first generic argument is named, so EventCallback<int> prints as
            // "EventCallback<int>".
            var typeName = callback.GetType().IsGenericType
                ? "EventCallback<" + BevToolsTypeNames.Short(callback.GetType().GetGenericArguments()[0]) + ">"
                : "EventCallback";
            var handler = BevToolsBlazorReflection.EventCallbackDelegate(callback);
            if (handler != null)
                return IsFrameworkNoOp(handler) ? typeName + " (empty)" : typeName + " \u2192 " + Method(handler);
            // A readable delegate was not found, so the HasDelegate flag decides; a missing
            // property or a non-true value reads as empty.
            var has = HasDelegateProperties.GetOrAdd(callback.GetType(), static t => t.GetProperty("HasDelegate"))?.GetValue(callback);
            return has is true ? typeName + " (bound)" : typeName + " (empty)";
        }

        /// <summary>The reading of "unbound": `EventCallback.Empty` and the per-type `Empty`s,
        /// whose delegates are declared by the framework's own callback types.</summary>
        private static bool IsFrameworkNoOp(Delegate handler)
        {
            var declaring = handler.Method.DeclaringType;
            // Walks out of compiler-generated closure classes to the type that wrote the lambda,
            // and stops at a top-level type even when it is compiler-generated.
            while (declaring != null && declaring.IsDefined(typeof(CompilerGeneratedAttribute), inherit: false) && declaring.DeclaringType != null)
                declaring = declaring.DeclaringType;
            return declaring == typeof(EventCallback)
                || (declaring != null && declaring.IsGenericType && declaring.GetGenericTypeDefinition() == typeof(EventCallback<>));
        }

        /// <summary>Type.Method for a real delegate; a compiler lambda resolved to the method it
        /// calls. A `@bind` setter reads as its binding rather than as plumbing.</summary>
        public static string Method(Delegate handler)
        {
            // A @bind setter recurses on its bound delegate, so the output keeps the target method
            // and adds the "(@bind)" suffix.
            var bound = BevToolsBlazorReflection.BindSetter(handler);
            if (bound != null)
                return Method(bound) + " (@bind)";
            var method = handler.Method;
            var declaring = method.DeclaringType;
            // Same walk as in IsFrameworkNoOp, so the container names the user type and not the
            // closure class.
            while (declaring != null && declaring.IsDefined(typeof(CompilerGeneratedAttribute), inherit: false) && declaring.DeclaringType != null)
                declaring = declaring.DeclaringType;
            var container = declaring == null ? "" : BevToolsTypeNames.Short(declaring) + ".";
            var declared = method.Name;
            // Names starting with '<' come from the compiler; "<OnClick>b__0" gives "OnClick" as
            // the host method.
            if (declared.StartsWith('<'))
            {
                var closeAngle = declared.IndexOf('>');
                // When closeAngle is 1 or less there is no host name, and the text falls back to
                // "?".
                var hostMethod = closeAngle > 1 ? declared.Substring(1, closeAngle - 1) : null;
                var called = BevToolsLambdaTargets.CalledMethod(method);
                return called == null
                    ? "lambda in " + container + (hostMethod ?? "?")
                    : container + called.Name + " (lambda)";
            }
            return container + declared;
        }
    }
}
