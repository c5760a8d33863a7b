namespace Bit.Fabric.Shared;

/// <summary>
/// A controller of the Fabric server, called from the client through an HTTP proxy of its
/// interface: each method is POST (or GET, see <see cref="HttpGetAttribute"/>) api/v1/{Controller}/{Action}.
/// </summary>
public interface IAppController
{
}
