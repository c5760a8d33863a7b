/*
 * Holds the list of cited pages as a read-only lookup from a short id to a CompareSource. The
 * lookup is built once, when the class is first used. The comparison builders cite entries by id,
 * for example "LOV-7" or "AG-5", so every id written in those builders must match a key here
 * exactly. ToDictionary uses the default string comparer, so that match is case-sensitive. Each id
 * cited in the builders shown does appear as a key below.
 */
namespace Bit.Fabric.Client.Core.Components.Pages.Home.Compare.Data;

/// <summary>
/// Static and stateless apart from the one property, so every page shares the same instance of the
/// lookup.
/// </summary>
public static class CompareSources
{
    /// <summary>
    /// The array is keyed by each entry's Id through ToDictionary, which throws an
    /// ArgumentException when an id repeats. Because this runs in a static property initializer, a
    /// repeated id surfaces as a TypeInitializationException on the first access to All, not at the
    /// line that adds the entry. New ids must therefore stay unique across every prefix group,
    /// including the INC- entries that sit apart from their product group. Most entries carry one
    /// address, but some carry two, such as REP-9 and the KIT- entries, for a citation that spans
    /// two pages. The IReadOnlyDictionary type gives callers lookup without the mutating members.
    /// </summary>
    public static IReadOnlyDictionary<string, CompareSource> All { get; } = new CompareSource[]
    {
        new("LOV-1", "Lovable documentation: Subscription plans", "https://docs.lovable.dev/introduction/subscription-plans"),
        new("LOV-3", "Lovable documentation: Low credit balance and out-of-credits recovery", "https://docs.lovable.dev/introduction/out-of-credits"),
        new("LOV-4", "Lovable documentation: Deployment, hosting and ownership", "https://docs.lovable.dev/tips-tricks/deployment-hosting-ownership"),
        new("LOV-5", "Lovable documentation: External deployment and hosting", "https://docs.lovable.dev/tips-tricks/external-deployment-hosting"),
        new("LOV-7", "Lovable documentation: Lovable Cloud", "https://docs.lovable.dev/features/cloud"),
        new("LOV-9", "Lovable documentation index", "https://docs.lovable.dev/llms.txt"),
        new("LOV-14", "Lovable pricing", "https://lovable.dev/pricing"),

        new("BOLT-1", "Bolt pricing", "https://bolt.new/pricing"),
        new("BOLT-2", "Bolt help center: Tokens", "https://support.bolt.new/account/tokens"),
        new("BOLT-4", "Bolt help center: Hosting plans", "https://support.bolt.new/bolt-cloud/hosting/plans"),
        new("BOLT-5", "Bolt help center: Bolt Database, advanced", "https://support.bolt.new/bolt-cloud/database/advanced"),
        new("BOLT-6", "Bolt help center: Expo", "https://support.bolt.new/integrations/expo"),
        new("BOLT-7", "Bolt help center index", "https://support.bolt.new/llms.txt"),

        new("B44-1", "Base44 pricing", "https://base44.com/pricing"),
        new("B44-2", "Base44 documentation: GitHub", "https://docs.base44.com/developers/app-code/local-development/github"),
        new("B44-3", "Base44 documentation: eject", "https://docs.base44.com/developers/references/cli/commands/eject"),
        new("B44-4", "Base44 documentation: what its built-in services cost", "https://docs.base44.com/developers/backend/overview/pricing"),
        new("B44-5", "Base44 documentation: Uploading to app stores", "https://docs.base44.com/documentation/building-your-app/uploading-to-app-stores"),
        new("B44-6", "Base44 documentation: Local development", "https://docs.base44.com/developers/backend/overview/local-dev/local-development-overview"),
        new("B44-7", "Base44 privacy policy", "https://base44.com/privacy-policy"),

        new("REP-1", "Replit pricing", "https://replit.com/pricing"),
        new("REP-2", "Replit documentation: Pricing and plans", "https://docs.replit.com/help/pricing-and-plans"),
        new("REP-3", "Replit documentation: AI billing", "https://docs.replit.com/billing/ai-billing"),
        new("REP-4", "Replit documentation: Starter plan", "https://docs.replit.com/billing/plans/starter-plan"),
        new("REP-5", "Replit documentation: Managing spend", "https://docs.replit.com/billing/managing-spend"),
        new("REP-7", "Replit documentation: Bring your own cloud", "https://docs.replit.com/teams/bring-your-own-cloud"),
        new("REP-8", "Replit documentation: August cloud billing updates", "https://docs.replit.com/billing/aug-cloud-billing-updates"),
        new("REP-9", "Replit documentation: Mobile apps and publishing to iOS",
            "https://docs.replit.com/build/mobile-app", "https://docs.replit.com/build/mobile-publish-ios"),
        new("REP-10", "Replit documentation: Connect your repository", "https://docs.replit.com/build/code/connect-your-repository"),
        new("REP-13", "Replit documentation: Database", "https://docs.replit.com/help/database"),

        new("INC-7", "Replit blog: A safer way to vibe code with Replit databases", "https://replit.com/blog/introducing-a-safer-way-to-vibe-code-with-replit-databases"),

        new("V0-1", "v0 pricing", "https://v0.app/pricing"),
        new("V0-2", "v0 documentation", "https://v0.app/docs/llms.txt"),

        new("AG-1", "Claude pricing", "https://claude.com/pricing"),
        new("AG-5", "GitHub Copilot plans", "https://github.com/features/copilot/plans"),
        new("AG-8", "ChatGPT pricing", "https://learn.chatgpt.com/docs/pricing"),
        new("AG-10", "Google Developers Blog: Transitioning Gemini CLI to Antigravity CLI",
            "https://developers.googleblog.com/an-important-update-transitioning-gemini-cli-to-antigravity-cli/"),

        new("KIT-1", "ShipFast and its license", "https://shipfa.st/", "https://shipfa.st/license"),
        new("KIT-2", "Makerkit pricing and license", "https://makerkit.dev/pricing", "https://makerkit.dev/license"),
        new("KIT-3", "supastarter and its license", "https://supastarter.dev/", "https://supastarter.dev/legal/license"),

        new("INC-4", "UpGuard: Systemic data exposure in Supabase apps",
            "https://www.upguard.com/blog/everything-everywhere-systemic-data-exposure-in-supabase-apps")
    }.ToDictionary(source => source.Id);
}
