/*
 * Distinguishes three kinds of track input: Spotify, Apple Music and ISRC.
 */
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElvoNo
{
    public enum TrackInputKind { Spotify, AppleMusic, Isrc }
}
