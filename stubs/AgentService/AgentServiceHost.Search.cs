// STAND-IN for AgentService.exe: searching the catalog by name pattern, category (by file type),
// size ranges and modified dates, sorted and one page at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IxnoLia.UI.Source;

namespace AgentServiceStandIn
{
    public partial class AgentServiceHost
    {
        /// <summary>The categories and their file types; a type in none is of the category Others.</summary>
        private static readonly (string Name, string[] Types)[] Categories =
        {
            ("Documents", new[] { ".doc", ".docx", ".odt", ".pdf", ".ppt", ".pptx", ".rtf", ".txt", ".xls", ".xlsx" }),
            ("Pictures", new[] { ".bmp", ".gif", ".jpeg", ".jpg", ".png", ".tif", ".tiff" }),
            ("Music", new[] { ".flac", ".m4a", ".mp3", ".wav", ".wma" }),
            ("Videos", new[] { ".avi", ".mkv", ".mov", ".mp4", ".wmv" }),
            ("Email", new[] { ".eml", ".msg", ".pst" }),
        };

        public CNSStrings GetCategories() => new CNSStrings { strings = Categories.Select(category => category.Name).ToArray() };

        /// <summary>
        /// The files whose name fits the pattern (* and ?; a pattern without them is looked for
        /// anywhere in the name) in the category, with their versions that pass the size and date
        /// filters, sorted by their newest such version; the page's versions, newest first for each
        /// file, and the number of files in all.
        /// </summary>
        public CNSFileSearchResults FindMatchingFiles(CNSFileSearchParams searchParams)
        {
            string pattern = StringEncoder.DecodeString(searchParams.searchPattern) ?? "";
            if (pattern.IndexOfAny(new[] { '*', '?' }) < 0)
            {
                pattern = "*" + pattern + "*";
            }
            var name = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            string category = StringEncoder.DecodeString(searchParams.searchCategory);
            CNSFILESIZERANGE[] sizes = searchParams.sizeRange ?? new CNSFILESIZERANGE[0];
            Catalog catalog;
            lock (_lock)
            {
                catalog = Load<Catalog>(CatalogFileName);
            }
            var found = catalog.Files
                .Select(file => (File: file, Versions: Enumerable.Reverse(file.Versions).Where(version =>
                    (!searchParams.bFilterBySize || sizes.Any(size => size.minSize <= version.Size && version.Size < size.maxSize))
                    && (!searchParams.bFilterByDateRange || (searchParams.startDate <= version.MDate && version.MDate <= searchParams.endDate))).ToList()))
                .Where(file => file.Versions.Count > 0 && name.IsMatch(Path.GetFileName(file.File.Path)) && (string.IsNullOrEmpty(category)
                    || category == (Categories.FirstOrDefault(known => known.Types.Contains(Path.GetExtension(file.File.Path).ToLowerInvariant())).Name ?? "Others")))
                .ToList();

            object Key((CatalogFile File, List<CatalogVersion> Versions) file)
            {
                switch (searchParams.orderByEnum)
                {
                    case SEARCHORDERBY.FILEFOLDER: return Path.GetDirectoryName(file.File.Path);
                    case SEARCHORDERBY.FILETYPE: return Path.GetExtension(file.File.Path);
                    case SEARCHORDERBY.FILESIZE: return file.Versions[0].Size;
                    case SEARCHORDERBY.MODIFIEDDATE: return file.Versions[0].MDate;
                    default: return Path.GetFileName(file.File.Path);
                }
            }
            var order = Comparer<object>.Create((a, b) => a is string text ? StringComparer.OrdinalIgnoreCase.Compare(text, (string)b) : Comparer.Default.Compare(a, b));
            var sorted = (searchParams.bSortOrderAsc ? found.OrderBy(Key, order) : found.OrderByDescending(Key, order))
                .ThenBy(file => file.File.Path, StringComparer.OrdinalIgnoreCase);

            return new CNSFileSearchResults
            {
                total = (uint)found.Count,
                results = sorted.Skip((int)searchParams.offset).Take((int)searchParams.limit)
                    .SelectMany(file => file.Versions.Select(version => new CNSFileSearchResult
                    {
                        path = StringEncoder.EncodeString(Path.GetDirectoryName(file.File.Path)),
                        name = StringEncoder.EncodeString(Path.GetFileName(file.File.Path)),
                        fileType = StringEncoder.EncodeString(Path.GetExtension(file.File.Path)),
                        size = version.Size,
                        mDate = version.MDate,
                        tDate = version.TDate,
                        fileId = file.File.Id
                    })).ToArray()
            };
        }
    }
}
