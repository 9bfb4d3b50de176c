/*
 * Lists search request kinds, with explicit numbers 0, 1 and 3.
 */
namespace Melsatia.WebServer
{
    public enum SearchType
    {
        search = 0,
        browseui = 1,
        editorpick = 3
    }
}
