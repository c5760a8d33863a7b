namespace Bit.BlazorUI.Generated;

internal static class AccordionClassStylesSnapshot
{
    public static object? Take (BitAccordionClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAccordionClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAccordionClassStyles),
            new object?[] { value.Root, value.Expanded, value.HeaderWrapper, value.Heading, value.Header, value.Icon, value.HeaderContent, value.Title, value.Description, value.ExpanderIconWrapper, value.ExpanderIcon, value.ExpandedIcon, value.Spinner, value.Actions, value.ContentContainer, value.ContentWrapper, value.Content });
    }
}

internal static class ActionButtonClassStylesSnapshot
{
    public static object? Take (BitActionButtonClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitActionButtonClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitActionButtonClassStyles),
            new object?[] { value.Root, value.Icon, value.Content, value.LoadingLabel, value.Spinner });
    }
}

internal static class AiAgentRunViewClassStylesSnapshot
{
    public static object? Take (BitAiAgentRunViewClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiAgentRunViewClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiAgentRunViewClassStyles),
            new object?[] { value.Root, value.Header, value.HeaderIcon, value.Title, AiTokenUsageViewClassStylesSnapshot.Take(value.Usage, depth + 1), AiAgentStatusBadgeClassStylesSnapshot.Take(value.StatusBadge, depth + 1), value.Body, value.Goal, value.Progress, value.Count, ProgressClassStylesSnapshot.Take(value.ProgressBar, depth + 1), value.Elapsed, value.Steps, value.StepItem, AiAgentStepViewClassStylesSnapshot.Take(value.Step, depth + 1), value.Prompt, value.Question, ButtonClassStylesSnapshot.Take(value.SuggestionButton, depth + 1), value.Answer, TextFieldClassStylesSnapshot.Take(value.AnswerField, depth + 1), ButtonClassStylesSnapshot.Take(value.AnswerButton, depth + 1), value.Error });
    }
}

internal static class AiAgentStatusBadgeClassStylesSnapshot
{
    public static object? Take (BitAiAgentStatusBadgeClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiAgentStatusBadgeClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiAgentStatusBadgeClassStyles),
            new object?[] { value.Root, TagClassStylesSnapshot.Take(value.Tag, depth + 1) });
    }
}

internal static class AiAgentStepViewClassStylesSnapshot
{
    public static object? Take (BitAiAgentStepViewClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiAgentStepViewClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiAgentStepViewClassStyles),
            new object?[] { value.Root, value.Marker, value.MarkerIcon, value.Body, value.Title, value.Duration, value.Detail, value.Summary, value.ToolCalls, value.ToolCall, TagClassStylesSnapshot.Take(value.ToolCallTag, depth + 1), value.Error, ButtonClassStylesSnapshot.Take(value.ErrorDetailButton, depth + 1), value.ErrorDetail });
    }
}

internal static class AiAttachmentChipClassStylesSnapshot
{
    public static object? Take (BitAiAttachmentChipClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiAttachmentChipClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiAttachmentChipClassStyles),
            new object?[] { value.Root, TagClassStylesSnapshot.Take(value.Tag, depth + 1), value.Thumbnail, value.Icon });
    }
}

internal static class AiCollapsibleClassStylesSnapshot
{
    public static object? Take (BitAiCollapsibleClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiCollapsibleClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiCollapsibleClassStyles),
            new object?[] { value.Root, AccordionClassStylesSnapshot.Take(value.Accordion, depth + 1) });
    }
}

internal static class AiMarkdownViewClassStylesSnapshot
{
    public static object? Take (BitAiMarkdownViewClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiMarkdownViewClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiMarkdownViewClassStyles),
            new object?[] { value.Root, value.Paragraph, value.Heading, value.List, value.ListItem, value.Quote, value.TableContainer, value.Table, value.Separator, value.InlineCode, value.Link, value.Image, ActionButtonClassStylesSnapshot.Take(value.ImagePlaceholder, depth + 1), value.BlockedImage, value.Math, value.FootnoteReference, value.Footnotes, value.Caret });
    }
}

internal static class SnapshotTaker
{
    public static object? Take (BitAiPromptInputClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiPromptInputClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiPromptInputClassStyles),
            new object?[] { value.Root, value.DropOverlay, value.Attachments, AiAttachmentChipClassStylesSnapshot.Take(value.AttachmentChip, depth + 1), MessageClassStylesSnapshot.Take(value.Notice, depth + 1), value.Menu, value.MenuItem, value.MenuItemIcon, value.MenuItemLabel, value.MenuItemHint, value.Body, value.Prefix, value.Input, value.Tools, ButtonClassStylesSnapshot.Take(value.AttachButton, depth + 1), AiVoiceInputClassStylesSnapshot.Take(value.VoiceInput, depth + 1), ButtonClassStylesSnapshot.Take(value.SendButton, depth + 1), value.Interim, value.Footer, value.Hint, value.Counter, value.LiveRegion });
    }
}

