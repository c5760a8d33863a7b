using Microsoft.AspNetCore.Components.Forms;

namespace Bit.Fabric.Client.Core.Components.Common;

/// <summary>
/// Validates an edit form's model by its data annotations.
/// </summary>
public class AppDataAnnotationsValidator : DataAnnotationsValidator
{
}
