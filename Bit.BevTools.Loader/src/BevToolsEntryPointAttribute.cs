using System;
using System.Diagnostics.CodeAnalysis;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Bit.BevTools")]

namespace Bit.BevTools;

/// <summary>
/// Names the entry point type of a class, keeping that type's public parameterless constructor for
/// trimming.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
internal sealed class BevToolsEntryPointAttribute(
                                                  [DynamicallyAccessedMembers(
                                                      DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
                                                  )]
                                                  Type entryPointType
) : Attribute
{
    [DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
    )]
    public Type EntryPointType
    {
        get;
    } = entryPointType;
}
