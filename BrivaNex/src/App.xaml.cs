using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using BrivaNex.Authentication;
using BrivaNex.Authentication.Services;
using BrivaNex.RotationEngine.Services;
using BrivaNex.Services;
using BrivaNex.StrategyManagement.Services;
using SciChart.Charting.Visuals;

namespace BrivaNex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private IServiceProvider _serviceProvider;

        /// <summary>
        /// WPF does not wait on this async void override, so everything after the first await runs
        /// only once the sign-in gate has finished.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Initialize dependency injection container
            var services = new ServiceCollection();
            services.AddAuthentication();
            // Kept in a field so OnExit can dispose the provider and the disposable services it
            // created.
            _serviceProvider = services.BuildServiceProvider();

            // Wire theme application onto every Window's Loaded so newly-opened dialogs
            // get the active dashboard brushes without each one having to call
            // ApplyDashboardThemeToWindow explicitly.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => ThemeManager.ApplyDashboardThemeToWindow(s as Window)));

            // Re-apply the last-used theme.
            ThemeManager.LoadSavedTheme();

            // Authentication is wired through DI; the startup gate runs modal
            // sign-in / registration.
            var authManager = _serviceProvider.GetRequiredService<IAuthenticationManager>();
            // Set before the gate runs, so the gate sees authentication switched on.
            authManager.IsEnabled = true;
            if (!await AuthenticationStartup.HandleAuthenticationAsync(authManager))
            {
                // Sign-in failed or was cancelled: no main window exists yet, and returning skips
                // cache clearing, plugin loading and event wiring.
                Shutdown();
                return;
            }

            // Wipe the session-data cache before MainWindow opens: previous-session
            // cleanup happens at app start.
            SessionDataCache.ClearOnApplicationStart();

            // Indicator plugin DLLs can be added/replaced without recompiling.
            IndicatorPluginLoader.LoadPlugins();

            SciChart.Charting.Visuals.SciChartSurface.SetRuntimeLicenseKey("YOUR_SCICHART_LICENSE_KEY");

            // Set up session window events
            SessionWindowManager.Instance.SessionOpened += OnSessionOpened;
            // Each subscription here is matched by an unsubscribe in OnExit.
            SessionWindowManager.Instance.SessionClosed += OnSessionClosed;
            SessionWindowManager.Instance.SessionSaved += OnSessionSaved;

            // Create and show the main window AFTER authentication completes
            var mainWindow = new MainWindow();
            // Assigned before Show so Application.MainWindow refers to this window from the start.
            MainWindow = mainWindow;
            mainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // One try covers every cleanup step, so a throw in CloseAllSessions skips the
            // unsubscribes and the disposal.
            try
            {
                // Close all session windows before exiting
                SessionWindowManager.Instance.CloseAllSessions();

                // Unsubscribe from events
                SessionWindowManager.Instance.SessionOpened -= OnSessionOpened;
                SessionWindowManager.Instance.SessionClosed -= OnSessionClosed;
                SessionWindowManager.Instance.SessionSaved -= OnSessionSaved;

                // Dispose of authentication services
                if (_serviceProvider is IDisposable disposableProvider)
                {
                    disposableProvider.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Log but don't prevent shutdown
                System.Diagnostics.Debug.WriteLine($"Error during app shutdown: {ex.Message}");
            }

            // Outside the try so the base shutdown still runs when cleanup throws.
            base.OnExit(e);
        }

        private void OnSessionOpened(object sender, SessionWindowEventArgs e)
        {
            // Handle session opened event
        }

        private void OnSessionClosed(object sender, SessionWindowEventArgs e)
        {
            // Handle session closed event
        }

        private void OnSessionSaved(object sender, SessionWindowEventArgs e)
        {
            // Handle session saved event
        }
    }
}
