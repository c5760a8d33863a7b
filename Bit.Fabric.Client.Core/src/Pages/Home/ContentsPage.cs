/*
 * Serves the inherited features page at /contents, with or without a culture prefix, and marks it
 * as the old home page.
 */
using Microsoft.AspNetCore.Components;
using Bit.Fabric.Shared.Infrastructure.Attributes;

namespace Bit.Fabric.Client.Core.Components.Pages.Home;

[Route("/contents")]
[Route("{culture:nonfile?}/contents")]
[AppResponseCache(SharedMaxAge = 60 * 60 * 24, MaxAge = 60 * 5)]
public class ContentsPage : FeaturesPage
{
    protected override bool IsOldHomePage => true;
}
