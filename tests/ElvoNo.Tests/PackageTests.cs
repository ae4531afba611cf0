/*
 * Checks the two package exporters, which turn a TrackResult or AlbumResult into a JSON document
 * and a plain-text card. Each test builds a result in memory, parses the JSON back with
 * JavaScriptSerializer to read its fields, and splits the text into lines to check labels and the
 * order of links.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace ElvoNo.Tests
{
    public class PackageTests
    {
        [Fact]
        public void TrackPackageJsonAndTextCarryTheFieldsAndLinksInCardOrder()
        {
            var track = new TrackResult { Title = "Harbour Lights", Artist = "Nordwind Collective", CoverUrl = "https://img.test/c.jpg" };
            track.Links["musiclink"] = "https://musiclink.one/t/1";
            track.Links["deezer"] = "https://deezer.test/1";
            track.Links["spotify"] = "https://open.spotify.com/track/4cJuI8tOMXTBAE2NifRMzT";

            // BuildJson is given null for the Spotify id, so the track entry carries an empty
            // spotify_track_id instead of one taken from the links. Isrc is still unset at this
            // point, so isrc comes back as JSON null.
            var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(TrackPackageExporter.BuildJson(track, null));
            Assert.Equal("allador-link-package", root["format"]);
            Assert.Equal(1, root["version"]);
            var json = (Dictionary<string, object>)((object[])root["tracks"]).Single();
            Assert.Equal(string.Empty, json["spotify_track_id"]);
            Assert.Null(json["isrc"]);
            Assert.Equal("https://img.test/c.jpg", json["cover_url"]);
            Assert.Equal(3, ((Dictionary<string, object>)json["links"]).Count);

            track.Isrc = "DEX112400001";
            // Lines are split on LF and any trailing CR is removed, so the checks hold for both
            // CRLF and LF endings.
            var lines = TrackPackageExporter.BuildText(track, "4cJuI8tOMXTBAE2NifRMzT").Split('\n').Select(line => line.TrimEnd('\r')).ToList();
            Assert.Equal("ALLADOR TRACK PACKAGE", lines[0]);
            Assert.Contains("ISRC: DEX112400001", lines);
            Assert.Contains("Spotify Track ID: 4cJuI8tOMXTBAE2NifRMzT", lines);
            var links = lines.Skip(lines.IndexOf("PLATFORM LINKS") + 1).Where(line => line.Length > 0).ToArray();
            // The links were added as musiclink, deezer, spotify, yet the card lists Spotify,
            // Deezer, MusicLink, so the exporter fixes the order and dictionary insertion order
            // does not.
            Assert.Equal(new[] { "Spotify: https://open.spotify.com/track/4cJuI8tOMXTBAE2NifRMzT", "Deezer: https://deezer.test/1", "MusicLink: https://musiclink.one/t/1" }, links);
            // Spaces become underscores, and the name is Artist_Title with a .json extension.
            Assert.Equal("Nordwind_Collective_Harbour_Lights.json", TrackPackageExporter.SafeFileName(track));
        }

        [Fact]
        public void AlbumPackageJsonAndTextCarryTheFieldsAndRefuseAnAlbumWithoutLinks()
        {
            var album = new AlbumResult { Title = "Orbit Sessions", Artist = "Mira Okafor", Upc = "4012345000028", SpotifyAlbumId = "5OrbitSessionsAlbum001" };
            album.Links["tidal"] = "https://tidal.test/a";
            album.Links["apple_music"] = "https://music.apple.com/de/album/orbit-sessions/1700000002";
            var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(AlbumPackageExporter.BuildJson(album));
            Assert.Equal("allador-album-package", root["format"]);
            var json = (Dictionary<string, object>)((object[])root["albums"]).Single();
            Assert.Equal("4012345000028", json["upc"]);
            Assert.Equal("5OrbitSessionsAlbum001", json["spotify_album_id"]);

            string text = AlbumPackageExporter.BuildText(album);
            Assert.Contains("UPC: 4012345000028", text);
            // Apple Music comes before TIDAL although tidal was added first.
            Assert.True(text.IndexOf("Apple Music: ") < text.IndexOf("TIDAL: "));
            // An AlbumResult with no links is refused with ArgumentException, so no empty package
            // is produced.
            Assert.Throws<System.ArgumentException>(() => AlbumPackageExporter.BuildJson(new AlbumResult()));
        }
    }
}
