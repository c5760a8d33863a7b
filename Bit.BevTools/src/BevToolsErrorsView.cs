/*
 * Mutable settings for an errors view: whether grouping is on, the chosen group and its title, and
 * two separate sort states.
 */
namespace Bit.BevTools;

sealed class BevToolsErrorsView
{
    public bool ByGroup           { get; set; }
    public string? Group          { get; set; }
    public string? GroupTitle     { get; set; }
    public BevToolsSortState Errors { get; } = new("last", false);
    public BevToolsSortState Groups { get; } = new("occurrences", false);
}
