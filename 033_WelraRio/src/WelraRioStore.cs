/*
 * Keeps one process-wide pool of store objects, matched by card type and name. A matching pooled
 * object is re-initialized with the given card and returned; otherwise a new one is built,
 * initialized and pooled. If initialize fails, the entry is dropped or never pooled, and null is
 * returned.
 */
using System;
using System.Collections;
using Melsatia.Store;

namespace WelraRio
{
    public class WelraRioStore
    {
        private static ArrayList objectPool = new ArrayList();
        private static Object _lock = new Object();
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        static public IStore getWelraRioObj()
        {
            // Skips the pool, so each call gives a separate uninitialized object.
            return new _WelraRioStore();
        }

        static public IStore Instance(Cards card)
        {
            _WelraRioStore obj;

            // All pool reads and writes happen under this lock, so two callers with the same card
            // cannot both add an entry.
            lock (_lock)
            {
                foreach (_WelraRioStore o in objectPool)
                {
                    if (o.getCards().cardType == card.cardType && o.getCards().cardName == card.cardName)
                    {
                        if (o.initialize(card))
                            return o;
                        else
                        {
                            // This removal is allowed inside the foreach only because the method
                            // returns before the loop goes on.
                            objectPool.Remove(o);
                            return null;
                        }
                    }
                }

                // Otherwise, if the object does not exist, create it
                obj = new _WelraRioStore();
                if (!obj.initialize(card))
                    return null;
                objectPool.Add(obj);
                return obj;
            }
        }
    }
}
