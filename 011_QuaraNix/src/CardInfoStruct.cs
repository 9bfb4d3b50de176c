/*
 * Mutable holder for one storage card's name, path, space figures, library size and store link,
 * filled by CardInfo.getAllCards.
 */
namespace QuaraNix
{
    public class CardInfoStruct
    {
           public string cardname;
           public string directoryName;
           public long freeSpace = 0;
           public long totalSpace = 0;
           public long librarysize = 0;
           public string storeId = "";
           public Melsatia.Store.Subscription[] subs = null;
           public string userId = "";
    }
}
