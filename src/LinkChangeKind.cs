/*
 * Classifies a link difference as added, changed or removed.
 */
using System.Windows.Forms;

namespace ElvoNo
{
    public enum LinkChangeKind
    {
        Added,
        Changed,
        Removed
    }
}
