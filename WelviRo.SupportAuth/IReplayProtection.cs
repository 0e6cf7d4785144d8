using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviRo.SupportAuth;

/// <summary>Counts the entries made with one token id (<c>jti</c>).</summary>
public interface IReplayProtection
{
    /// <summary>Records one use of <paramref name="jti"/>; false once it has been used <paramref name="maxUses"/> times.</summary>
    bool TrySee(string jti, DateTimeOffset expiresAt, int maxUses);
}

/// <summary>Process-local replay protection; entries are forgotten after the token expires.</summary>
public sealed class InMemoryReplayProtection : IReplayProtection
{
    private readonly Dictionary<string, (int Uses, DateTimeOffset ExpiresAt)> _seen = new(StringComparer.Ordinal);
    private readonly TimeProvider _time;

    public InMemoryReplayProtection(TimeProvider time) => _time = time;

    public bool TrySee(string jti, DateTimeOffset expiresAt, int maxUses)
    {
        // One lock covers pruning, counting and recording, so two concurrent requests can never
        // both take a token's last allowed use.
        lock (_seen)
        {
            var now = _time.GetUtcNow();
            // The keys are copied with ToList before removal because removing from a dictionary
            // while enumerating it throws. Entries stay only until their token expires.
            foreach (var expired in _seen.Where(kv => kv.Value.ExpiresAt < now).Select(kv => kv.Key).ToList())
                _seen.Remove(expired);

            var uses = _seen.TryGetValue(jti, out var entry) ? entry.Uses : 0;
            // A maxUses of zero or less refuses every call. With maxUses 2, the first two calls
            // succeed and the third fails.
            if (uses >= maxUses) return false;
            _seen[jti] = (uses + 1, expiresAt);
            return true;
        }
    }
}
