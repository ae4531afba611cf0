/*
 * Classifies the outcome of checking a link as available, redirected, unavailable or uncertain.
 */
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvoNo
{
    public enum LinkCheckState
    {
        Available,
        Redirected,
        Unavailable,
        Uncertain
    }
}
