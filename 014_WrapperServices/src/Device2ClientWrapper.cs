/*
 * Sends download and delete progress notices over a shared IConnection through one lazily created
 * instance. Callers assign Connection, and optionally Id, MessageQ and MessageSwitcherObject,
 * before use; Initialize only reports whether a connection has been assigned. Each notify method
 * writes the numeric Action code, then Id, then its own arguments, with every field followed by
 * OwnMarshaller.DELIMITER. It sends the UTF-8 bytes only while the connection reports itself
 * connected, so a notice issued during a disconnect is dropped without an error.
 */
using System;
using System.Text;
using DeviceClientCommunicator;

namespace WrapperServices
{
    public class Device2ClientWrapper
    {
        /// <summary>
        /// This value is sent as the second field of every notice and stays empty until Id is set.
        /// </summary>
        string id = "";
        
        IConnection clientConn;
        MessageQueue mq;
        MessageSwitcher ms;
        Encoding uEncoder = new UTF8Encoding();
        

        String temp;
        byte[] buffer;
        int bytesRead;
        int start;
        int length;
        int action;

        private static Device2ClientWrapper _self;
        /// <summary>
        /// The instance is created on the first read and reused afterwards, so every caller shares
        /// the same connection and id.
        /// </summary>
        public static Device2ClientWrapper Instance
        {
            get
            {
                if (_self == null)
                {
                    _self = new Device2ClientWrapper();
                }
                return _self;
            }
        }

        public IConnection Connection
        {
            get
            {
                return this.clientConn;
            }
            set
            {
                this.clientConn = value;
            }
        }

        public MessageSwitcher MessageSwitcherObject
        {
            get
            {
                return ms;
            }
            set
            {
                ms = value;
            }
        }

        public MessageQueue MessageQ
        {
            get
            {
                return mq;
            }
            set
            {
                mq = value;
            }
        }

        /// <summary>
        /// This is false both when no connection has been assigned and when the assigned one
        /// reports that it is not connected.
        /// </summary>
        public bool isConnected
        {
            get
            {
                return (this.clientConn != null && this.clientConn.IsConnected);
            }
        }

        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        private Device2ClientWrapper()
        {
        }

        /// <summary>
        /// Performs no setup; a true result only means that Connection was assigned before the
        /// call.
        /// </summary>
        public bool Initialize()
        {
            if (clientConn == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Closes only a connection that reports itself connected, and leaves the connection object
        /// assigned.
        /// </summary>
        public void Stop()
        {
            if (clientConn != null && clientConn.IsConnected)
            {
                clientConn.Close();
            }
        }

        /// <summary>
        /// For id A, subscription S, 3 parts and store X, this builds 109\r\nA\r\nS\r\n3\r\nX\r\n.
        /// Connection must be assigned first, because IsConnected is read without a null check.
        /// </summary>
        public void doNotifyDownloadStarted(string nameOfSubscription, string totalParts, string storeName)
        {
            StringBuilder strb = new StringBuilder();
            strb.Append((int)ApiList.Action.doNotifyDownloadStarted);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(id);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(nameOfSubscription);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(totalParts);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(storeName);
            strb.Append(OwnMarshaller.DELIMITER);
            if (this.clientConn.IsConnected)
            {
                // GetByteCount returns the UTF-8 byte length, which matches the encoded array
                // handed to SendData. That length differs from the string length once any field
                // holds non-ASCII text.
                clientConn.SendData(Encoding.UTF8.GetBytes(strb.ToString()), 0, Encoding.UTF8.GetByteCount(strb.ToString()));
            }
        }

        public void doNotifyDownloadFinished(string nameOfSubscription, string storeName, bool success, bool outOfSpace, bool someException)
        {
            StringBuilder strb = new StringBuilder();
            strb.Append((int)ApiList.Action.doNotifyDownloadFinished);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(id);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(nameOfSubscription);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(storeName);
            strb.Append(OwnMarshaller.DELIMITER);
            // StringBuilder writes bool values as True or False, which is the form
            // OwnMarshaller.getBoolean accepts through Convert.ToBoolean.
            strb.Append(success);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(outOfSpace);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(someException);
            strb.Append(OwnMarshaller.DELIMITER);
            if (this.clientConn.IsConnected)
            {
                clientConn.SendData(Encoding.UTF8.GetBytes(strb.ToString()), 0, Encoding.UTF8.GetByteCount(strb.ToString()));
            }
        }

        /// <summary>
        /// Sent with code 112 (downloadProgress); completedParts is passed through as text without
        /// any check.
        /// </summary>
        public void progressBar(String nameOfSubscription, String completedParts)
        {
            StringBuilder strb = new StringBuilder();
            strb.Append((int)ApiList.Action.downloadProgress);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(id);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(nameOfSubscription);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(completedParts);
            strb.Append(OwnMarshaller.DELIMITER);
            if (this.clientConn.IsConnected)
            {
                clientConn.SendData(Encoding.UTF8.GetBytes(strb.ToString()), 0, Encoding.UTF8.GetByteCount(strb.ToString()));
            }
        }

        public void deleteStarted(string nameOfSubscription, string storeName)
        {
            StringBuilder strb = new StringBuilder();
            strb.Append((int)ApiList.Action.deleteStarted);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(id);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(nameOfSubscription);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(storeName);
            strb.Append(OwnMarshaller.DELIMITER);
            if (this.clientConn.IsConnected)
            {
                clientConn.SendData(Encoding.UTF8.GetBytes(strb.ToString()), 0, Encoding.UTF8.GetByteCount(strb.ToString()));
            }
        }

        /// <summary>
        /// Unlike deleteStarted, this notice carries no subscription name: only code 114, the id,
        /// the store name and the result.
        /// </summary>
        public void deleteEnded(string storeName, bool success)
        {
            StringBuilder strb = new StringBuilder();
            strb.Append((int)ApiList.Action.deleteEnded);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(id);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(storeName);
            strb.Append(OwnMarshaller.DELIMITER);
            strb.Append(success);
            strb.Append(OwnMarshaller.DELIMITER);
            if (this.clientConn.IsConnected)
            {
                clientConn.SendData(Encoding.UTF8.GetBytes(strb.ToString()), 0, Encoding.UTF8.GetByteCount(strb.ToString()));
            }
        }                
        
    }
}
