using System.Collections.Generic;

namespace Bit.BevTools;

/// <summary>
/// Where a component's rendered markup sits in its host's DOM.
/// </summary>
/// <param name="Path">The elements along the way, outermost first.</param>
/// <param name="Anchored"><see langword="true"/>, when the component renders root markers of its own.</param>
/// <param name="RootOrdinal">One-based position among its siblings.</param>
/// <param name="RootCount">Roots the component rendered overall.</param>
/// <param name="RootAmbiguous">
/// More than one sibling instance could match here, so choosing among them would be a guess.
/// </param>
public sealed record BevToolsDomLocation(
    long InstanceId,
    string Name,
    bool Anchored,
    string RootSignature,
    int RootOrdinal,
    int RootCount,
    bool RootAmbiguous,
    IReadOnlyList<BevToolsDomStep> Path);
