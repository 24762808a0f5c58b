
namespace IxnoLia.Pages.Restore.Model
{
    public interface IRestore
    {
        /// <summary>
        /// Clears the selections.
        /// </summary>
        void ClearSelections();

        /// <summary>
        /// Send the client back to the base view of their catalog.
        /// </summary>
        void RefreshToBaseView();

        /// <summary>
        /// Determines whether the restore path drive on the end user's computer exists.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if it exists; otherwise, <c>false</c>.
        /// </returns>
        bool DoesRestorePathDriveExist();


        /// <summary>
        /// Is this restore path too long?
        /// </summary>
        /// <returns>Boolean - true if path is too long</returns>
        bool IsRestorePathTooLong();
    }
}
