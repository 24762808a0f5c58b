namespace IxnoLia.UI.Source.Utils
{
    /// <summary>
    /// The images that show a selection (from IxnoLia.UI.Presentation's resources).
    /// </summary>
    public static class ImageSelectionUtil
    {
        private const string ImageFolder = "pack://application:,,,/IxnoLia.UI.Presentation;component/Resources/Images/";

        public static string GetCheckBoxImagePathForRestore(bool isChecked)
        {
            return ImageFolder + (isChecked ? "checkbox_checked.png" : "checkbox_unchecked.png");
        }
    }
}
