/*
 * Window helpers: one restores and activates an owner window when an owned window closes, and an
 * attached bool property applies the ThemeManager title bar theme once the window has a native
 * handle, either at once or on SourceInitialized.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using BrivaNex.Services.WebDataProvider;

namespace BrivaNex.Services
{
    public static class WindowExtensions
    {
        /// <summary>
        /// Keeps the owner window activatable and visible when this window closes.
        /// Uses an auto-detached event handler — no explicit cleanup needed.
        /// </summary>
        public static void AttachOwnerActivationFix(this Window window)
        {
            // Owner is read at close time, so an owner set after attaching is still handled; each
            // call adds another handler.
            window.Closed += (_, _) =>
            {
                var owner = window.Owner;
                if (owner == null) return;

                if (owner.WindowState == WindowState.Minimized)
                    owner.WindowState = WindowState.Normal;

                owner.Activate();
            };
        }
        /// <summary>
        /// Defaults to false; the callback runs only when the value changes.
        /// </summary>
        public static readonly DependencyProperty AutoDarkTitleBarProperty =
            DependencyProperty.RegisterAttached(
                "AutoDarkTitleBar",
                typeof(bool),
                typeof(WindowExtensions),
                new PropertyMetadata(false, OnAutoDarkTitleBarChanged));

        public static void SetAutoDarkTitleBar(DependencyObject d, bool value)
        {
            d.SetValue(AutoDarkTitleBarProperty, value);
        }

        public static bool GetAutoDarkTitleBar(DependencyObject d)
        {
            return (bool)d.GetValue(AutoDarkTitleBarProperty);
        }

        private static void OnAutoDarkTitleBarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Window window) return;
            // Setting the property back to false does not undo a theme already applied.
            if (!(bool)e.NewValue) return;

            // If Handle already exists, apply immediately
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
            {
                ThemeManager.ApplyTitleBarTheme(window);
                return;
            }

            // Otherwise delay until SourceInitialized
            window.SourceInitialized -= OnWindowSourceInitialized;
            window.SourceInitialized += OnWindowSourceInitialized;
        }

        private static void OnWindowSourceInitialized(object? sender, EventArgs e)
        {
            if (sender is not Window window) return;

            // Unsubscribes first so the deferred theme is applied once per window.
            window.SourceInitialized -= OnWindowSourceInitialized;
            ThemeManager.ApplyTitleBarTheme(window);
        }
    }
}
