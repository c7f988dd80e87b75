/*
 * Switches the application between a light and a dark color dictionary and keeps the foreground
 * and title bar of open and newly loaded windows in step with that choice. Init stores a setting
 * reader, runs Refresh once, and hooks window loading and system preference changes a single time.
 * Refresh combines the stored setting with the system light-app flag through ThemeChoice.IsDark
 * and hands the result to Apply. Apply swaps the merged dictionary, records IsDark, and re-runs
 * Attach on every open window; windows created later get the same treatment through the Loaded
 * class handler.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using DradeRa.Core.Config;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfApp=System.Windows.Application;
using WpfWindow=System.Windows.Window;

namespace DradeRa.App
{
    internal static class ThemeManager
    {
        private static readonly Uri LightUri = new Uri("Colors.Light.xaml", UriKind.Relative);

        private static readonly Uri DarkUri = new Uri("Colors.Dark.xaml", UriKind.Relative);

        /// <summary>
        /// True after the first Apply that got past the early return; until then Apply never
        /// short-circuits, even when the requested mode equals the default IsDark of false.
        /// </summary>
        private static bool _applied;

        /// <summary>
        /// Setting reader passed to Init; while it is null, Refresh does nothing.
        /// </summary>
        private static Func<string> _read;

        /// <summary>
        /// Guards the event hooks in Init, so a repeated Init only replaces the reader and does not
        /// subscribe twice.
        /// </summary>
        private static bool _hooked;
        public static bool IsDark { get; private set; }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public static bool SystemUsesLight()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
                {
                    if (k == null)
                    {
                        return true;
                    }
                    object v = k.GetValue("AppsUseLightTheme");
                    // A value of 0 means dark apps; any other integer, or a value that is absent
                    // or not an integer, falls back to light, as do the null key above and the
                    // catch below.
                    return !(v is int) || (int)v != 0;
                }
            }
            catch
            {
                return true;
            }
        }

        public static void Apply(bool dark)
        {
            try
            {
                // Skips all work, including reattaching windows, when the same mode is requested
                // again after a first Apply.
                if (_applied && dark == IsDark)
                {
                    return;
                }
                System.Collections.ObjectModel.Collection<ResourceDictionary> merged = WpfApp.Current.Resources.MergedDictionaries;
                int at = -1;
                bool wasDark = false;
                // Finds the first merged dictionary whose source ends with either color file name,
                // ignoring case; any later match is left alone.
                for (int i = 0; i < merged.Count; i++)
                {
                    string src = merged[i].Source != null ? merged[i].Source.OriginalString : string.Empty;
                    if (src.EndsWith("Colors.Light.xaml", StringComparison.OrdinalIgnoreCase) || src.EndsWith("Colors.Dark.xaml", StringComparison.OrdinalIgnoreCase))
                    {
                        at = i;
                        wasDark = src.EndsWith("Colors.Dark.xaml", StringComparison.OrdinalIgnoreCase);
                        break;
                    }
                }
                // Example: dark is requested and the slot holds the light file, so it is replaced
                // in place; if the slot already holds the dark file nothing is swapped, but the
                // flags and windows below are still updated.
                if (at < 0 || wasDark != dark)
                {
                    ResourceDictionary fresh = new ResourceDictionary
                    {
                        Source = (dark ? DarkUri : LightUri)
                    };
                    if (at >= 0)
                    {
                        merged[at] = fresh;
                    }
                    else
                    {
                        // With no color slot, the new dictionary goes at index 1, just after the
                        // first merged dictionary, or at 0 when the list is empty; with three
                        // unrelated dictionaries it lands at index 1.
                        merged.Insert(Math.Min(1, merged.Count), fresh);
                    }
                }
                IsDark = dark;
                _applied = true;
                // Rechecks every open window so each title bar follows the new IsDark value.
                foreach (WpfWindow w in WpfApp.Current.Windows)
                {
                    Attach(w);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("테마를 못 바꿨습니다 - " + ex.Message);
            }
        }

        public static void Attach(WpfWindow w)
        {
            if (w == null)
            {
                return;
            }
            // Only a window with no locally set Foreground gets the dynamic Ink reference, so an
            // explicit foreground is kept; the dynamic reference updates by itself when Apply
            // swaps dictionaries.
            if (w.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
            {
                w.SetResourceReference(Control.ForegroundProperty, "Ink");
            }
            ApplyTitleBar(w);
        }

        public static void ApplyTitleBar(WpfWindow w)
        {
            try
            {
                if (w == null)
                {
                    return;
                }
                System.Windows.Interop.WindowInteropHelper helper = new System.Windows.Interop.WindowInteropHelper(w);
                IntPtr hwnd = helper.Handle;
                // Before the window has a native handle there is nothing to set; the Loaded class
                // handler calls this again once the window is loaded.
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                int dark = (IsDark ? 1 : 0);
                // Attribute 20 is tried first; on a nonzero HRESULT the same value is sent with
                // attribute 19, and that second result is not checked.
                int hr = DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
                if (hr != 0)
                {
                    DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
                }
            }
            catch
            {
            }
        }

        public static void Init(Func<string> readSetting)
        {
            try
            {
                _read = readSetting;
                Refresh();
                if (!_hooked)
                {
                    _hooked = true;
                    // A class handler registered on Window also fires for derived window types, so
                    // every window loaded after Init gets Attach.
                    EventManager.RegisterClassHandler(typeof(WpfWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
                    Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnPreferenceChanged;
                    WpfApp.Current.Exit += delegate
                    {
                        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
                    };
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("테마를 못 바꿨습니다 - " + ex.Message);
            }
        }

        public static void Refresh()
        {
            try
            {
                if (_read == null)
                {
                    return;
                }
                // ThemeChoice.IsDark combines the stored choice with the system flag; an exception
                // from the reader or from it is logged instead of thrown.
                Apply(ThemeChoice.IsDark(_read(), SystemUsesLight()));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("테마를 못 바꿨습니다 - " + ex.Message);
            }
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            Attach(sender as WpfWindow);
        }

        private static void OnPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Only General-category changes trigger a refresh; other preference categories are
            // ignored.
            if (e.Category != UserPreferenceCategory.General)
            {
                return;
            }
            WpfApp cur = WpfApp.Current;
            if (cur == null)
            {
                return;
            }
            // Refresh is queued on the application's dispatcher because it changes application
            // resources and window state owned by the UI thread; BeginInvoke does not wait for it.
            cur.Dispatcher.BeginInvoke(new Action(Refresh));
        }
    }
}
