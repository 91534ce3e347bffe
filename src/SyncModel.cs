/*
 * Keeps a queue of backup and restore web actions and runs them one at a time. Scheduling appends
 * an action and starts one only when none in the list is running. Each completion event removes
 * the finished action, is forwarded to listeners, and starts the next action. On creation it
 * rebuilds actions for background transfers still pending from an earlier run. The sync status and
 * the list of cards left for manual resolution live in isolated-storage application settings.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using Microsoft.Phone.BackgroundTransfer;
using System.Xml.Linq;
using System.Windows;
using System.ComponentModel;

namespace CardsWithMe
{
    // sync model queues restore and backup actions, only one of them runs at a time
    public class SyncModel : INotifyPropertyChanged
    {
        public static SyncModel Instance
        {
            get { return _instance; }
        }

        public string Status
        {
            // Falls back to Idle when no status has been stored.
            get { return Helper.ValueOrDefault(_settings, "sync_status", "Idle"); }
            set
            {
                // The value is written to settings at once without a Save call. The change
                // notification is posted through the dispatcher, so bound controls update later.
                _settings["sync_status"] = value;
                Helper.Dispatcher.BeginInvoke(() =>
                {
                    NotifyPropertyChanged("Status");
                });
            }
        }

        public event WebActionDelegate WebActionEvent;
        IsolatedStorageSettings _settings = IsolatedStorageSettings.ApplicationSettings;
        List<WebAction> _actions = new List<WebAction>();

        private SyncModel()
        {
            D.Func();
            // Revived actions are added to the queue, but RunNextAction is not called here.
            ReviveActions();
        }

        private void ReviveActions()
        {
            D.Func();

            foreach (var request in BackgroundTransferService.Requests)
            {
                BackgroundAction action = null;

                // Only transfers tagged fast_restore or fast_backup are adopted; requests with any
                // other tag are ignored.
                if (request.Tag == "fast_restore")
                {
                    action = RestoreAction.Create();
                }
                else if (request.Tag == "fast_backup")
                {
                    action = BackupAction.Create();
                }

                if (action != null)
                {
                    action.WebActionEvent += WebActionEventHandler;
                    _actions.Add(action);
                    // The action is subscribed and listed before Revive, so its completion goes
                    // through the handler and finds it in the queue.
                    action.Revive(request);
                }
            }
        }

        // handle web action event and run next action
        private void WebActionEventHandler(WebAction sender, WebActionEventArgs e)
        {
            D.Func();

            // Removing the sender first keeps RunNextAction from picking the finished action again
            // at index 0.
            _actions.Remove(sender);

            if (WebActionEvent != null)
            {
                WebActionEvent(sender, e);
            }

            RunNextAction();
        }

        // make sure that no action running now and run the next one
        private void RunNextAction()
        {
            D.Func();

            // If any queued action is still running, nothing starts; otherwise the oldest queued
            // action, at index 0, runs.
            foreach (var action in _actions)
            {
                if (action.IsRunning)
                {
                    return;
                }
            }

            if (_actions.Count > 0)
            {
                _actions[0].Run();
            }
        }

        // Schedule to restore the cards from the server
        public void ScheduleRestore()
        {
            D.Func();

            // Creating and queuing happen in a dispatcher callback, so the action is not yet
            // queued when this method returns.
            Helper.Dispatcher.BeginInvoke(() =>
            {
                var restoreAction = RestoreAction.Create();
                restoreAction.WebActionEvent += WebActionEventHandler;
                _actions.Add(restoreAction);
                RunNextAction();
            }
            );
        }

        
        // Schedule to backup the cards to the server
        public void ScheduleBackup()
        {
            D.Func();

            Helper.Dispatcher.BeginInvoke(() =>
            {
                var backupAction = BackupAction.Create();
                backupAction.WebActionEvent += WebActionEventHandler;
                _actions.Add(backupAction);
                RunNextAction();
            }
            );
        }

        // Schedule to backup and restore the cards
        public void ScheduleSync()
        {
            D.Func();

            // Restore is posted before backup, so with an empty queue restore runs first and
            // backup waits until it finishes.
            ScheduleRestore();
            ScheduleBackup();
        }

        // Cancel schedule caused by logout
        public void ClearSchedule()
        {
            D.Func();

            Helper.Dispatcher.BeginInvoke(() =>
                {
                    // Walking backwards keeps RemoveAt from shifting entries not yet visited.
                    // Running actions are cancelled instead of removed.
                    for (int i = _actions.Count - 1; i >= 0; i--)
                    {
                        if (!_actions[i].IsRunning)
                        {
                            _actions.RemoveAt(i);
                        }
                        else
                        {
                            _actions[i].Cancel();
                        }
                    }
                });
        }

        // list of cards that should resolved manually
        public List<int> CardsToRestore()
        {
            // Returns a new empty list when nothing has been stored under this key.
            return Helper.ValueOrDefault<List<int>>(_settings, "cards_to_restore", new List<int>());
        }

        public void SetCardsToRestore(List<int> cards)
        {
            D.Func();
            // Stores the list without calling Save, so it is persisted only when settings are
            // saved elsewhere.
            _settings["cards_to_restore"] = cards;
        }

        // model singleton instance
        private static readonly SyncModel _instance = new SyncModel();

        // Support binding to model properties
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Exception that carries only a message.
    /// </summary>
    public class WebHandlerException : Exception
    {
        public WebHandlerException(string message)
            : base(message)
        {
        }
    }
}
