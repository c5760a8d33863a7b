using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.BlazorUI
{
    public class BitAiScrollToLatestParams : BitComponentBaseParams
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateParameters(BitAiScrollToLatest bitAiScrollToLatest)
            => UpdateBaseParameters(bitAiScrollToLatest);
    }
}
