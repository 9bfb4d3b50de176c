/*
 * Splits the incoming messages of one connection into two blocking queues according to their
 * leading numeric code. MessageSwitcher.Start loops on ReceiveData and parses the first field. It
 * hands the whole buffer to MessageQueue.AddDataForDev for codes below 100, or to AddDataForMUS
 * otherwise. Consumers block in devGetData or musGetData until an item arrives. On a read of zero
 * bytes, a negative code or any exception, Stop releases both queues so that waiting consumers get
 * null, closes the connection and invokes the disconnect callback.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using DeviceClientCommunicator;


namespace WrapperServices
{
    /// <summary>
    /// Each queue pairs a counter with an AutoResetEvent so that together they act as a counting
    /// semaphore. The counter equals items added minus get calls made, and a negative value means a
    /// consumer is waiting.
    /// </summary>
    public class MessageQueue
    {
        AutoResetEvent m_MUSDataRecv;
        AutoResetEvent m_DeviceWebInfo;
        System.Collections.Queue musQueue;
        System.Collections.Queue devInfoQueue;

        /// <summary>
        /// Once ReleaseAll sets this flag nothing here clears it, so every later get call returns
        /// null immediately.
        /// </summary>
        bool connectionBroken;
        QueueObject musObj;
        QueueObject devInfoObj;

        object musSync;
        object devInfoSync;
        int musCount, devInfoCount;

        public MessageQueue()
        {
            m_MUSDataRecv = new AutoResetEvent(false);
            m_DeviceWebInfo = new AutoResetEvent(false);            
            musQueue = new System.Collections.Queue(2);
            devInfoQueue = new System.Collections.Queue(2);
            
            connectionBroken = false;
            musCount = devInfoCount = 0;
            musSync = new object();
            devInfoSync = new object();
        }

        /// <summary>
        /// Trace on an empty queue: the count goes from 0 to -1 and the caller waits. AddDataForMUS
        /// then raises the count to 0, which is below 1, so it sets the event and this call wakes
        /// and dequeues. If the item arrived first, the count goes from 1 to 0 and there is no
        /// wait. After ReleaseAll the result is null with bytesRead 0.
        /// </summary>
        public byte[] musGetData(out int bytesRead)
        {
            // The decrement runs even after the connection breaks, because the counter is
            // evaluated before the flag.
            if (TestnDecrement(ref musSync, ref musCount) && !connectionBroken)
            {
                m_MUSDataRecv.WaitOne();
            }            
            if (connectionBroken)
            {
                bytesRead = 0;
                return null;
            }
            // The counter uses the same lock object, so a dequeue never interleaves with an
            // enqueue or a count change.
            lock (musSync) { musObj = (QueueObject)musQueue.Dequeue(); }
            bytesRead = musObj.bytesRead;
            return musObj.buffer;
        }

        /// <summary>
        /// Uses the same protocol as musGetData, applied to the device queue, its counter and its
        /// event.
        /// </summary>
        public byte[] devGetData(out int bytesRead)
        {
            if (TestnDecrement(ref devInfoSync, ref devInfoCount) && !connectionBroken)
            {
                m_DeviceWebInfo.WaitOne();
            }
            if (connectionBroken)
            {
                bytesRead = 0;
                return null;
            }
            lock (devInfoSync) { devInfoObj = (QueueObject)devInfoQueue.Dequeue(); }
            bytesRead = devInfoObj.bytesRead;
            return devInfoObj.buffer;
        }

        public void AddDataForMUS(byte[] buffer, int bytesRead)
        {
            QueueObject obj = new QueueObject();
            obj.buffer = buffer;
            obj.bytesRead = bytesRead;

            // The item is queued before the counter rises, so a consumer woken by the event always
            // finds an item to dequeue.
            lock (musSync) { musQueue.Enqueue(obj); }

            // True only when the count was negative beforehand, which means a consumer already
            // decremented it and is blocked.
            if (TestnIncrement(ref musSync, ref musCount))
            {
                m_MUSDataRecv.Set();
            }
        }

        public void AddDataForDev(byte[] buffer, int bytesRead)
        {
            QueueObject obj = new QueueObject();
            obj.buffer = buffer;
            obj.bytesRead = bytesRead;

            lock (devInfoSync) { devInfoQueue.Enqueue(obj); }

            if (TestnIncrement(ref devInfoSync, ref devInfoCount))
            {
                m_DeviceWebInfo.Set();
            }
        }

        /// <summary>
        /// Wakes one consumer blocked on each queue; from then on, the get methods return null
        /// instead of data.
        /// </summary>
        public void ReleaseAll()
        {
            connectionBroken = true;
            m_MUSDataRecv.Set();
            m_DeviceWebInfo.Set();
        }


        /// <summary>
        /// Returns true when no queued item was left for this caller, which means the caller must
        /// wait for a signal.
        /// </summary>
        private bool TestnDecrement(ref object SyncObj, ref int count)
        {
            bool ret;
            lock (SyncObj)
            {
                count--;
                if (count < 0)
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true when the new count is still 0 or lower, which means a consumer had already
        /// decremented it and is waiting.
        /// </summary>
        private bool TestnIncrement(ref object SyncObj, ref int count)
        {
            bool ret;
            lock (SyncObj)
            {
                count++;
                if (count < 1)
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// The buffer can be longer than the message itself; bytesRead marks how many of its bytes are
    /// valid.
    /// </summary>
    public class QueueObject
    {
        public byte[] buffer;
        public int bytesRead;
        
        public QueueObject()
        {
        }
    }

    /// <summary>
    /// Start(object) matches the WaitCallback signature, so the receive loop can be queued on a
    /// thread-pool thread.
    /// </summary>
    public class MessageSwitcher
    {
        IConnection conn;
        byte[] buffer;
        int bytesRead;
        MessageQueue mq;        
        WaitCallback disconnected;       
        bool serviceRunning;

        int action;
        int start;
        int length;
        string temp;

        public MessageSwitcher(IConnection conn, MessageQueue mq, WaitCallback wc)
        {
            this.conn = conn;
            this.mq = mq;
            this.disconnected = wc;
            start = length = 0;
            temp = string.Empty;
            serviceRunning = true;
        }

        public void Start()
        {
            this.Start(null);
        }

        /// <summary>
        /// Runs until serviceRunning becomes false or reading fails. Setting ServiceRunning to
        /// false ends the loop only after the current ReceiveData call returns.
        /// </summary>
        public void Start(object o)
        {
            try
            {
                while (serviceRunning)
                {
                    buffer = conn.ReceiveData(out bytesRead);

                    // A read of zero or fewer bytes is treated as the end of the connection.
                    if (bytesRead < 1)
                    {                        
                        this.Stop();                        
                        return;
                    }

                    start = 0;
                    // Reads the code starting from offset 0. An empty first field yields -1, and
                    // non-numeric text throws into the catch below; both paths stop the service.
                    action = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);                    
                    if(action < 0)
                    {
                        this.Stop();
                        return;
                    }

                    // A buffer beginning with 3\r\n goes to the device queue, and one beginning
                    // with 109\r\n goes to the MUS queue. The full buffer, code field included, is
                    // queued, so consumers parse it again from offset 0.
                    if (action < 100)
                    {
                        mq.AddDataForDev(buffer, bytesRead);
                    }
                    else
                    {

                        mq.AddDataForMUS(buffer, bytesRead);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in MessageSwitcher, " + ex.Message);
                this.Stop();
            }
        }

        public bool ServiceRunning
        {
            get
            {
                return this.serviceRunning;
            }
            set
            {
                this.serviceRunning = value;
            }
        }

        /// <summary>
        /// The order matters. ReleaseAll runs first so that blocked consumers return null, then the
        /// connection is closed if it reports itself connected, and finally the callback is invoked
        /// with a null state.
        /// </summary>
        public void Stop()
        {
            Console.WriteLine("Stopping service");
            this.serviceRunning = false;
            
            mq.ReleaseAll();
            if (conn.IsConnected)
            {
                conn.Close();
            }

            disconnected(null);
        }       
    }
}
