using System.Collections.Generic;
using System.Threading.Tasks;
using Elsatra.Models;

namespace Elsatra.Services;

/// <summary>
/// Defines the interface for providers that execute search queries against a specific data source.
/// </summary>
public interface ISearchProvider
{
    /// <summary>
    /// Executes the search and returns results.
    /// </summary>
    /// <param name="query">The search query string.</param>
    /// <param name="userId">The user identifier (read from the currently signed-in configuration).</param>
    /// <returns>A collection of search results from this provider.</returns>
    Task<IEnumerable<SearchResultDto>> SearchAsync(string query, string userId);
}
