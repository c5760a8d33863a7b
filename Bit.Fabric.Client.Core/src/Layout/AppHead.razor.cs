using Microsoft.AspNetCore.Components;
using Bit.Fabric.Shared.Infrastructure.Services;

namespace Bit.Fabric.Client.Core.Components.Layout;

public partial class AppHead : ComponentBase
{
}
