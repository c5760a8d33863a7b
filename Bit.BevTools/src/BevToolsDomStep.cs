/*
 * Readonly value type pairing an integer index with a kind string, compared by value.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.RenderTree;
using System.Runtime.CompilerServices;

namespace Bit.BevTools
{
    public readonly record struct BevToolsDomStep(int Index, string Kind);
}
