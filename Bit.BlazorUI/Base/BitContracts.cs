// The callers import this namespace for the params contracts; the types stand in Bit.BlazorUI.
namespace Bit.BlazorUI.Core.Contracts
{
    internal static class BitContractsNamespace;
}
