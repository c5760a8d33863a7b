/*
 * Declares six sealed positional records of strings; only AppCliStage nests another record type,
 * holding an array of AppCliCommand values.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.Home;

public sealed record AppCliCommand(string Command, string Title, string Text);

/// <summary>
/// Generated record equality compares Commands by array reference, not element by element.
/// </summary>
public sealed record AppCliStage(string Icon, string Title, string Text, AppCliCommand[] Commands);

public sealed record AppCliReference(string Command, string Text);

public sealed record AppCliInstall(string Icon, string Title, string Text, string Line);

public sealed record AppCliTurn(string Ask, string Command, string Reply);

public sealed record AppCliQuestion(string Question, string Answer);
