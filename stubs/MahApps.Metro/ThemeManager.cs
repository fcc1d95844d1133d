// Stands in for MahApps.Metro, which the package registry here does not serve: an accent is a ResourceDictionary
// merged into the application's resources, and the one theme is WPF's own default look.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MahApps.Metro
{
    public class Accent
    {
        public Accent(Uri resourceAddress)
        {
            Resources = new ResourceDictionary { Source = resourceAddress };
        }

        public ResourceDictionary Resources { get; }
    }

    public class AppTheme
    {
    }

    public static class ThemeManager
    {
        private static readonly AppTheme DefaultTheme = new AppTheme();
        private static readonly Dictionary<string, Accent> Accents = new Dictionary<string, Accent>();

        public static void AddAccent(string name, Uri resourceAddress)
        {
            Accents[name] = new Accent(resourceAddress);
        }

        public static Accent GetAccent(string name)
        {
            Accent accent;
            return Accents.TryGetValue(name, out accent) ? accent : null;
        }

        public static Tuple<AppTheme, Accent> DetectAppStyle(Application app)
        {
            var accent = Accents.Values.FirstOrDefault(a => app.Resources.MergedDictionaries.Contains(a.Resources));
            return Tuple.Create(DefaultTheme, accent);
        }

        /// <summary>
        /// This stub ignores the theme argument and swaps only the accent dictionary, whereas
        /// MahApps.Metro's ChangeAppStyle also applies the theme's own resources.
        /// </summary>
        public static void ChangeAppStyle(Application app, Accent accent, AppTheme theme)
        {
            var applied = DetectAppStyle(app).Item2;
            if (applied != null) app.Resources.MergedDictionaries.Remove(applied.Resources);
            app.Resources.MergedDictionaries.Add(accent.Resources);
        }
    }
}
