namespace Bit.Bonboarding;

/// <summary>
/// Static, mechanical checks over a <see cref="BonboardingTourDefinition"/>. Nothing
/// here runs in a browser: it answers "is this tour well formed" from the definition
/// alone, so an authoring mistake can be reported without rendering a step or waiting
/// for a user to reach it.
/// </summary>
/// <remarks>
/// The checks are deliberately conservative. Each one names a situation that is a bug
/// on its face - two steps with the same id, a jump into a step that does not exist,
/// a step that hides its Next button and offers no other way forward - rather than a
/// question of taste. A route is only checked for being absolute: which relative forms
/// a router normalises is not knowable here.
/// </remarks>
internal static class BonboardingTourValidator
{
    /// <summary>
    /// Every problem found in <paramref name="tour"/>, in definition order. An empty
    /// list is a well-formed tour.
    /// </summary>
    public static IReadOnlyList<BonboardingValidationIssue> Validate(BonboardingTourDefinition tour)
    {
        var issues = new List<BonboardingValidationIssue>();
        // Messages still need a readable tour name when the id is blank, so the placeholder stands
        // in only for the text. The missing-id error itself is still raised below.
        var name = string.IsNullOrWhiteSpace(tour.Id) ? "(no id)" : tour.Id;

        if (string.IsNullOrWhiteSpace(tour.Id))
        {
            issues.Add(Error(
                "missing-tour-id",
                "The tour has no Id. The id names the tour for starting it by id and is its persistence key."));
        }

        if (tour.Steps.Count == 0)
        {
            issues.Add(Error("no-steps", $"Tour '{name}' has no steps."));
            // Without steps nothing else is checked, not even the tour-level options. The list
            // then holds this error and possibly missing-tour-id.
            return issues;
        }

        // Tour-level options are checked once, before any step, and their issues carry no step id.
        CheckOptions(tour, issues, name);

        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        // Built from every step up front so that a GoTo to a later step resolves. It also holds
        // blank, reserved and duplicated ids.
        var knownIds = new HashSet<string>(tour.Steps.Select(step => step.Id), StringComparer.Ordinal);

        foreach (var step in tour.Steps)
        {
            var stepId = step.Id;
            var where = $"Step '{stepId}' of tour '{name}'";

            // The chain stops at the first match, so a blank or reserved id never enters seenIds.
            if (string.IsNullOrWhiteSpace(stepId))
            {
                issues.Add(Error(
                    "blank-step-id",
                    $"A step of tour '{name}' has a blank Id. Leave it unset to have one generated, or give it a real one."));
            }
            else if (stepId == "$end")
            {
                issues.Add(Error(
                    "reserved-step-id",
                    $"{where} uses the reserved id '$end', which ResolveNext returns to end the tour.",
                    stepId));
            }
            else if (!seenIds.Add(stepId))
            {
                // Only the second and later copies are reported. Three steps sharing an id give
                // two issues.
                issues.Add(Error(
                    "duplicate-step-id",
                    $"Tour '{name}' has more than one step with the id '{stepId}'. Jumps, Back and resuming all find the first of them.",
                    stepId));
            }

            foreach (var action in step.Actions ?? Array.Empty<BonboardingStepAction>())
            {
                // Only the message text uses this. When both Id and Label are null, the text shows
                // nothing there.
                var activation = action.Id ?? action.Label;

                if (string.IsNullOrWhiteSpace(action.Label))
                {
                    issues.Add(Error(
                        "action-without-label",
                        $"{where} has an action with no Label; its button would have no text and no accessible name.",
                        stepId));
                }

                if (action.Effect == BonboardingStepActionEffect.GoTo)
                {
                    if (string.IsNullOrWhiteSpace(action.TargetStepId))
                    {
                        issues.Add(Error(
                            "goto-without-target",
                            $"{where} has an action '{activation}' whose Effect is GoTo but which has no TargetStepId.",
                            stepId));
                    }
                    else if (!knownIds.Contains(action.TargetStepId))
                    {
                        issues.Add(Error(
                            "goto-unknown-step",
                            $"{where} has an action '{activation}' that jumps to '{action.TargetStepId}', which is not a step of the tour.",
                            stepId));
                    }
                }
            }

            if (step.Route is { } route &&
                (route.Contains("://", StringComparison.Ordinal) || route.StartsWith("//", StringComparison.Ordinal)))
            {
                issues.Add(Warning(
                    "absolute-route",
                    $"{where} has the route '{route}'. Routes are base-relative paths such as \"settings/profile\"; an absolute URL is never matched.",
                    stepId));
            }

            // A step's Interaction overrides the tour's.
            var interaction = step.Interaction ?? tour.Interaction;
            // Only a trigger with no Selector listens on the step's target. The missing-target
            // warning takes precedence, so a targetless Blocked step gets a single warning.
            if (step.AdvanceOn is { Selector: null } && step.Target.IsNone)
            {
                issues.Add(Warning(
                    "advance-on-without-target",
                    $"{where} advances on an event of its target but has no target. Give the trigger a Selector, or the step a Target.",
                    stepId));
            }
            else if (step.AdvanceOn is { Selector: null } && interaction == BonboardingInteractionMode.Blocked)
            {
                issues.Add(Warning(
                    "advance-on-blocked",
                    $"{where} waits for the user to use its target, but its Interaction is Blocked, so the target cannot be reached. Leave Interaction unset (AdvanceOn implies TargetOnly) or set it to TargetOnly.",
                    stepId));
            }

            // The step setting wins over the tour setting, and Next is shown when neither sets it.
            var nextShown = step.ShowNext ?? tour.ShowNext ?? true;

            // A step whose Next button is hidden advances nothing unless it carries a way
            // to do so. Triggers, action buttons and custom markup are the other routes.
            var hasNavigation =
                nextShown ||
                step.AdvanceOn is not null ||
                step.AdvanceOnSignal is not null ||
                step.Actions is { Count: > 0 } ||
                step.Body is not null ||
                step.Footer is not null ||
                step.Template is not null ||
                tour.Template is not null;

            // This is a warning, not an error, because a root template outside the definition may
            // still offer a way forward.
            if (!hasNavigation)
            {
                issues.Add(Warning(
                    "no-way-forward",
                    $"{where} hides the Next button and has no AdvanceOn, AdvanceOnSignal, action or custom markup, so nothing on it moves the tour on (unless a BonboardingRoot template provides a way).",
                    stepId));
            }

            // Step options are checked after the step's other checks, which keeps issues in
            // definition order.
            CheckOptions(step, issues, name, stepId);
        }

        return issues;
    }

