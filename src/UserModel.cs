/*
 * Holds the web account state (email, password, user id and a signed-in flag) in isolated-storage
 * application settings, and starts sign-in and registration web actions. Each Begin method runs
 * its action at once and keeps it in a list until its completion event, which is forwarded to
 * listeners from a dispatcher callback. SignIn, Register and SignOut write the account values,
 * save settings, and then schedule or clear sync work.
 */
using System;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Windows;

namespace CardsWithMe
{
    public class UserModel
    {
        public static UserModel Instance
        {
            get { return _instance; }
        }

        public string Email
        {
            // Each getter falls back to an empty string, zero or false when its key was never
            // stored.
            get { return Helper.ValueOrDefault(_settings, "email", ""); }
            // Setters are private, so only the sign-in, register and sign-out methods change
            // account values.
            private set { _settings["email"] = value; }
        }

        public string Password
        {
            get { return Helper.ValueOrDefault(_settings, "password", ""); }
            private set { _settings["password"] = value; }
        }

        public int UserId
        {
            get { return Helper.ValueOrDefault(_settings, "user_id", 0); }
            private set { _settings["user_id"] = value; }
        }

        public bool IsSignedIn
        {
            get { return Helper.ValueOrDefault(_settings, "signed_in", false); }
            private set { _settings["signed_in"] = value; }
        }

        public event WebActionDelegate WebActionEvent;

        // private constructor
        private UserModel()
        {
            D.Func();
        }

        // handle web action event and run next action
        private void WebActionEventHandler(WebAction sender, WebActionEventArgs e)
        {
            D.Func();

            // Removal and forwarding run inside a dispatcher callback, so listeners are invoked
            // from there.
            Helper.Dispatcher.BeginInvoke(() =>
            {
                _actions.Remove(sender);

                if (WebActionEvent != null)
                {
                    WebActionEvent(sender, e);
                }
            });
        }

        // Run sign in action that make query to web server
        public void BeginSignIn(string email, string password)
        {
            D.Func(email);
            var signInAction = SignInAction.Create(email, password);
            signInAction.WebActionEvent += WebActionEventHandler;
            // Listing the action keeps a reference to it until its completion handler removes it.
            // Unlike sync actions, it runs immediately with no queue.
            _actions.Add(signInAction);
            signInAction.Run();
        }

        // save user's account settings
        public void SignIn(string email, string password, int userId)
        {
            D.Func(email, userId);
            Password = password;
            Email = email;
            UserId = userId;
            IsSignedIn = true;
            // Save persists all four values together before sync is scheduled.
            _settings.Save();

            // A signed-in user gets both a restore and a backup queued.
            SyncModel.Instance.ScheduleSync();
        }

        // save user's account settings
        public void Register(string email, string password, int userId)
        {
            D.Func(email, userId);
            Password = password;
            Email = email;
            UserId = userId;
            IsSignedIn = true;
            _settings.Save();

            // Only a backup is queued for a newly registered account, not a restore.
            SyncModel.Instance.ScheduleBackup();
        }

        // reset user's account settings
        public void SignOut()
        {
            D.Func();
            // Email and UserId are kept; only the password and the signed-in flag are reset.
            Password = "";
            IsSignedIn = false;
            _settings.Save();

            // Pending sync actions are dropped and running ones are cancelled.
            SyncModel.Instance.ClearSchedule();
        }

        // Run sign up action that make query to web server
        public void BeginRegister(string email, string password)
        {
            D.Func(email);
            var registerAction = RegisterAction.Create(email, password);
            registerAction.WebActionEvent += WebActionEventHandler;
            _actions.Add(registerAction);
            registerAction.Run();
        }

        // user model singleton instance
        private static readonly UserModel _instance = new UserModel();

        // user credentials
        private IsolatedStorageSettings _settings = IsolatedStorageSettings.ApplicationSettings;

        // temporary list of web account actions
        private List<WebAction> _actions = new List<WebAction>();
    }
}
