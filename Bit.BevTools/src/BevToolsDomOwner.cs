/*
 * Positional record pairing a component record with a depth, rendering names and two flags.
 */
using Microsoft.AspNetCore.Components.Rendering;

namespace Bit.BevTools
{
    public sealed record BevToolsDomOwner(BevToolsComponentRecord Record, int Depth, string RenderedBy, string Element, bool InMarkup, bool Ambiguous);
}
