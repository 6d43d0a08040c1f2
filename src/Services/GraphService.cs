/*
 * Resolves a person, given an e-mail or login name, to an item id in a SharePoint user list
 * through Microsoft Graph. It tries exact server-side filters first, then scans the list on the
 * client, and can finally invite the person to a drive item and search once more. Each failure is
 * written through WritePersonDiag and never thrown, so callers only ever see an id or null.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

/// <summary>
/// Generic Microsoft Graph wrapper for SharePoint-hosted lists and document libraries.
/// The upstream access token is read from <see cref="AuthManager"/>.
/// </summary>
public partial class GraphService
{
    /// <summary>
    /// Returns the matched item's id as a string, or null. It uses the e-mail, then the upn, as the
    /// identity, and takes the first match from the filter, scan and invite steps in that order.
    /// </summary>
    private async Task<string> ResolveUserLookupIdAsync(
        string siteId,
        string userInfoListId,
        string email,
        string upn,
        string displayName,
        string driveId,
        string itemId,
        bool attemptInvite)
    {
        // The e-mail wins when both are given; the upn is the identity only when the e-mail is
        // blank, and with neither there is nothing to search for.
        string identity = !string.IsNullOrWhiteSpace(email) ? email : upn;
        if (string.IsNullOrWhiteSpace(identity))
            return null;

        // Exact server-side match, first on the e-mail column, then on the login name.
        foreach (var (field, value) in new[] { ("EMail", email), ("UserName", upn) })
        {
            // A blank e-mail or upn skips only its own filter, so a user given just a upn is still
            // searched on UserName.
            if (string.IsNullOrWhiteSpace(value))
                continue;

            try
            {
                // Doubling single quotes keeps the OData string literal intact, e.g. O'Brien
                // becomes 'O''Brien' in the filter.
                var escaped = value.Replace("'", "''");
                var token = await _authManager.GetAccessTokenAsync();
                var request = new HttpRequestMessage(HttpMethod.Get,
                    GraphBase
                    + $"/sites/{siteId}/lists/{userInfoListId}/items"
                    + "?$expand=fields($select=EMail,UserName,Title)"
                    + $"&$filter=fields/{field} eq '{escaped}'&$top=1");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // This Prefer header asks SharePoint to run the $filter even when the column is
                // not indexed, which it can otherwise reject.
                request.Headers.Add("Prefer", "HonorNonIndexedQueriesWarningMayFailRandomly");

                var response = await _http.SendAsync(request);
                // An HTTP error on one field is logged and the loop moves on to the next field
                // rather than aborting the lookup.
                if (!response.IsSuccessStatusCode)
                {
                    WritePersonDiag($"Forward-lookup '{value}' on {field} HTTP {(int)response.StatusCode}");
                    continue;
                }

                var json = JObject.Parse(await response.Content.ReadAsStringAsync());
                var first = (json["value"] as JArray)?.OfType<JObject>().FirstOrDefault();
                // The list item's own id, not any field value, is the lookup id that is returned.
                var lookupId = first?["id"]?.ToString();
                if (!string.IsNullOrEmpty(lookupId))
                {
                    WritePersonDiag($"Forward-lookup '{value}' → LookupId {lookupId} (matched on {field})");
                    return lookupId;
                }

                WritePersonDiag($"Forward-lookup '{value}': $filter on {field} returned 0 results");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so the next field and the client-side scan
                // still run.
                WritePersonDiag($"Forward-lookup '{value}' on {field} EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Fallback: scan the user list on the client side.
        try
        {
            var data = await GetJsonAsync(
                $"/sites/{siteId}/lists/{userInfoListId}/items"
                + "?$expand=fields($select=EMail,UserName,Title)&$top=999");
            // A missing or non-array value is treated as an empty list, so the scan simply finds
            // nothing.
            var items = data?["value"] as JArray ?? new JArray();
            WritePersonDiag($"Forward-lookup '{identity}': falling back to client-side scan of {items.Count} UIL items");

            foreach (var item in items.OfType<JObject>())
            {
                if (item["fields"] is not JObject fields)
                    continue;

                var itemEmail = fields["EMail"]?.ToString();
                var itemUserName = fields["UserName"]?.ToString();
                if ((email != null && string.Equals(itemEmail, email, StringComparison.OrdinalIgnoreCase))
                    || (upn != null && string.Equals(itemUserName, upn, StringComparison.OrdinalIgnoreCase)))
                {
                    var lookupId = item["id"]?.ToString();
                    WritePersonDiag($"Forward-lookup '{identity}' → LookupId {lookupId} (client-side scan match)");
                    return lookupId;
                }
            }

            WritePersonDiag($"Forward-lookup '{identity}': not found in {items.Count} scanned UIL items");
        }
        catch (Exception ex)
        {
            WritePersonDiag($"Forward-lookup '{identity}' client-side scan EXCEPTION: {ex.GetType().Name}: {ex.Message}");
        }

        // Last resort: grant read access to the item so the user gets added to the list, then retry once.
        if (attemptInvite)
        {
            try
            {
                // The grant gives read access with sign-in required and sends no invitation mail.
                var body = new JObject
                {
                    ["recipients"] = new JArray(new JObject { ["email"] = identity }),
                    ["sendInvitation"] = false,
                    ["requireSignIn"] = true,
                    ["roles"] = new JArray("read")
                };

                var token = await _authManager.GetAccessTokenAsync();
                var request = new HttpRequestMessage(HttpMethod.Post,
                    GraphBase + $"/drives/{driveId}/items/{itemId}/invite");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

                var response = await _http.SendAsync(request);
                var responseText = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    WritePersonDiag($"ensureUser /invite: granted read to '{identity}' on item={itemId}; re-running forward lookup");
                    // The retry passes false for attemptInvite, so at most one invite is sent and
                    // the recursion stops after one more lookup.
                    return await ResolveUserLookupIdAsync(siteId, userInfoListId, email, upn, displayName, driveId, itemId, false);
                }

                WritePersonDiag($"ensureUser /invite HTTP {(int)response.StatusCode}: {responseText}");
            }
            catch (Exception ex)
            {
                WritePersonDiag("ensureUser /invite EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Reached when all steps fail, including any invite that failed or was not attempted.
        WritePersonDiag("Forward-lookup '" + identity + "' → NULL — Person field will be dropped from PATCH");
        return null;
    }
}
