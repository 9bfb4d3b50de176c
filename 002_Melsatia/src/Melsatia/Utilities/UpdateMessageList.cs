using System;
using System.Collections.Generic;
using Melsatia.Utilities;
using System.Linq;

namespace Melsatia.Utilities
{
    /// <summary>
    /// Ordered list of update messages with a cursor for stepping through them; every access to the
    /// list or the cursor takes _lock.
    /// </summary>
    public class UpdateMessageList
    {
        #region *** Private Members ***
        private LinkedList<UpdateMessage> messageList = new LinkedList<UpdateMessage>();
        private Object _lock = new Object();
        #endregion
        #region *** Public Methods ***
        /// <summary>
        /// This method adds a new Update Message to the list of messages.
        /// </summary>
        /// <param name="message">A new message of type UpdateMessage</param>
        public void LoadMessage(UpdateMessage message)
        {
            lock (_lock)
            {
                this.messageList.AddLast(message);
            }
        }

        /// <summary>
        /// This method should be used to update the lsit with the recently recieved messages
        /// from the server.
        /// </summary>
        /// <param name="messages">An array of messages received from the update server.</param>
        public void LoadMessages(UpdateMessage[] messages)
        {
            // The lock is taken per item, so another thread may interleave its own adds between
            // these; the batch is not added atomically. A null array throws before anything is
            // added.
            foreach (UpdateMessage message in messages)
            {
                lock (_lock)
                {
                    this.messageList.AddLast(message);
                }
            }
        }

        /// <summary>
        /// This method is used to load a new LinkedList of messages into our existing list of messages.
        /// </summary>
        /// <param name="list">A linked list of UpdateMessages.</param>
        public void LoadMessages(List<UpdateMessage> list)
        {
            // Same per-item locking as the array overload; a null list throws before any message
            // is added.
            foreach (UpdateMessage message in list)
            {
                lock (_lock)
                {
                    this.messageList.AddLast(message);
                }
            }
        }

        public void LoadListFromFile(string filePath)
        {
        }

        public void SaveListToFile(string fileName)
        {
        }

        /// <summary>
        /// Removes the specifed message from list.
        /// </summary>
        /// <param name="message">Message Value To Be removed</param>
        /// <returns>True/False</returns>
        public bool RemoveMessage(UpdateMessage message)
        {
            bool value;
            lock (this._lock)
            {
                // Contains and Remove both compare by the type's equality, which for UpdateMessage
                // is reference equality, so only the same instance is removed, and only its first
                // occurrence.
                if (this.messageList.Contains(message))
                {
                    try
                    {
                        this.messageList.Remove(message);
                        value = true;
                    }
                    catch
                    {
                        value = false;
                    }
                }
                else
                {
                    value = false;
                }
            }

            return value;
        }

        /// <summary>
        /// Removes all messages from the list. 
        /// </summary>
        /// <returns>True/False</returns>
        public bool ClearList()
        {
            bool value;
            lock (this._lock)
            {
                try
                {
                    // The cursor is reset here, so after a clear the next call starts at the first
                    // message loaded.
                    this.messageList.Clear();
                    this.Current = null;
                    value = true;
                }
                catch
                {
                    value = false;
                }
            }
            return value;
        }
        #endregion
        #region *** Public Properties ***

        /// <summary>
        /// Returns the number of messages in the list.
        /// </summary>
        public int Count
        {
            get
            {
                int retVal;
                lock (this._lock) { retVal = this.messageList.Count; }
                return retVal;
            }
        }

        #endregion
        #region *** Private methods ***

        /// <summary>
        /// Cursor shared by all callers; null means no message has been returned yet, so the next
        /// call starts at the first message.
        /// </summary>
        private System.Collections.Generic.LinkedListNode<UpdateMessage> Current = null;
        #endregion
        /// <summary>
        /// This method is used to get the url's to packs to be downloaaded. Holds onto the pointer
        /// globally incase calling function only needs the first couple of url's instead of all
        /// from list.
        /// </summary>
        public UpdateMessage GetNextMessageFromList()
        {
            try
            {
                lock (this._lock)
                {
                    // On an empty list First is null, so Current stays null and reading its Value
                    // throws; the catch turns that into a null return. Once the cursor reaches the
                    // last message, further calls return null without moving it.
                    if (this.Current == null) { this.Current = this.messageList.First; }
                    else if (this.Current != this.messageList.Last) { this.Current = this.Current.Next; }
                    else { return null; }

                    return this.Current.Value;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Moves the pointer back to the previous message in the list and returns it.
        /// </summary>
        public UpdateMessage GetPreviousMessageFromList()
        {
            try
            {
                lock (this._lock)
                {
                    // Stepping back from the first message returns null and leaves the cursor on
                    // it, so a following next call returns the second message, not the first.
                    if (this.Current != null)
                    {
                        if (this.Current != this.messageList.First)
                        {
                            this.Current = this.Current.Previous;
                            return this.Current.Value;
                        }
                        else { return null; }
                    }
                    else { return null; }
                }
            }
            catch (Exception) { return null; }
        }
    }
}
