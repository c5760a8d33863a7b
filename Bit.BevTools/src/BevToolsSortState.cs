/*
 * Tracks a sort key and direction; Set assigns both outright, while Select toggles or switches
 * keys.
 */
namespace Bit.BevTools;

internal sealed class BevToolsSortState(string key, bool ascending = false)
{
    public string Key { get; private set; } = key;
    public bool Ascending { get; private set; } = ascending;

    public void Set(string key, bool ascending)
    {
        Key = key;
        Ascending = ascending;
    }

    /// <summary>
    /// Selecting the current key again flips direction; a new key starts at ascendingFirst.
    /// </summary>
    public void Select(string key, bool ascendingFirst)
    {
        if (Key == key)
            Ascending = !Ascending;
        else { Key = key; Ascending = ascendingFirst; }
    }
}
