/*
 * Subclasses Bit.Brouter's Brouter unchanged; the empty constructor adds no behavior.
 */
using Bit.Brouter;

namespace Bit.Fabric.Client.Core.Components;

public class AppRouter : Bit.Brouter.Brouter
{
    public AppRouter()
    {
    }
}
