using System.Diagnostics.CodeAnalysis;

namespace Bit.BlazorUI;

public class BitAiDataTableClassStyles
{
    public string? Root { get; set; }

    public string? Table { get; set; }

    public string? HeaderRow { get; set; }

    public string? HeaderCell { get; set; }

    public string? Row { get; set; }

    public string? Cell { get; set; }
}

/// <summary>
/// Holds class and style defaults a parent cascades to every BitAiDataTable below it.
/// </summary>
public class BitAiDataTableParams : BitComponentBaseParams
{
    /// <summary>
    /// Copies every non-null property from this instance onto the matching parameter on the target component,
    /// only where that parameter of the target is still null.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void UpdateParameters(BitAiDataTable bitAiDataTable)
    {
        // Uses ??= so a value set directly on the component always wins over the cascaded one.
        bitAiDataTable.Classes ??= Classes;
        bitAiDataTable.Styles ??= Styles;
    }

    /// <inheritdoc cref="BitAiDataTable.Classes"/>
    [CascadingParameter(Name = nameof(BitAiDataTable.Classes))] public BitAiDataTableClassStyles? Classes { get; set; }

    /// <inheritdoc cref="BitAiDataTable.Styles"/>
    [CascadingParameter(Name = nameof(BitAiDataTable.Styles))] public BitAiDataTableClassStyles? Styles { get; set; }
}
