using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.JSInterop;

namespace Bit.BevTools
{
    /// <summary>The table of .NET object references tracked by the session's JS runtime, read
    /// after unwrapping the tracking runtime. A reference's target is read through its `Value`
    /// property; any failure reads as no target.</summary>
    internal static class BevToolsJSObjectReferences
    {
        public static IDictionary Table(BevToolsSession session)
        {
            object? js = BevToolsRetentionAnalyzer.GetService(session, typeof(IJSRuntime));
            // The tracking wrapper does not hold the table, so reads go to its inner runtime.
            if (js is BevToolsTrackingJSRuntime tracking)
                js = tracking.Inner;
            return BevToolsBlazorReflection.TrackedDotNetObjectReferences(js);
        }

        public static object? Target(object? reference)
        {
            try
            {
                // Any exception from reflection or from the getter gives null, the same as having
                // no target.
                return reference?.GetType().GetProperty("Value")?.GetValue(reference);
            }
            catch
            {
                return null;
            }
        }

        public static object? Target(IDictionary? table, long id)
        {
            try
            {
                // A missing table, an unknown id or a failing lookup all return null. The id is
                // boxed as long, so keys of another numeric type do not match.
                return table != null && table.Contains(id) ? Target(table[id]) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
