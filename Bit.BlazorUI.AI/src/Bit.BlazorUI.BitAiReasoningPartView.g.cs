using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.BlazorUI
{
    public partial class BitAiReasoningPartViewParams : BitComponentBaseParams
    {
        public const string ParamName = "BitParams.BitAiReasoningPartView";
    }
}
