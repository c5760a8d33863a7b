/*
 * Builds one caption string for an id by joining each scene's caption with spaces, then turning
 * whitespace-separated ellipsis pairs into a comma.
 */
using System.Linq;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;
using Bit.Fabric.Shared.Resources;

namespace Bit.Fabric.Client.Films.Components
{
    public sealed partial class AppHomeFilms(IStringLocalizer<AppStrings> localizer)
    {
        public string CaptionsOf(string id)
        {
            string captions = string.Join(" ", Of(id).Select(scene => scene.Caption));
            // Example: captions "Wait..." and "…then" join to "Wait... …then", which becomes
            // "Wait, then".
            return System.Text.RegularExpressions.Regex.Replace(captions, @"(\.\.\.|…)\s+(\.\.\.|…)", ", ");
        }
    }
}