internal static class CascadeSnapshot
{
    public static object? Take (BitAiReasoningPartViewClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiReasoningPartViewClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiReasoningPartViewClassStyles),
            new object?[] { value.Root, AiCollapsibleClassStylesSnapshot.Take(value.Collapsible, depth + 1), value.Header, value.Icon, value.Title, LoadingClassStylesSnapshot.Take(value.Loading, depth + 1), value.Body, AiStreamingMarkdownClassStylesSnapshot.Take(value.Markdown, depth + 1) });
    }
}

internal static class AiStreamingMarkdownClassStylesSnapshot
{
    public static object? Take (BitAiStreamingMarkdownClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiStreamingMarkdownClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiStreamingMarkdownClassStyles),
            new object?[] { value.Root, AiMarkdownViewClassStylesSnapshot.Take(value.Markdown, depth + 1) });
    }
}

internal static class AiTokenUsageViewClassStylesSnapshot
{
    public static object? Take (BitAiTokenUsageViewClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiTokenUsageViewClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiTokenUsageViewClassStyles),
            new object?[] { value.Root, value.Tokens, value.Cost, value.Speed, value.Latency });
    }
}

internal static class ParamSnapshotHelper
{
    public static object? Take (BitAiToolApprovalClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiToolApprovalClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiToolApprovalClassStyles),
            new object?[] { value.Root, value.Text, value.Detail, value.Actions, ButtonClassStylesSnapshot.Take(value.RejectButton, depth + 1), ButtonClassStylesSnapshot.Take(value.ApproveAlwaysButton, depth + 1), ButtonClassStylesSnapshot.Take(value.ApproveButton, depth + 1) });
    }
}

internal static class AiVoiceInputClassStylesSnapshot
{
    public static object? Take (BitAiVoiceInputClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitAiVoiceInputClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitAiVoiceInputClassStyles),
            new object?[] { value.Root, value.Listening, ToggleButtonClassStylesSnapshot.Take(value.Button, depth + 1), value.Countdown, value.Error, value.LiveRegion });
    }
}

internal static class ButtonClassStylesSnapshot
{
    public static object? Take (BitButtonClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitButtonClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitButtonClassStyles),
            new object?[] { value.Root, value.Icon, value.Container, value.Primary, value.Secondary, value.HiddenContent, value.LoadingContainer, value.Spinner, value.LoadingLabel });
    }
}

internal static class LoadingClassStylesSnapshot
{
    public static object? Take (BitLoadingClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitLoadingClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitLoadingClassStyles),
            new object?[] { value.Root, value.Container, value.Child, value.Label, value.ScreenReaderText });
    }
}

internal static class MessageClassStylesSnapshot
{
    public static object? Take (BitMessageClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitMessageClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitMessageClassStyles),
            new object?[] { value.Root, value.RootContainer, value.Container, value.IconContainer, value.Icon, value.IconLabel, value.ContentContainer, value.ContentWrapper, value.Title, value.Content, value.Actions, value.ExpanderButton, value.ExpanderIcon, value.DismissButton, value.DismissIcon, value.AutoDismissProgress, value.AutoDismissProgressBar });
    }
}

internal static class ProgressClassStylesSnapshot
{
    public static object? Take (BitProgressClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitProgressClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitProgressClassStyles),
            new object?[] { value.Root, value.Label, value.PercentNumber, value.BarContainer, value.Track, value.Buffer, value.Bar, value.Description });
    }
}

internal static class TagClassStylesSnapshot
{
    public static object? Take (BitTagClassStyles? value, int depth)
    {
        if (value is null)
        {
            return null;
        }

        if (value.GetType() != typeof(BitTagClassStyles))
        {
            return BitParamsSnapshot.Of(value, depth);
        }

        return depth >= 16 ? value : BitParamsSnapshot.Object(typeof(BitTagClassStyles),
            new object?[] { value.Root, value.Content, value.Label, value.Text, value.SecondaryText, value.Icon, value.Image, value.SecondaryIcon, value.Selected, value.SelectedIcon, value.DismissButton, value.DismissIcon });
    }
}
