namespace Bit.BlazorUI
{
    /// <summary>
    /// Source-generated JSON serialization context for AI Core.
    /// </summary>
    internal sealed partial class BitAiJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
            private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BitAiPartSnapshotPropInit(global::System.Text.Json.JsonSerializerOptions options)
            {
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[32];

                var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).PartId,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_PartId((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "PartId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("PartId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info0 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
                __info0.IsRequired = true;
                __info0.IsGetNullable = false;
                __info0.IsSetNullable = false;
                properties[0] = __info0;

                var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Kind,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Kind((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Kind",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info1 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
                __info1.IsRequired = true;
                __info1.IsGetNullable = false;
                __info1.IsSetNullable = false;
                properties[1] = __info1;

                var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Text,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Text((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Text",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info2 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
                properties[2] = __info2;

                var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Language,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Language((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Language",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Language", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info3 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
                properties[3] = __info3;

                var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).FileName,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_FileName((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "FileName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("FileName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info4 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
                properties[4] = __info4;

                var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Signature,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Signature((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Signature",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Signature", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info5 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);
                properties[5] = __info5;

                var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).StartedAt,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_StartedAt((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "StartedAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("StartedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info6 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info6);
                properties[6] = __info6;

                var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).CompletedAt,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_CompletedAt((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "CompletedAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("CompletedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info7 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info7);
                properties[7] = __info7;

                var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Url,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Url((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Url",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Url", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info8 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info8);
                properties[8] = __info8;

                var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Alt,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Alt((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Alt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Alt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info9 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info9);
                properties[9] = __info9;

                var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Caption,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Caption((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Caption",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Caption", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info10 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info10);
                properties[10] = __info10;

                var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Width,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Width((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Width",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Width", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info11 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info11);
                properties[11] = __info11;

                var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Height,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Height((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Height",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Height", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info12 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info12);
                properties[12] = __info12;

                var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiAttachment?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Attachment,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Attachment((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Attachment",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Attachment", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Bit.BlazorUI.BitAiAttachment), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info13 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiAttachment?>(options, info13);
                properties[13] = __info13;

                var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiCitation?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Citation,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Citation((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Citation",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Citation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Bit.BlazorUI.BitAiCitation), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info14 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiCitation?>(options, info14);
                properties[14] = __info14;

                var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).CitationIds,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_CitationIds((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "CitationIds",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("CitationIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info15 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>?>(options, info15);
                properties[15] = __info15;

                var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).ToolCallId,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_ToolCallId((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "ToolCallId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("ToolCallId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info16 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info16);
                properties[16] = __info16;

                var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).ToolName,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_ToolName((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "ToolName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("ToolName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info17 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info17);
                properties[17] = __info17;

                var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiToolDefinition?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Definition,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Definition((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Definition",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Definition", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Bit.BlazorUI.BitAiToolDefinition), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info18 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiToolDefinition?>(options, info18);
                properties[18] = __info18;

                var info19 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Arguments,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Arguments((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Arguments",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Arguments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Text.Json.JsonElement?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info19 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement?>(options, info19);
                properties[19] = __info19;

                var info20 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).RawArguments,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_RawArguments((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "RawArguments",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("RawArguments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info20 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info20);
                properties[20] = __info20;

                var info21 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiToolCallStatus?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).ToolStatus,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_ToolStatus((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "ToolStatus",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("ToolStatus", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Bit.BlazorUI.BitAiToolCallStatus?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info21 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiToolCallStatus?>(options, info21);
                properties[21] = __info21;

                var info22 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiApprovalDecision?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Approval,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Approval((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Approval",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Approval", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Bit.BlazorUI.BitAiApprovalDecision?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info22 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiApprovalDecision?>(options, info22);
                properties[22] = __info22;

                var info23 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).ApprovalReason,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_ApprovalReason((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "ApprovalReason",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("ApprovalReason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info23 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info23);
                properties[23] = __info23;

                var info24 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).ToolStartedAt,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_ToolStartedAt((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "ToolStartedAt",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("ToolStartedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info24 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset?>(options, info24);
                properties[24] = __info24;

                var info25 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiToolOutcomeSnapshot?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Outcome,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Outcome((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Outcome",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Outcome", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Bit.BlazorUI.BitAiToolOutcomeSnapshot), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info25 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiToolOutcomeSnapshot?>(options, info25);
                properties[25] = __info25;

                var info26 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).ArtifactId,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_ArtifactId((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "ArtifactId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("ArtifactId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info26 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info26);
                properties[26] = __info26;

                var info27 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).ArtifactVersion,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_ArtifactVersion((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "ArtifactVersion",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("ArtifactVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info27 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info27);
                properties[27] = __info27;

                var info28 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).SchemaName,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_SchemaName((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "SchemaName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("SchemaName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info28 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info28);
                properties[28] = __info28;

                var info29 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).ComponentName,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_ComponentName((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "ComponentName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("ComponentName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info29 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info29);
                properties[29] = __info29;

                var info30 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Data,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Data((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Data",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Data", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Text.Json.JsonElement?), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info30 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement?>(options, info30);
                properties[30] = __info30;

                var info31 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Bit.BlazorUI.BitAiError?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::Bit.BlazorUI.BitAiPartSnapshot),
                    Converter = null,
                    Getter = static obj => ((global::Bit.BlazorUI.BitAiPartSnapshot)obj).Error,
                    Setter = (obj, value) => global::Bit.BlazorUI.BitAiJsonContext.__set_BitAiPartSnapshot_Error((global::Bit.BlazorUI.BitAiPartSnapshot)obj, value),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default,
                    PropertyName = "Error",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::Bit.BlazorUI.BitAiPartSnapshot).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Bit.BlazorUI.BitAiError), global::System.Array.Empty<global::System.Type>(), null),
                };
                global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo __info31 = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Bit.BlazorUI.BitAiError?>(options, info31);
                properties[31] = __info31;

                return properties;
            }
    }
}
