/*
 * A serializable message holding sender id, numeric id, optional state and description; equality
 * and key come from sender, id and state key, while merging and printing are delegated to the
 * IMessageState.
 */
using System;

namespace SylaRio {
  #region MessageImpl
  [Serializable()]
  public class MessageImpl : IMessage {
    protected string _originatorId;
    protected int _messageId;
    protected IMessageState _state;
    protected bool _checkStateEquality;
    protected string _description = string.Empty;

    public MessageImpl(string originatorId, int messageId) {
      this._originatorId = originatorId;
      this._messageId = messageId;
    }

    #region IMessage Members
    public string OriginatorId {
      get {
        return _originatorId;
      }
      set {
        _originatorId = value;
      }
    }

    public int MessageId {
      get {
        return _messageId;
      }
      set {
        _messageId = value;
      }
    }

    /// <summary>
    /// Uses the state's own key if it has one, otherwise joins sender and id as text, so sender "A"
    /// with id 7 gives "A7".
    /// </summary>
    public string Key {
      get {
        string res = string.Empty;
        if (_state != null && _state.Key != null)
          res = _state.Key;
        else
          res = _originatorId + _messageId;
        return res;
      }
    }

    public string Description {
      get {
        return _description;
      }
      set {
        _description = value;
      }
    }

    public IMessageState State {
      get {
        return _state;
      }
      set {
        _state = value;
      }
    }
    public bool CheckStateEquality {
      get {
        return _checkStateEquality;
      }
      set {
        _checkStateEquality = value;
      }
    }

    /// <summary>
    /// False without a state or a passed message; otherwise the state decides whether it accepts
    /// the other message's state.
    /// </summary>
    public bool Process(IMessage msg) {
      bool res = false;
      if (_state != null && msg != null)
        res = _state.Process(msg.State);
      return res;
    }
    #endregion
    
    public override bool Equals(object obj) {
      if (this == obj)
        return true;
      IMessage temp = obj as IMessage;
      if (temp != null  &&  _originatorId == temp.OriginatorId && _messageId == temp.MessageId && Key == temp.Key) {
        // State is compared only when CheckStateEquality is set and this message has a state;
        // otherwise equal sender, id and key suffice.
        if (_state != null  &&  _checkStateEquality == true)
          return _state.Equals(temp.State);
        return true;
      }
      return false;
    }

    public override int GetHashCode() {
      unchecked {
        // Hashes only id and sender, which equal messages always share, so it agrees with Equals;
        // unchecked lets h*31 wrap, e.g. id 7 and sender hash 100 give 317.
        int h = _messageId;
        if (_originatorId != null)
          h = h * 31 + _originatorId.GetHashCode();
        return h;
      }
    }

    public override string ToString() {
      if (_state != null)
        return _state.ToString();
      return "INVALID_STATE:" + Key + ":" + _description;
    }
  }
  #endregion
}
