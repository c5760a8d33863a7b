namespace Bit.BevTools;

/// <summary>The commands the command palette offers: the extensions' ones.</summary>
public sealed class BevToolsCommandRegistry(BevToolsSession session)
{
    public IReadOnlyList<IBevToolsCommand> All => session.Registry.Commands;

    /// <summary>
    /// The best <paramref name="max"/> commands for <paramref name="text"/>: a title starting with the text
    /// scores highest, then a word of it, then a keyword. Text after the matched words is the argument.
    /// </summary>
    public IReadOnlyList<BevToolsCommandMatch> Search(string text, int max)
    {
        text = text.Trim();
        var matches = new List<BevToolsCommandMatch>();
        foreach (var command in All)
        {
            var (score, argument) = Score(command, text);
            if (score > 0)
                matches.Add(new BevToolsCommandMatch(command, score, argument));
        }

        return [.. matches.OrderByDescending(m => m.Score).ThenBy(m => m.Command.Title, StringComparer.OrdinalIgnoreCase).Take(max)];
    }

    private static (int Score, string Argument) Score(IBevToolsCommand command, string text)
    {
        if (text.Length == 0)
            return (1, "");
        if (command.AcceptsArgument && text.StartsWith(command.Title + " ", StringComparison.OrdinalIgnoreCase))
            return (100, text[(command.Title.Length + 1)..].Trim());
        if (command.Title.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            return (90, "");
        if (command.Title.Contains(text, StringComparison.OrdinalIgnoreCase))
            return (60, "");
        if (command.Keywords.Any(k => k.StartsWith(text, StringComparison.OrdinalIgnoreCase)))
            return (40, "");
        return command.Category.Contains(text, StringComparison.OrdinalIgnoreCase) ? (20, "") : (0, "");
    }
}
