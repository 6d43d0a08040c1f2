/*
 * Holds one attachment's id, name, byte size and text as an immutable value.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using UglyToad.PdfPig;

namespace Elsatra.Services
{
    /// <summary>
    /// Two instances are equal only when all four fields, including Text, match.
    /// </summary>
    public sealed record AiAttachment(string Id, string Name, long SizeBytes, string Text);
}