    /// <summary>
    /// Checks the option values that have a defined range.
    /// </summary>
    private static void CheckOptions(BonboardingStepOptions options, List<BonboardingValidationIssue> issues, string tourName, string? stepId = null)
    {
        var subject = stepId is null
            ? $"Tour '{tourName}'"
            : $"Step '{stepId}' of tour '{tourName}'";

        // Zero is allowed and means waiting without limit. Only values below zero fail.
        if (options.WaitTimeout is { } timeout && timeout < TimeSpan.Zero)
        {
            issues.Add(Error(
                "negative-wait-timeout",
                $"{subject} has a negative WaitTimeout. Use TimeSpan.Zero to wait for as long as it takes.",
                stepId));
        }

        // Both ends are inclusive, so 0 and 1 pass, while 1.5 or -0.1 are flagged.
        if (options.OverlayOpacity is { } opacity && (opacity < 0d || opacity > 1d))
        {
            issues.Add(Warning(
                "overlay-opacity-out-of-range",
                $"{subject} has an OverlayOpacity of {opacity}; it is a fraction between 0 and 1.",
                stepId));
        }
    }

    private static BonboardingValidationIssue Error(string code, string message, string? stepId = null) =>
        new(BonboardingValidationSeverity.Error, code, message, stepId);

    private static BonboardingValidationIssue Warning(string code, string message, string? stepId = null) =>
        new(BonboardingValidationSeverity.Warning, code, message, stepId);
}
