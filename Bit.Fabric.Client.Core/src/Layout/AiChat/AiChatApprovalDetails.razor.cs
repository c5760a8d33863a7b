using Microsoft.Extensions.Localization;

namespace Bit.Fabric.Client.Core.Components.Layout.AiChat;

/// <summary>
/// Rich body for an approval card. Explains in plain language what the tool is about to
/// do, then lists the concrete consequences as scannable rows.
/// </summary>
public partial class AiChatApprovalDetails : AppComponentBase
{
    [Parameter] public string ToolName { get; set; }
    [Parameter] public bool IsInVoiceCall { get; set; }

    private string description;
    private (string IconName, string Text)[] consequences = [];

    /// <summary>
    /// Rebuilt on each parameter set, so a call starting or ending adds or drops the last row.
    /// </summary>
    protected override async Task OnParamsSetAsync()
    {
        if (ToolName == "ClearAppFiles")
        {
            description = Localizer[nameof(AppStrings.AiChatApprovalClearAppFilesDescription)];
            // Icon names are the rows' @key, so each must be distinct.
            consequences =
            [
                ("SignOut", Localizer[nameof(AppStrings.AiChatApprovalClearAppFilesSignOut)]),
                ("Delete", Localizer[nameof(AppStrings.AiChatApprovalClearAppFilesDeleteConversation)]),
                ("Refresh", Localizer[nameof(AppStrings.AiChatApprovalClearAppFilesRestart)]),
                .. IsInVoiceCall ? new (string, string)[] { ("DeclineCall", Localizer[nameof(AppStrings.AiChatApprovalClearAppFilesEndVoiceCall)]) } : Array.Empty<(string, string)>(),
            ];
        }
        else
        {
            // Reset so a reused card drops old rows; an empty array hides the whole block.
            description = null;
            consequences = [];
        }

        await base.OnParamsSetAsync();
    }
}
