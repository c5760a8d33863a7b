/*
 * Holds the URL and title stored for a link reference definition.
 */
namespace Bit.BlazorUI;

internal readonly record struct BitAiLinkReferenceDefinition
(
    string Url,
    string Title
);
