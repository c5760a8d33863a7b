using System.Globalization;

namespace Bit.Bonboarding;

/// <summary>
/// The texts of the built-in controls.
/// </summary>
public sealed class BonboardingLabels
{
    /// <summary>The built-in English labels.</summary>
    public static BonboardingLabels Default { get; } = new();

    public string Next { get; set; } = "Next";
    public string Previous { get; set; } = "Back";
    public string Skip { get; set; } = "Skip";
    public string Done { get; set; } = "Done";
    public string Close { get; set; } = "Close";
    public string DialogLabel { get; set; } = "Guided tour";

    /// <summary>{0} is the step position, {1} the step count.</summary>
    public string ProgressFormat { get; set; } = "{0} of {1}";

    /// <summary>{0} is the step position, {1} the step count, {2} the step title.</summary>
    public string StepAnnouncementFormat { get; set; } = "Step {0} of {1}. {2}";
    public string WaitingAnnouncement { get; set; } = "Waiting for the page…";
    public string ProgressLabel { get; set; } = "Tour progress";

    /// <summary>Formats with <paramref name="format"/>, or with <paramref name="fallback"/> when it is blank or malformed.</summary>
    public static string Format(string? format, string fallback, params object[] args)
    {
        if (!string.IsNullOrWhiteSpace(format))
        {
            try
            {
                return string.Format(CultureInfo.CurrentCulture, format, args);
            }
            catch (FormatException)
            {
            }
        }

        return string.Format(CultureInfo.CurrentCulture, fallback, args);
    }
}
