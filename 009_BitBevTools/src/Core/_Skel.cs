namespace Bit.BevTools.SourceMap { internal static class _Placeholder { } }
namespace Bit.BevTools
{
public sealed partial class BevToolsServiceInfo { }
public partial class BevToolsPanel : Microsoft.AspNetCore.Components.ComponentBase { }
public sealed partial class BevToolsOverheadMeter { }
public sealed partial class BevToolsLoggerProvider { }
public sealed partial class BevToolsBrowserState { }
}
namespace Bit.BevTools
{
public sealed partial class BevToolsObjectInspector { internal BevToolsObjectInspector(BevToolsSession session) { } }
}
