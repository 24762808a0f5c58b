using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.SOAP.Protocol;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>A5 search: the agent stand-in searches a catalog backed up from files made here, asked as RestoreSearchModel and RestoreViewModel ask.</summary>
    public class AgentSearchTests : IDisposable
    {
        private readonly AgentStandIn _agent = new AgentStandIn();

        public void Dispose() => _agent.Dispose();

        public AgentSearchTests()
        {
            string folder = Repo.TempFolder();
            void Write(string name, int size, int year, int month)
            {
                string path = Path.Combine(folder, name);
                File.WriteAllBytes(path, new byte[size]);
                File.SetLastWriteTimeUtc(path, new DateTime(year, month, 1, 12, 0, 0, DateTimeKind.Utc));
            }
            Write("a-report.txt", 1000, 2020, 1);
            Write("b-notes.txt", 204800, 2021, 6);
            Write("c-plan.doc", 50, 2022, 3);
            Write("d-summary.pdf", 2000000, 2023, 9);
            Write("e-report.rtf", 3000, 2019, 5);
            Write("photo.jpg", 300000, 2021, 2);
            Write("data.xyz", 10, 2024, 4);
            _agent.Api.IncludeBackupFolder(folder);
            Assert.True(_agent.Api.StartBackup());
            _agent.WaitForTransfer();
            // Rewriting a-report.txt with a new size and date before the second backup gives it a
            // second version: 1000 bytes from January 2020 and 1100 bytes from February.
            Write("a-report.txt", 1100, 2020, 2);
            Assert.True(_agent.Api.StartBackup());
            _agent.WaitForTransfer();
        }

        /// <summary>
        /// Filters are switched on only when their values are given, and absent dates are sent as
        /// 0; bCountTotal makes total count every match, not only the page.
        /// </summary>
        private CNSFileSearchResults Find(string pattern, string category, uint limit, uint offset = 0, SEARCHORDERBY orderBy = SEARCHORDERBY.FILENAME,
            bool ascending = true, CNSFILESIZERANGE[] sizes = null, DateTime? start = null, DateTime? end = null)
        {
            return _agent.Api.FindMatchingFiles(new CNSFileSearchParams
            {
                searchPattern = StringEncoder.EncodeString(pattern),
                searchCategory = StringEncoder.EncodeString(category),
                limit = limit,
                offset = offset,
                bCountTotal = true,
                orderByEnum = orderBy,
                bSortOrderAsc = ascending,
                bFilterBySize = sizes != null,
                sizeRange = sizes,
                bFilterByDateRange = start != null,
                startDate = start == null ? 0 : (uint)TdateConverter.ToTdate(start.Value.ToUniversalTime()),
                endDate = end == null ? 0 : (uint)TdateConverter.ToTdate(end.Value.ToUniversalTime()),
            });
        }

        private static string[] Names(CNSFileSearchResults found) =>
            found.results.Select(result => StringEncoder.DecodeString(result.name)).Distinct().ToArray();

        [Fact]
        public void EachCategoryFindsItsFilesWithTheirVersionsNewestFirst()
        {
            // Others is added to the agent's own categories so that files in none of them are
            // counted too.
            var categories = new List<string>(_agent.Api.GetCategories().strings) { "Others" };

            var totals = categories.ToDictionary(category => category, category => Find("*", category, limit: 5, orderBy: SEARCHORDERBY.NAME, ascending: false).total);
            CNSFileSearchResults documents = Find("*", "Documents", limit: 5, orderBy: SEARCHORDERBY.NAME, ascending: false);

            // Documents holds the two .txt files plus the .doc, .pdf and .rtf files (five),
            // Pictures holds photo.jpg and Others holds data.xyz; the sum of 7 equals the file
            // count, so a file's two versions count once.
            Assert.Equal((5U, 1U, 1U, 0U), (totals["Documents"], totals["Pictures"], totals["Others"], totals["Music"]));
            Assert.Equal(7U, (uint)totals.Values.Sum(total => total));
            Assert.Equal(new[] { "e-report.rtf", "d-summary.pdf", "c-plan.doc", "b-notes.txt", "a-report.txt" }, Names(documents));
            // The two versions share a fileId and come newest first, so the 1100-byte version has
            // the later tDate.
            CNSFileSearchResult[] report = documents.results.Where(result => StringEncoder.DecodeString(result.name) == "a-report.txt").ToArray();
            Assert.Equal(2, report.Length);
            Assert.Equal(report[0].fileId, report[1].fileId);
            Assert.True(report[0].tDate > report[1].tDate);
            Assert.Equal((1100UL, 1000UL), (report[0].size, report[1].size));
            Assert.Equal(".txt", StringEncoder.DecodeString(report[0].fileType));
        }

        [Fact]
        public void ACategoryIsSearchedPageByPage()
        {
            // Offsets 0, 2 and 4 with limit 2 walk the five documents by file name; the last page
            // holds one, while total stays 5 on each page.
            var pages = new[] { 0U, 2U, 4U }.Select(offset => Find("*", "Documents", limit: 2, offset: offset)).ToList();

            Assert.All(pages, page => Assert.Equal(5U, page.total));
            Assert.Equal(new[] { "a-report.txt", "b-notes.txt" }, Names(pages[0]));
            Assert.Equal(new[] { "c-plan.doc", "d-summary.pdf" }, Names(pages[1]));
            Assert.Equal(new[] { "e-report.rtf" }, Names(pages[2]));
        }
    
        [Fact]
        public void SizeAndDateFiltersNarrowTheResultsAndTheColumnSortsThem()
        {
            // 102400 to 1048576 bytes is 100 KiB to 1 MiB, and among the documents only
            // b-notes.txt at 204800 falls in it; the other three of the four ranges sit at
            // int.MaxValue, which no file here reaches.
            var medium = new CNSFILESIZERANGE { minSize = 102400, maxSize = 1048576 };
            var none = new CNSFILESIZERANGE { minSize = 2147483647, maxSize = 2147483647 };

            Assert.Equal(new[] { "b-notes.txt" }, Names(Find("*", "Documents", 20, sizes: new[] { medium, none, none, none })));
            // Of the documents only b-notes (June 2021) and c-plan (March 2022) fall in 2021–2022;
            // photo.jpg is in range but is not a document.
            Assert.Equal(new[] { "b-notes.txt", "c-plan.doc" }, Names(Find("*", "Documents", 20, start: new DateTime(2021, 1, 1), end: new DateTime(2022, 12, 31))));
            // By size descending the order is 2000000, 204800, 3000, then a-report.txt, whose 1100
            // and 1000 versions both come before c-plan's 50.
            Assert.Equal(new[] { "d-summary.pdf", "b-notes.txt", "e-report.rtf", "a-report.txt", "c-plan.doc" },
                Names(Find("*", "Documents", 20, orderBy: SEARCHORDERBY.FILESIZE, ascending: false)));
        }
    }
}
