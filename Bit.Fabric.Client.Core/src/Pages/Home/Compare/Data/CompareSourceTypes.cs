namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// One citation. Ids are the stable refs on
/// cited facts (<see cref="CompareFact.Sources"/>), e.g.
/// B44-* = Base44, BOLT-* = Bolt.new.
/// </summary>
public sealed record CompareSource(
    string Id,
    string Name,
    params string[] Urls);

/// <summary>
/// A cell fact: the wording shown plus the
/// <see cref="CompareSource.Id"/>s it rests on.
/// </summary>
public sealed record CompareFact(
    string Text,
    string[] Sources);

/// <summary>
/// One table row for a topic. The cells follow the order of the subject's Columns, so a row with
/// fewer cells than columns leaves a column without a fact.
/// </summary>
public sealed record CompareRow(
    CompareTopic Topic,
    CompareFact[] Cells);

/// <summary>
/// A common question with its answer. Its Sources use the same ids as CompareFact.Sources.
/// </summary>
public sealed record CompareQuestion(
    string Question,
    string Answer,
    params string[] Sources);

/// <summary>
/// A subject column. <see cref="Note"/> is an optional footnote
/// under the name.
/// </summary>
public sealed record CompareColumn(
    string Name,
    string Note = null,
    string CompetitorId = null);
