namespace Bit.Fabric.Shared;

/// <summary>
/// A controller of the Fabric server, called from the client through an HTTP proxy of its
/// interface: each method is POST api/v1/{Controller}/{Action} (GET where marked [HttpGet]);
/// a parameter of a class type is the JSON body, the others go in the query string, and the
/// answer is the method's result as JSON.
/// </summary>
public interface IAppController
{
}
