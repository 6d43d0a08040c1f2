/*
 * Private records and small static helpers for ElsatraAIService: search filters, account labels,
 * shortened name lists, navigation response frames, quoted argument parts, and records for
 * transfers and pending actions. StreamNavigateResponse builds a JSON payload and yields a status
 * frame, a navigate frame and a done frame, in that order.
 */
using Elsatra.Models;
using System.Collections.Concurrent;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Path = System.IO.Path;

namespace Elsatra.Services
{
    public partial class ElsatraAIService
    {
        private sealed partial record SearchFilters(
            IReadOnlyList<string> Extensions,
            DateTimeOffset? ModifiedAfter,
            DateTimeOffset? ModifiedBefore,
            long? MinSizeBytes,
            long? MaxSizeBytes)
        {
            /// <summary>
            /// True when at least one filter is set; an empty or null extension list counts as
            /// unset, since null?.Count &gt; 0 is false.
            /// </summary>
            public bool Any => Extensions?.Count > 0 || ModifiedAfter != null || ModifiedBefore != null
                || MinSizeBytes != null || MaxSizeBytes != null;
        }

        /// <summary>
        /// With a blank TenantName the label is only the email; otherwise it is the name, or the
        /// email if the name is null, joined to the tenant, so name "A" and tenant "T" give "A ·
        /// T".
        /// </summary>
        internal static string DescribeAccount(AccountInfo x)
            => !string.IsNullOrWhiteSpace(x.TenantName)
                ? $"{x.Name ?? x.Email} · {x.TenantName}"
                : x.Email;

        private static string FormatNameList(IReadOnlyList<BulkItem> list, Func<BulkItem, string> pick)
        {
            if (list == null || list.Count == 0) return string.Empty;
            // At most five names are shown: 8 items give "a, b, c, d, e, +3 more", while 3 items
            // give extra = -2 and no suffix.
            var shown = list.Take(5).Select(pick);
            var extra = list.Count - 5;
            return string.Join(", ", shown) + (extra > 0 ? $", +{extra} more" : string.Empty);
        }

        /// <summary>
        /// Only "File", in any casing, maps to OfficePreview; every other type, null included, maps
        /// to Explorer.
        /// </summary>
        internal static string EntityViewName(string etype) =>
            string.Equals(etype, "File", StringComparison.OrdinalIgnoreCase) ? "OfficePreview" : "Explorer";

        internal static IEnumerable<string> StreamNavigateResponse(
            string view, string etype, string id, string nm, string url)
        {
            var p = new JObject
            {
                ["targetView"] = view,
                ["entityType"] = etype,
                ["entityId"] = id,
                ["entityName"] = NoBrackets(nm),
                ["entityUrl"] = url
            };
            var n = string.IsNullOrWhiteSpace(etype) ? null : etype;
            // The entity is named only when both type and name are non-blank, as in "Opening File
            // 'x'..."; otherwise the status names the view.
            var status = n != null && !string.IsNullOrWhiteSpace(nm)
                ? $"Opening {n} '{NoBrackets(nm)}'..."
                : "Navigating to " + view + "...";
            yield return Frame.Status(status);
            yield return Frame.Navigate(p);
            yield return Frame.Done;
        }

        private static void AddIfPresent(string argKey, string label, ref ArgumentParts a)
        {
            // A missing or blank argument adds nothing; a present one appends label="value" to the
            // parts held by the ref struct.
            var v = TryGetArg(a.call, argKey);
            if (!string.IsNullOrWhiteSpace(v)) a.parts.Add(label + "=\"" + v + "\"");
        }

        private sealed record TransferPlan(
            string SourceAccountId,
            IReadOnlyList<BulkItem> Files,
            string DestAccountId,
            string DestFolderId,
            string DestLabel,
            IReadOnlyList<string> Conflicts);

        private sealed record PendingAction(
            JArray Messages,
            string ToolCallId,
            string Op,
            string SourceItemId,
            string SourceName,
            string DestinationFolderId,
            string DestinationName,
            string NewItemName,
            string Summary,
            IReadOnlyList<BulkItem>? Items = null,
            byte[]? Payload = null,
            string? ContentType = null,
            string? DocType = null,
            string? BeforeText = null,
            string? AfterText = null,
            string? DestAccountId = null,
            string? ConflictBehavior = null);

        private sealed record BulkItem(string Id, string Name, string NewName);
    }
}
