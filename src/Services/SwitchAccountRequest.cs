namespace Elsatra.Services;

/// <summary>Request to switch to a specific account.</summary>
internal record SwitchAccountRequest(string AccountId);
