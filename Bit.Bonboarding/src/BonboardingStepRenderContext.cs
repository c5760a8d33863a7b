namespace Bit.Bonboarding;

/// <summary>
/// What a step template renders from: the step, its resolved options and texts, its place in the
/// tour, and the commands that move the tour.
/// </summary>
public sealed class BonboardingStepRenderContext
{
    public required IBonboardingTourSession Session { get; init; }
    public required BonboardingStepDefinition Step { get; init; }
    public required BonboardingEffectiveStepOptions Options { get; init; }
    public string? Title { get; init; }
    public string? Description { get; init; }
    public string? ValidationMessage { get; init; }

    public int Index => Session.CurrentIndex;
    public int Position => Session.DisplayPosition;
    public int Count => Session.DisplayCount;
    public bool IsFirst => Session.IsFirstStep;
    public bool IsLast => Session.IsLastStep;
    public BonboardingLabels Labels => Options.Labels;
    public string ProgressText => BonboardingLabels.Format(Labels.ProgressFormat, "{0} of {1}", Position, Count);
    public string SkipLabel => Labels.Skip;
    public string PreviousLabel => Labels.Previous;

    /// <summary>Done on the last step, Next elsewhere.</summary>
    public string NextLabel => IsLast ? Labels.Done : Labels.Next;

    public Task NextAsync() => Session.NextAsync();
    public Task PreviousAsync() => Session.PreviousAsync();
    public Task SkipAsync() => Session.SkipAsync();
    public Task CloseAsync() => Session.DismissAsync();
    public Task InvokeAsync(BonboardingStepAction action) => Session.InvokeActionAsync(action);

    /// <summary>Whether <paramref name="action"/> is still running from an earlier click.</summary>
    public bool IsRunning(BonboardingStepAction action) => (Session as BonboardingTourSession)?.IsRunning(action) ?? false;
}
