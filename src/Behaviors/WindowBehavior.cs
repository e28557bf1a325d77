/*
 * Attached properties that turn any UI element into a drag handle for its window and any Thumb
 * into a resize grip. Setting EnableDrag hooks the element's left-button press. A double click
 * toggles maximized state on borderless, resizable, non-transparent windows. Any other press first
 * restores a maximized window under the pointer, then runs DragMove with the static IsDragging
 * flag raised. Setting EnableResize hooks a Thumb's preview press and hands sizing to Windows
 * through a system command sent to the window handle; clearing either property removes its
 * handler.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace PaceMateApp.Behaviors
{
    public static class WindowBehavior
    {
        /// <summary>
        /// The callback runs only when the value actually changes, so setting true twice never
        /// subscribes the handler twice.
        /// </summary>
        public static readonly DependencyProperty EnableDragProperty =
            DependencyProperty.RegisterAttached("EnableDrag", typeof(bool), typeof(WindowBehavior),
                new PropertyMetadata(false, OnEnableDragChanged));

        // WM_SYSCOMMAND mit SC_SIZE (unten rechts) startet das native Windows-Resizing, wenn ein
        // Thumb gezogen wird, ohne die Window-Attribute (wie ResizeMode) zu ändern.
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_SIZE_BOTTOMRIGHT = 0xF008; // 61448

        /// <summary>
        /// True only while DragMove's blocking move loop runs; the finally block resets it even
        /// when DragMove throws.
        /// </summary>
        public static bool IsDragging { get; set; } = false;

        public static bool GetEnableDrag(DependencyObject obj) => (bool)obj.GetValue(EnableDragProperty);
        public static void SetEnableDrag(DependencyObject obj, bool value) => obj.SetValue(EnableDragProperty, value);

        private static void OnEnableDragChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Targets that are not UIElements keep the value but get no handler.
            if (d is UIElement element)
            {
                if ((bool)e.NewValue)
                {
                    element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
                }
                else
                {
                    element.MouseLeftButtonDown -= Element_MouseLeftButtonDown;
                }
            }
        }

        private static void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var window = Window.GetWindow(sender as DependencyObject);
            // A press on an element that is not inside a Window is ignored.
            if (window == null || e.LeftButton != MouseButtonState.Pressed) return;

            // Doppelklick wechselt zwischen maximiert und normal.
            if (e.ClickCount == 2
                && window.ResizeMode != ResizeMode.NoResize
                && window.WindowStyle == WindowStyle.None
                && !window.AllowsTransparency)
            {
                window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                // Returning here keeps the second click of a double click from also starting a
                // move.
                return;
            }

            // Aus der Maximierung heraus erst wiederherstellen und das Fenster unter den Zeiger legen.
            if (window.WindowState == WindowState.Maximized && !StelleFuerZiehenWiederHer(window, e)) return;

            IsDragging = true;
            try
            {
                window.DragMove();
            }
            catch (InvalidOperationException)
            {
                // Windows hat das Ziehen bereits beendet; der Versuch endet still.
            }
            finally
            {
                IsDragging = false;
            }
        }

        /// <summary>
        /// Stellt aus der Maximierung her und legt das Fenster unter dem Zeiger so ab, dass der Nutzer
        /// weiter ziehen kann; der relative Mauspunkt in der Breite bleibt erhalten.
        /// </summary>
        private static bool StelleFuerZiehenWiederHer(Window window, MouseButtonEventArgs e)
        {
            // Returns false when no restored position can be computed, and the caller then drops
            // the whole drag rather than moving a maximized window.
            var titelbreite = window.ActualWidth;
            if (titelbreite <= 0) return false;

            var amTitel = e.GetPosition(window);
            // For example, a pointer at x 960 in a 1920-wide maximized window gives 0.5; with a
            // restore width of 800, Left becomes screen X minus 400, so the pointer stays
            // mid-window.
            var anteil = Math.Clamp(amTitel.X / titelbreite, 0, 1);

            // PointToScreen yields device pixels, and TransformFromDevice converts them to the
            // device-independent units used by Left and Top; without a presentation source the
            // value stays in device pixels.
            var amBildschirm = window.PointToScreen(amTitel);
            var ziel = PresentationSource.FromVisual(window);
            if (ziel?.CompositionTarget != null)
                amBildschirm = ziel.CompositionTarget.TransformFromDevice.Transform(amBildschirm);

            var wiederherstellung = window.RestoreBounds;
            // Falls back to Width when RestoreBounds is empty, and Width is NaN if never set,
            // hence the check below.
            var breite = wiederherstellung.Width > 0 ? wiederherstellung.Width : window.Width;
            if (double.IsNaN(breite) || breite <= 0) return false;

            window.WindowState = WindowState.Normal;
            window.Left = amBildschirm.X - anteil * breite;
            // Keeps the pointer at the same height inside the window, but never places the top
            // above screen coordinate 0.
            window.Top = Math.Max(0, amBildschirm.Y - amTitel.Y);
            return true;
        }

        public static readonly DependencyProperty EnableResizeProperty =
            DependencyProperty.RegisterAttached("EnableResize", typeof(bool), typeof(WindowBehavior),
                new PropertyMetadata(false, OnEnableResizeChanged));

        public static bool GetEnableResize(DependencyObject obj) => (bool)obj.GetValue(EnableResizeProperty);
        public static void SetEnableResize(DependencyObject obj, bool value) => obj.SetValue(EnableResizeProperty, value);

        private static void OnEnableResizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Thumb thumb)
            {
                if ((bool)e.NewValue)
                {
                    // The tunnelling preview event runs before the Thumb's own handling, and
                    // because paired events share the Handled flag, marking it stops the Thumb's
                    // own drag.
                    thumb.PreviewMouseLeftButtonDown += Thumb_PreviewMouseLeftButtonDown;
                }
                else
                {
                    thumb.PreviewMouseLeftButtonDown -= Thumb_PreviewMouseLeftButtonDown;
                }
            }
        }

        private static void Thumb_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Thumb thumb)
            {
                var window = Window.GetWindow(thumb);
                if (window != null)
                {
                    var handle = new WindowInteropHelper(window).Handle;
                    // The handle is zero before the native window exists, and the press then falls
                    // through to the Thumb unchanged.
                    if (handle != IntPtr.Zero)
                    {
                        e.Handled = true;
                        // SendMessage is synchronous and returns only once the Windows sizing loop
                        // has ended.
                        SendMessage(handle, WM_SYSCOMMAND, new IntPtr(SC_SIZE_BOTTOMRIGHT), IntPtr.Zero);
                    }
                }
            }
        }
    }
}
