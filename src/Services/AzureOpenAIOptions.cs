/*
 * Carries chat endpoint settings, with an optional scope and optional model labels.
 */
namespace Elsatra.Services;

public sealed record AzureOpenAIOptions(string ChatUrl, string SubscriptionKey, string DeploymentName,
    ScopeContext? Scope = null, string? AliasModel = null, string? DisplayModel = null, string? PlannerCatalogId = null)
{
    /// <summary>
    /// Whitespace-only values count as missing, so all three required strings must hold text.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ChatUrl)
        && !string.IsNullOrWhiteSpace(SubscriptionKey)
        && !string.IsNullOrWhiteSpace(DeploymentName);
}
