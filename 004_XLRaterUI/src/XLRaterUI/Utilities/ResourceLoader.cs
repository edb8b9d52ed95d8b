/*
 * Merges a colour resource dictionary into a window's resources. LoadColorsDictionary passes a
 * relative path and a pack URI to LoadColorResources. That method prefers the running
 * application's global resources and uses the relative path only when no application resources
 * exist. It tries the pack URI only after either attempt throws.
 */
using System;
using System.Windows;

namespace XLRaterUI.Utilities
{
    public static class ResourceLoader
    {
        public static void LoadColorResources(Window window, string relativePath, string packUri)
        {
            if (window == null) return;
            try
            {
                // First try global application resources
                if (Application.Current != null && Application.Current.Resources != null)
                {
                    // Application resources are merged only into a window that has no resources of
                    // its own; otherwise nothing is added.
                    if (window.Resources.Count == 0)
                    {
                        window.Resources.MergedDictionaries.Add(Application.Current.Resources);
                    }
                }
                else
                {
                    LoadResourceFromPath(window, relativePath);
                }
            }
            catch (Exception)
            {
                // Ignore and proceed to fallback
                try
                {
                    // This runs only when an attempt above throws. A failure here is swallowed as
                    // well, so the window is left as it was.
                    LoadResourceFromUri(window, packUri);
                }
                catch (Exception) { /* ignore */ }
            }
        }

        private static void LoadResourceFromPath(Window window, string relativePath)
        {
            ResourceDictionary rd = new ResourceDictionary();
            rd.Source = new Uri(relativePath, UriKind.RelativeOrAbsolute);
            window.Resources.MergedDictionaries.Add(rd);
        }

        private static void LoadResourceFromUri(Window window, string packUri)
        {
            ResourceDictionary rd = new ResourceDictionary();
            rd.Source = new Uri(packUri);
            window.Resources.MergedDictionaries.Add(rd);
        }

        public static void LoadColorsDictionary(Window window)
        {
            LoadColorResources(window, "Resources/Colors.xaml", "pack://application:,,,/XLRaterUI;component/Resources/Colors.xaml");
        }
    }
}
