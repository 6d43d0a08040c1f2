/*
 * Holds small helpers: ArgumentParts pairs a ToolCallBuilder with a list of text parts, and
 * ToMatch turns a search result into an EntityMatch labelled "Folder" or "File".
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Elsatra.Services;

public partial class ElsatraAIService
{
    private struct ArgumentParts
    {
        public ToolCallBuilder call;
        public List<string> parts;
    }

    private static EntityMatch ToMatch(Elsatra.Models.SearchResultDto r) =>
        new(r.IsFolder ? "Folder" : "File", r.NodeId, r.FileName, r.ParentFolderName, r.Source.ToString(), r.FilePath);
}
