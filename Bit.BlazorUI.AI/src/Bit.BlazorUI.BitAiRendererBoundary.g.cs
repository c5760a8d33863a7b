using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Bit.BlazorUI
{
    public class BitAiRendererBoundaryClassStyles
    {
        public string? Root { get; set; }
        public BitTagClassStyles? Notice { get; set; }
    }
}
