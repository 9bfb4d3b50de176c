/*
 * Keeps a single profile manager holding the active user, which the constructor reads from
 * MetaDataStore. The first read of Instance creates the manager and starts a background
 * LoginThread that runs Login; Instance2 creates it without logging in. Login passes the stored
 * user's name and password to the session service and registers the client first if needed.
 * Listeners on loginDone are called after every login attempt, whether it succeeds or fails. The
 * user add, update, delete and lookup methods pass straight through to MetaDataStore.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Security;
using System.Security.Cryptography;

using log4net;

using Melsatia.Exceptions;

using Melsatia.SessionManager;
using Melsatia.Globalization;
using Melsatia.XMLStore;
using Melsatia.Database;
using Melsatia.Subscriptions;
using Melsatia.Env.PocketPc.Dialog;
using Microsoft.Win32;
using Melsatia.Utilities;
using SylaRio;

namespace Melsatia.Users
{
    public delegate void LoginDone();
    public class UserProfileManager
    {        
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private User _activeUser = null;
        private static UserProfileManager _self = null;
        private LoginDone loginDoneHandlers;

        /// <summary>
        /// The event accessors lock on this, the same lock ActiveUser uses when it reads the user.
        /// </summary>
        public event LoginDone loginDone
        {
            add
            {
                lock (this)
                {
                    loginDoneHandlers = (LoginDone)Delegate.Combine(loginDoneHandlers, value);
                }
            }
            remove
            {
                lock (this)
                {
                    loginDoneHandlers = (LoginDone)Delegate.Remove(loginDoneHandlers, value);
                }
            }
        }

        private static object instanceLock = new object();
        private object loginLock = new object();

        protected UserProfileManager()
        {
            _activeUser = GetTheUser();
        }

        /// <summary>
        /// Only the call that creates the instance starts the login thread. If Instance2 ran first,
        /// reading Instance later never starts a login.
        /// </summary>
        public static UserProfileManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (_self == null)
                    {
                        _self = new UserProfileManager();
                        SafeThread safeThread = new SafeThread("LoginThread", new ThreadStart(_self.Login));
                        Thread loginThread = new Thread(new ThreadStart(safeThread.WrapThread));
                        loginThread.Name = "LoginThread";
                        loginThread.Start();
                    }
                }
                return _self;
            }
        }

        public static UserProfileManager Instance2
        {
            get
            {
                lock (instanceLock)
                {
                    if (_self == null)
                    {
                        _self = new UserProfileManager();
                    }
                }
                return _self;
            }
        }


        #region User profile manipulation

        public bool AddUser(User user)
        {
            return MetaDataStore.Instance.AddUser(user);
        }

        /// <summary>
        /// A store failure comes back as an ApplicationException that carries only the original
        /// message.
        /// </summary>
        public bool DeleteUser(long userID)
        {
            try
            {
                bool deleted = MetaDataStore.Instance.DeleteEntity(MelsatiaEntity.user, "id", userID.ToString());
                return deleted;
            }
            catch (Exception e)
            {
                throw new System.ApplicationException(e.Message);
            }
        }

        public bool UpdateUser(User user)
        {
            try
            {
                bool updated = MetaDataStore.Instance.UpdateUser(user);
                return updated;
            }
            catch (Exception e)
            {
                throw new System.ApplicationException(e.Message);
            }
        }

        public User GetTheUser()
        {
            User user = MetaDataStore.Instance.GetTheUser();
            return user;
        }

        public bool SetTheUser(User u)
        {
            // A null user returns false without reaching the store.
            return ((u != null) && (MetaDataStore.Instance.UpdateUser(u)));

        }

        public User GetUser(string userName)
        {
            User user = MetaDataStore.Instance.GetUser(userName);
            return user;
        }

        public User[] GetAllUsers()
        {
            return MetaDataStore.Instance.GetAllUsers();
        }

        #endregion

        /// <summary>
        /// loginLock makes overlapping login attempts run one at a time. Nothing happens when there
        /// is no active user. Failures are logged and never rethrown.
        /// </summary>
        public void Login()
        {
            try
            {
                lock(loginLock)
                {
                    if (_activeUser != null)
                    {
                        DoLogin(_activeUser);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LOG.Error("Login failed",ex);
            }
        }

        /// <summary>
        /// Apart from the one-time client registration, nothing here talks to the server. The
        /// method only resets the cookie and sets the name and password on the session. Errors are
        /// translated: proxy errors are rethrown as they are, WebException becomes
        /// NoInternetConnectionException, and anything else becomes
        /// InCorrectUserNamePasswordException.
        /// </summary>
        private bool DoLogin(User u)
        {
            bool login = false;
            try
            {
                SessionService session = ServiceManager.Session as SessionService;
                string password = Encoding.UTF8.GetString(u.Password);

                // Registration runs once, and the Registered flag is saved right away so later
                // logins skip this step.
                if (u.Registered == false)
                {
                    session.RegisterClient(u.Name, u.Language);
                    u.Registered = true;
                    UpdateUser(u);
                }

                session.Cookie = "";
                session.Username = u.Name;
                session.Password = password;

                login = true;


            }
            catch (ProxyException pe)
            {
                LOG.Error("Login Error, proxy failed: " + pe.Message);
                throw pe;
            }
            catch (WebException we)
            {
                LOG.Error("Login Error: " + we.Message);
                throw new NoInternetConnectionException("Internet connection not Available: Cant login you now!");
            }
            catch(Exception ex)
            {
                LOG.Error("Login Error: " + ex.Message);
                throw new InCorrectUserNamePasswordException("Login/Password not matching");
            }
            finally
            {
                // The handlers run in finally, so they are called after failed attempts too. Any
                // exception a handler throws is swallowed.
                if (loginDoneHandlers != null)
                {
                    try
                    {
                        loginDoneHandlers();
                    }
                    catch { ;}
                }                
            }
            return login;
        }

        public User ActiveUser
        {
            get
            {
                User r;

                lock (this)
                {
                    r = _activeUser;
                }
                return r;
            }
        }

        /// <summary>
        /// The numbering starts at 1, so Authenticated is 2 and IncorrectPassword is 5.
        /// </summary>
        public enum LoginStatus
        {
            FirstTimeLogin = 1,
            Authenticated,
            LoginFailed,
            IncorrectLoginPassword,
            IncorrectPassword
        }
				     
        /// <summary>
        /// The remember-me flag is cleared and saved to the store before the in-memory active user
        /// is dropped.
        /// </summary>
        public void Logout()
        {
            _activeUser.RememberMeAsActiveUser = false;
		    MetaDataStore.Instance.UpdateUser(_activeUser);
            _activeUser = null;
        }
    }
}
