/*
 * Lists four history actions: none, load from cache, refresh from API, refresh checked from API.
 */
using System.Windows.Forms;

namespace ElvoNo
{
    public enum HistoryAction
    {
        None,
        LoadFromCache,
        RefreshFromApi,
        RefreshCheckedFromApi
    }
}
