using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.BlazorUI
{
    public class BitAiScrollToLatestClassStyles
    {
        public string? Root { get; set; }
        public BitButtonClassStyles? Button { get; set; }
    }
}
