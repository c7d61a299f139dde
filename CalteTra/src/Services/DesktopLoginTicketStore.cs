/*
 * Issues short-lived, single-use tickets that each map to a token. Create stores the token under a
 * random URL-safe key for LifetimeSeconds, and TryRedeem exchanges that key for the token at most
 * once. Expired entries are swept on each Create. The concurrent dictionary lets both methods run
 * from several threads at once.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;

namespace CalteTra.Services
{
    public sealed class DesktopLoginTicketStore
    {
        public const int LifetimeSeconds = 30;
        private readonly ConcurrentDictionary<string, LoginTicket> _tickets = new ConcurrentDictionary<string, LoginTicket>();

        public string Create(string token)
        {
            RemoveExpired();
            string ticket;
            // Loops only if TryAdd finds the generated key already present, so every returned
            // ticket is unique among stored entries.
            do
            {
                // 32 random bytes encode to a 43-character base64url string without padding.
                ticket = WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
            }
            while (!_tickets.TryAdd(ticket, new LoginTicket(token, DateTimeOffset.UtcNow.AddSeconds(LifetimeSeconds))));
            return ticket;
        }

        public bool TryRedeem(string ticket, out string token)
        {
            token = null;
            LoginTicket entry;
            // Removing before the expiry check consumes the ticket on the first attempt, so a
            // ticket can never be redeemed twice, even if it has expired.
            if (string.IsNullOrWhiteSpace(ticket) || !_tickets.TryRemove(ticket, out entry))
            {
                return false;
            }
            // Strict comparison: a ticket redeemed exactly at ExpiresAt still succeeds.
            if (entry.ExpiresAt < DateTimeOffset.UtcNow)
            {
                return false;
            }
            token = entry.Token;
            return true;
        }

        private void RemoveExpired()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A ConcurrentDictionary may be enumerated while entries are removed, so the sweep
            // does not throw.
            foreach (System.Collections.Generic.KeyValuePair<string, LoginTicket> pair in _tickets)
            {
                if (pair.Value.ExpiresAt < now)
                {
                    LoginTicket removed;
                    _tickets.TryRemove(pair.Key, out removed);
                }
            }
        }

        private sealed record LoginTicket(string Token, DateTimeOffset ExpiresAt);
    }
}
