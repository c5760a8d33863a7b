namespace Bit.Bonboarding
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.Web)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Bit.Bonboarding.BonboardingRecord))]
    internal sealed partial class BonboardingJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
