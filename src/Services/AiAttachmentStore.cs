using System.Collections.Concurrent;

namespace Elsatra.Services;

// Holds transient raw attachment content (e.g. email .eml bodies) that the AI tool
// model may expand into the context via read_attachment_part, instead of embedding
// it inline in the prompt. Entries are evicted after a TTL and are size-capped.
public sealed class AiAttachmentStore
{
    private static readonly TimeSpan Ttl = TimeSpan.FromHours(3);
    private const int MaxEntries = 60;

    private readonly ConcurrentDictionary<string, (AiAttachment Attachment, DateTime StoredAt)> _store = new();

    public AiAttachment Add(string name, long sizeBytes, string text)
    {
        // Eviction runs only here, before the insert, so the store can hold MaxEntries + 1 entries
        // after this call.
        Evict();
        var id = Guid.NewGuid().ToString("N");
        var att = new AiAttachment(id, name, sizeBytes, text);
        _store[id] = (att, DateTime.UtcNow);
        return att;
    }

    /// <summary>
    /// The age is not checked here, so an expired entry is still returned until the next Add evicts
    /// it.
    /// </summary>
    public AiAttachment? Get(string id)
        => _store.TryGetValue(id, out var entry) ? entry.Attachment : null;

    public void Remove(string id) => _store.TryRemove(id, out _);

    private void Evict()
    {
        var cutoff = DateTime.UtcNow - Ttl;
        foreach (var kv in _store)
            if (kv.Value.StoredAt < cutoff)
                _store.TryRemove(kv.Key, out _);
        // Oldest first: with 65 entries left after the TTL pass, the 5 oldest are removed.
        if (_store.Count > MaxEntries)
            foreach (var kv in _store.OrderBy(k => k.Value.StoredAt).Take(_store.Count - MaxEntries))
                _store.TryRemove(kv.Key, out _);
    }
}
