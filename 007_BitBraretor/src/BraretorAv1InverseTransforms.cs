using System.Runtime.CompilerServices;
using static Bit.Braretor.BraretorAv1Tables;

namespace Bit.Braretor;

internal static class BraretorAv1InverseTransforms
{
    /// <summary>
    /// Returns v limited to the range [lo, hi], and it assumes lo &lt;= hi.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Clamp(int v, int lo, int hi)
    {
        return v < lo ? lo : (v > hi ? hi : v);
    }
}
