/*
 * Holds only the _Imports class, whose Execute method is empty.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.NewProject;

public class _Imports
{
    protected void Execute()
    {
    }
}
