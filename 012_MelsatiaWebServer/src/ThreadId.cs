/*
 * Wraps a single integer id in a mutable reference-type holder.
 */
namespace Melsatia.WebServer
{
    public class ThreadId
    {
        public int id;
    }
}
