using System.Text.Json.Serialization;
using Bit.Fabric.Shared.Features.Identity.Dtos;

namespace Bit.Fabric.Shared.Serializers;

/// <summary>
/// JSON metadata of the identity types the client stores (user, tokens, PIN lock, sessions).
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(UserDto))]
[JsonSerializable(typeof(TokenResponseDto))]
[JsonSerializable(typeof(DevicePinLockDto))]
[JsonSerializable(typeof(List<DeviceUserSessionDto>))]
public partial class IdentityJsonContext : JsonSerializerContext
{
}
