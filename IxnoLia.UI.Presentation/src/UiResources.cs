using System;
using System.Windows;

namespace IxnoLia.UI.Presentation
{
    /// <summary>
    /// The programs' shared UI resources (UiResources.xaml), merged into the application's resources.
    /// </summary>
    public static class UiResources
    {
        public const string SpinnerBrushKey = "SpinnerBrush";

        private static readonly Uri Source = new Uri("/IxnoLia.UI.Presentation;component/src/UiResources.xaml", UriKind.Relative);

        /// <summary>
        /// Merges the shared resources into the current application's, once.
        /// </summary>
        public static void Initialize()
        {
            var merged = Application.Current.Resources.MergedDictionaries;
            foreach (ResourceDictionary dictionary in merged)
            {
                if (dictionary.Source == Source)
                {
                    return;
                }
            }
            merged.Add(new ResourceDictionary { Source = Source });
        }
    }
}
