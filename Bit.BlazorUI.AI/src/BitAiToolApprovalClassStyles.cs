using Microsoft.AspNetCore.Components;
using Bit.BlazorUI;

namespace Bit.BlazorUI
{
    /// <summary>
    /// Class style parameters for the <see cref="BitAiToolApproval"/>.
    /// </summary>
    [Ignore] public class BitAiToolApprovalClassStyles
    {
        /// <summary>The root element.</summary>
        public string? Root { get; set; }
        /// <summary>The element of the *primary* message.</summary>
        public string? Text { get; set; }
        /// <summary>The container of the supplement *(DetailTemplate)* element.</summary>
        public string? Detail { get; set; }
        /// <summary>The container of the action buttons.</summary>
        public string? Actions { get; set; }
        /// <summary>The style parameters of the reject button.</summary>
        public BitButtonClassStyles? RejectButton { get; set; }
        /// <summary>The style parameters of the approve-always button.</summary>
        public BitButtonClassStyles? ApproveAlwaysButton { get; set; }
        /// <summary>The style parameters of the approve button.</summary>
        public BitButtonClassStyles? ApproveButton { get; set; }
    }
}
