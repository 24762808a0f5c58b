/*
 * Runs restore-file searches through the shared agent service API and turns the raw results into
 * RestoreFile objects. Repeated hits for the same file id are grouped as versions under the first
 * hit. GetRetrieveFilesAllCategory takes the category list from GetCategories, runs one small
 * search per category through GetRetrieveFiles, and sums the per-category totals. SearchImageLogic
 * is a separate one-way binding converter that maps a checked state to a check-box image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using log4net;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.Pages.Restore.Model
{
    /// <summary>
    /// Class to run searches on restorable files.
    /// </summary>

    // ReSharper disable InconsistentNaming
    public class RestoreSearchModel
    // ReSharper restore InconsistentNaming
    {
        /// <summary>
        /// Page size for the all-category search: each category query asks for at most 5 results,
        /// starting at offset 0.
        /// </summary>
        private const uint NumberOfItemsPerGroup = 5;

        #region Private member variables

        private static ILog Log = LogManager.GetLogger(typeof (RestoreSearchModel));

        /// <summary>
        /// Static, so every RestoreSearchModel instance talks to the same service API object.
        /// </summary>
        private static readonly IAgentServiceApi ServiceApi = SoapAgentServiceApi.GetInstance();

        #endregion

        /// <summary>
        /// Returns the service's category names followed by a trailing "Others" entry. This means
        /// the all-category search also queries that extra bucket.
        /// </summary>
        public IList<string> GetCategories()
        {
            var strCategories = ServiceApi.GetCategories();
            var categories = new List<string>();

            categories.AddRange(strCategories.strings);
            categories.Add("Others");

            return categories;
        }

        /// <summary>
        /// Returns one RestoreFile per distinct file id, in first-seen order. Later results with
        /// the same id are attached to that first entry through AddVersion. totalItems is the
        /// service's total, or 0 when the service returns no result array.
        /// </summary>
        public IList<RestoreFile> GetRetrieveFiles(CNSFileSearchParams pParams, out uint totalItems)
        {
            var numOfItemInEachFileId = new Dictionary<uint, int>();

            IList<RestoreFile> restoreFileList = new List<RestoreFile>();
            totalItems = 0;

            CNSFileSearchResults searchResults = ServiceApi.FindMatchingFiles(pParams);

            // A null result array leaves the list empty and totalItems at 0.
            if ((searchResults.results != null))
            {
                if (searchResults.total > 0)
                {
                    uint preFileId = 0;

                    foreach (CNSFileSearchResult searchResult in searchResults.results)
                    {
                        if (searchResult != null)
                        {
                            // Strings from the service are decoded before use. The category comes
                            // from the request, not from the result, and every entry carries the
                            // overall total rather than a per-file count.
                            var fileToAdd = new RestoreFile(StringEncoder.DecodeString(searchResult.path),
                                                    StringEncoder.DecodeString(searchResult.name),
                                                    StringEncoder.DecodeString(searchResult.fileType),
                                                    StringEncoder.DecodeString(pParams.searchCategory),
                                                    searchResult.size, searchResult.mDate, searchResult.tDate,
                                                    searchResults.total, searchResult.fileId);

                            var existingFileInList = restoreFileList.FirstOrDefault(c => c.FileId == fileToAdd.FileId);
                            if (existingFileInList != null)
                            {
                                // Version numbers count down. Example: id 7 returned three times
                                // in a row as A, B, C. A is added as new. At B, the count of 3 is
                                // stored, A gets 3 and the counter drops to 2, so B gets 2. At C,
                                // the else branch lowers the counter to 1, so C gets 1 and IsLast.
                                if (existingFileInList.FileId != preFileId && !numOfItemInEachFileId.ContainsKey(existingFileInList.FileId))
                                {
                                    // The count covers every result with this id, the first hit
                                    // included, so the first entry gets the highest number.
                                    numOfItemInEachFileId.Add(existingFileInList.FileId, searchResults.results.Where(c => c.fileId == fileToAdd.FileId).Count());
                                    // The post-decrement gives the first entry the full count and
                                    // leaves the stored counter one lower for the current hit.
                                    existingFileInList.VersionNumber = numOfItemInEachFileId[existingFileInList.FileId]--;
                                }
                                else
                                {
                                    numOfItemInEachFileId[existingFileInList.FileId] = numOfItemInEachFileId[existingFileInList.FileId] - 1;
                                }
                                preFileId = existingFileInList.FileId;
                                fileToAdd.VersionNumber = numOfItemInEachFileId[existingFileInList.FileId];
                                // A counter reaching 1 marks the oldest-numbered version as the
                                // last one.
                                if (numOfItemInEachFileId[existingFileInList.FileId] == 1)
                                    fileToAdd.IsLast = true;
                                existingFileInList.AddVersion(fileToAdd);
                            }
                            else
                            {
                                restoreFileList.Add(fileToAdd);
                            }
                        }
                    }
                }

                // This is the service's match count, which can exceed the list length. Paging
                // limits results, and grouping collapses versions into one entry.
                totalItems = searchResults.total;
            }

            searchResults = null;
            return restoreFileList;
        }

        /// <summary>
        /// Searches every category with the same pattern and returns all hits concatenated in
        /// category order. Example: totals of 12 and 3 for two categories give totalItems 15. The
        /// list holds at most 5 entries per category.
        /// </summary>
        public IList<RestoreFile> GetRetrieveFilesAllCategory(string searchPattern, out uint totalItems)
        {
            var retrieveFiles = new List<RestoreFile>();
            uint totalItemFound = 0;

            IList<string> categories = GetCategories();

            foreach (var category in categories)
            {
                // Sorts by name in descending order with no size or date filter. bCountTotal makes
                // the total cover all matches, not just the 5 returned.
                var pParams = new CNSFileSearchParams
                                  {
                                      searchPattern = StringEncoder.EncodeString(searchPattern),
                                      searchCategory = StringEncoder.EncodeString(category),
                                      limit = NumberOfItemsPerGroup,
                                      offset = 0,
                                      bCountTotal = true,
                                      orderByEnum = SEARCHORDERBY.NAME,
                                      bSortOrderAsc = false,
                                      bFilterBySize = false,
                                      bFilterByDateRange = false,
                                      sizeRange = null
                                  };

                // totalItems is reused as a scratch value on each pass and overwritten with the
                // sum afterwards.
                IList<RestoreFile> retrieveFilesByCategory = GetRetrieveFiles(pParams, out
                                                                        totalItems);
                totalItemFound = totalItemFound + totalItems;
                foreach (var record in retrieveFilesByCategory)
                {
                    retrieveFiles.Add(record);
                }
            }

            totalItems = totalItemFound;
            return retrieveFiles;
        }
    }

    /// <summary>
    /// Multi-binding converter for the restore check-box image. values[0] must be a boxed bool, or
    /// the cast throws.
    /// </summary>
    public class SearchImageLogic : IMultiValueConverter
    {
        #region IMultiValueConverter

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var isChecked = (bool)values[0];

            var imageSourceConverter = new ImageSourceConverter();
            // The checked state alone selects the image path, which ImageSourceConverter then
            // turns into an image source.
            string sourcePath = ImageSelectionUtil.GetCheckBoxImagePathForRestore(isChecked);
            return imageSourceConverter.ConvertFromString(sourcePath);
        }

        /// <summary>
        /// Returning null means the binding only works from source to target.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
