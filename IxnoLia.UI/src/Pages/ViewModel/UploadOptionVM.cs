/*
 * Holds two upload option choices for a view, and both start as true when the object is created.
 */
namespace IxnoLia.UI.Pages.ViewModel
{
    public class UploadOptionVM
    {
        public bool HpChooseRules
        {
            get;
            set;
        }

        public bool UploadOnNextDateSelected
        {
            get;
            set;
        }

        public UploadOptionVM()
        {
            this.HpChooseRules = true;
            this.UploadOnNextDateSelected = true;
        }
    }
}
