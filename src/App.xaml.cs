using System;
using System.Data.Linq;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace CardsWithMe
{
    public partial class App : System.Windows.Application
    {
        // Provides easy access to the root frame of the Phone Application.
        public PhoneApplicationFrame RootFrame { get; private set; }

        // Constructor
        public App()
        {
            D.Func();

            // Global handler for unhandled exceptions.
            UnhandledException += OnApplicationUnhandledException;

            // Show graphics profiling information while debugging.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Current.Host.Settings.EnableFrameRateCounter = true;
            }

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void OnApplicationLaunching(object sender, LaunchingEventArgs e)
        {
            D.Func();

            // Sync is scheduled both on a fresh launch and on reactivation, so it runs whenever
            // the app comes to the foreground.
            SyncModel.Instance.ScheduleSync();
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void OnApplicationActivated(object sender, ActivatedEventArgs e)
        {
            D.Func();
            // The log records whether the app came back with its instance preserved or was
            // restored after being ended.
            D.Print("IsApplicationInstancePreserved=" + e.IsApplicationInstancePreserved);
            SyncModel.Instance.ScheduleSync();
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void OnApplicationDeactivated(object sender, DeactivatedEventArgs e)
        {
            D.Func();
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void OnApplicationClosing(object sender, ClosingEventArgs e)
        {
            D.Func();
        }

        // Code to execute if a navigation fails
        private void OnRootFrameNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void OnApplicationUnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            D.Func();

            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            RootFrame.Navigated += OnCompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += OnRootFrameNavigationFailed;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void OnCompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            D.Func();

            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= OnCompleteInitializePhoneApplication;
        }

        #endregion
    }
}
