/*
 * Checks LinkChangeSet.Compare. Platform keys match regardless of case, and each change comes out
 * as Added, Changed or Removed with its old and new URL. Matching links are only counted, and a
 * null previous track makes every new link an addition.
 */
using System.Linq;
using Xunit;

namespace ElvoNo.Tests
{
    public class LinkChangeSetTests
    {
        [Fact]
        public void CompareListsAddedChangedRemovedInCardOrderAndCountsUnchanged()
        {
            var previous = new TrackResult { Title = "T", Artist = "A" };
            previous.Links["spotify"] = "https://open.spotify.com/track/1111111111111111111111";
            previous.Links["deezer"] = "https://deezer.test/old";
            previous.Links["tidal"] = "https://tidal.test/1";
            var updated = new TrackResult { Title = "T", Artist = "A" };
            updated.Links["SPOTIFY"] = "https://open.spotify.com/track/1111111111111111111111";
            updated.Links["deezer"] = "https://deezer.test/new";
            updated.Links["apple_music"] = "https://music.apple.com/de/song/x/1";

            // spotify against SPOTIFY with equal URLs counts as unchanged. deezer has a different
            // URL, tidal is gone and apple_music is new.
            var set = LinkChangeSet.Compare(previous, updated);

            Assert.Equal(1, set.UnchangedCount);
            Assert.Equal(new[] { "apple_music", "deezer", "tidal" }, set.Changes.Select(c => c.Platform).ToArray());
            Assert.Equal(new[] { LinkChangeKind.Added, LinkChangeKind.Changed, LinkChangeKind.Removed }, set.Changes.Select(c => c.Kind).ToArray());
            Assert.Null(set.Changes[0].OldUrl);
            Assert.Equal("https://deezer.test/old", set.Changes[1].OldUrl);
            Assert.Equal("https://deezer.test/new", set.Changes[1].NewUrl);
            Assert.Null(set.Changes[2].NewUrl);
            // Compared with null, all three links of updated are listed as changes.
            Assert.Equal(3, LinkChangeSet.Compare(null, updated).Changes.Count);
        }
    }
}
