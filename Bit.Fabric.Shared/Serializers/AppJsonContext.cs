using System.Text.Json.Serialization;
using Bit.Fabric.Shared.Features.Tenants.Dtos;

namespace Bit.Fabric.Shared.Serializers;

/// <summary>
/// JSON metadata, made at build time, of the app's types that are stored or sent as JSON.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(TenantDto))]
public partial class AppJsonContext : JsonSerializerContext
{
}
