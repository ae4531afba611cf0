using System;
using System.Collections.Generic;
using System.Linq;

namespace ElvoNo
{
    /// <summary>
    /// One platform link that differs between a cached result and a refreshed one. OldUrl is null
    /// for an added link and NewUrl is null for a removed one.
    /// </summary>
    public sealed class LinkChange
    {
        public string Platform { get; set; }
        public LinkChangeKind Kind { get; set; }
        public string OldUrl { get; set; }
        public string NewUrl { get; set; }
    }

    /// <summary>
    /// The link differences a refresh would bring, shown for review before the cache is replaced.
    /// </summary>
    public sealed class LinkChangeSet
    {
        public List<LinkChange> Changes { get; private set; }
        public int UnchangedCount { get; private set; }

        private LinkChangeSet()
        {
            Changes = new List<LinkChange>();
        }

        /// <summary>
        /// Platform keys are matched without regard to case, as TrackResult.Links is keyed; URLs
        /// are compared ordinally. A null result or null Links counts as no links. Changes follow
        /// the card order: PlatformNames.Order, then the key.
        /// </summary>
        public static LinkChangeSet Compare(TrackResult previous, TrackResult updated)
        {
            var oldLinks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var newLinks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (previous != null && previous.Links != null)
                foreach (var link in previous.Links) oldLinks[link.Key] = link.Value;
            if (updated != null && updated.Links != null)
                foreach (var link in updated.Links) newLinks[link.Key] = link.Value;

            var set = new LinkChangeSet();
            var keys = oldLinks.Keys.Concat(newLinks.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(key => PlatformNames.Order(key)).ThenBy(key => key, StringComparer.Ordinal);
            foreach (string key in keys)
            {
                string oldUrl, newUrl;
                bool hadOld = oldLinks.TryGetValue(key, out oldUrl);
                bool hasNew = newLinks.TryGetValue(key, out newUrl);
                if (!hadOld)
                    set.Changes.Add(new LinkChange { Platform = key, Kind = LinkChangeKind.Added, NewUrl = newUrl });
                else if (!hasNew)
                    set.Changes.Add(new LinkChange { Platform = key, Kind = LinkChangeKind.Removed, OldUrl = oldUrl });
                else if (!string.Equals(oldUrl, newUrl, StringComparison.Ordinal))
                    set.Changes.Add(new LinkChange { Platform = key, Kind = LinkChangeKind.Changed, OldUrl = oldUrl, NewUrl = newUrl });
                else
                    set.UnchangedCount++;
            }
            return set;
        }
    }
}
