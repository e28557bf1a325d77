using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PaceMateApp.Utils;

namespace PaceMateApp.Services
{
    public class WindowManager
    {
        // Singleton instance - lazy instantiated for memory efficiency
        private static readonly Lazy<WindowManager> _lazy = new Lazy<WindowManager>(() => new WindowManager());
        public static WindowManager Instance => _lazy.Value;

        // Key is (Window type, slot): allows several instances of the same window type (e.g. the second brake windows).
        // slot = 0 is the default for all standard windows.
        private readonly Dictionary<(Type type, int slot), Window> _openWindows = new();

        private WindowManager() { }

        /// <summary>
        /// Opens the window of type T (slot 0) or activates it if it is already open.
        /// </summary>
        public T ShowWindow<T>() where T : Window, IOverlayWindow, new()
        {
            return ShowWindow<T>(0, () => new T());
        }

        /// <summary>
        /// Opens a window identified by (T, slot). If already open → activates it.
        /// Otherwise the create callback creates the new window instance.
        /// </summary>
        public T ShowWindow<T>(int slot, Func<T> erzeuge) where T : Window, IOverlayWindow
        {
            var schluessel = (typeof(T), slot);
            // An open window is reused as is and the erzeuge callback is not called, so a second
            // request for the same (type, slot) never creates a duplicate.
            if (_openWindows.TryGetValue(schluessel, out var vorhanden))
            {
                // The cast cannot fail, because only ShowWindow<T> adds entries and it keys each
                // one by typeof(T).
                var vorhandenT = (T)vorhanden;
                vorhandenT.Show();
                vorhandenT.Activate();
                return vorhandenT;
            }

            var window = erzeuge();
            // The handler captures the key and the window, so closing removes exactly this slot's
            // entry and then disposes the view models of the window that closed.
            window.Closed += (s, e) =>
            {
                _openWindows.Remove(schluessel);
                DisposeViewModels(window);
            };

            // Add comes after the handler is attached; the key is known to be absent because
            // TryGetValue just missed it.
            _openWindows.Add(schluessel, window);
            window.Show();
            return window;
        }

        // Disposes the ViewModels of a closed window.
        //
        // The logical tree is walked once at close time and every disposable
        // DataContext is collected. ReferenceEqualityComparer dedupes a ViewModel
        // bound to several elements, so each distinct ViewModel is Dispose()d
        // exactly once.
        private static void DisposeViewModels(Window window)
        {
            if (window == null) return;

            var targets = new HashSet<object>(ReferenceEqualityComparer.Instance);
            CollectDataContexts(window, targets);

            foreach (var vm in targets)
            {
                // Each Dispose is isolated so one failing view model does not stop the rest from
                // being freed.
                try
                {
                    ((IDisposable)vm).Dispose();
                    Log.Debug($"[WindowManager] {vm.GetType().Name} freigegeben ({window.GetType().Name}).");
                }
                catch (Exception ex)
                {
                    Log.Warn($"[WindowManager] Fehler beim Freigeben von {vm.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Recursively gathers the DataContext of every FrameworkElement
        /// in the window's logical tree into <paramref name="target"/>.
        /// Only IDisposable DataContexts are added.
        /// </summary>
        private static void CollectDataContexts(DependencyObject node, HashSet<object> target)
        {
            if (node == null) return;

            // Only the DataContext a FrameworkElement holds is checked, so an inherited view model
            // turns up on many nodes and the reference-equality set keeps one copy.
            if (node is FrameworkElement fe && fe.DataContext is IDisposable dx)
                target.Add(dx);

            foreach (var child in LogicalTreeHelper.GetChildren(node))
            {
                if (child is DependencyObject dob)
                    CollectDataContexts(dob, target);
            }
        }

        /// <summary>
        /// Closes a specific window instance (slot 0 by default).
        /// </summary>
        public void CloseWindow<T>(int slot = 0) where T : Window, IOverlayWindow
        {
            if (_openWindows.TryGetValue((typeof(T), slot), out var window))
                window.Close();
        }

        /// <summary>
        /// Retrieves the instance of an open window in the given slot (slot 0 by default), or null.
        /// </summary>
        public T GetWindow<T>(int slot = 0) where T : Window, IOverlayWindow
        {
            if (_openWindows.TryGetValue((typeof(T), slot), out var window))
                return (T)window;
            // Null means no window is open in that slot, including after it has been closed.
            return null;
        }

        /// <summary>
        /// Toggles click-through for all open windows.
        /// </summary>
        public void SetClickThroughAll(bool isClickThrough)
        {
            // Only windows already in the map are affected; a window opened later keeps its own
            // click-through state.
            foreach (var window in _openWindows.Values)
                Win32Helper.SetClickThrough(window, isClickThrough);
        }

        /// <summary>
        /// Shows/hides all open windows.
        /// </summary>
        public void ToggleVisibilityAll(bool isVisible)
        {
            foreach (var window in _openWindows.Values)
                window.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Closes all open windows (e.g. on logout).
        /// </summary>
        public void CloseAll()
        {
            // ToList snapshots the values first, because each Close raises Closed, whose handler
            // removes the entry from _openWindows while the loop is still running.
            foreach (var window in _openWindows.Values.ToList())
                window.Close();
            // Clear empties the map even when a window's Close was cancelled and its Closed
            // handler never ran.
            _openWindows.Clear();
        }
    }
}
