/// <summary>
/// Declares a protected Execute method with an empty body.
/// </summary>
public class _Imports
{
    protected void Execute()
    {
    }
}
