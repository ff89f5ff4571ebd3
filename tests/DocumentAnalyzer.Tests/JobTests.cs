/*
 * Runs each job end to end on its real background worker, against a database made for that test
 * alone: xUnit builds a new instance for every test, and pointing XDG_CONFIG_HOME at a new
 * temporary folder gives each one its own per-user folder. RunToEnd installs a Windows Forms
 * synchronization context and pumps messages, so the workers' progress and completion events reach
 * the test thread. Analyse and RunMode hand the workers throwaway controls, wired as MainForm
 * wires its own. Value then queries the result through ObjectAnalysis on the test's
 * DatabaseManager.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DocumentAnalyzer.Tests
{
    /// <summary>
    /// One test a job, each through the program's classes set up as MainForm sets them up, on a
    /// new per-user database, then the rules that the jobs rest on.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// A fresh GUID per instance keeps the databases, input folders and logs of different tests
        /// apart.
        /// </summary>
        private string UserFolder = Path.Combine(Path.GetTempPath(), "DocumentAnalyzerTests", Guid.NewGuid().ToString("N"));
        private DatabaseManager Database = new DatabaseManager();

        public JobTests()
        {
            // Mono's ApplicationData follows XDG_CONFIG_HOME; the template is copied from the
            // working directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", UserFolder);
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // OpenObjectDatabase and GetObjectRuns fill this list, so it must be set before the
            // database is opened.
            Database.DBRunListViewObject = new ListView();
            Database.OpenObjectDatabase();
        }

        /// <summary>
        /// Takes name and content pairs, so the argument count must be even. Names may hold "/" for
        /// subfolders, and ("a.txt", "a", "sub/b.txt", "b") makes two files, one of them in sub.
        /// Each call returns a new root.
        /// </summary>
        private string MakeFolder(params string[] filesAndContents)
        {
            string root = Path.Combine(UserFolder, "in" + Guid.NewGuid().ToString("N"));
            for (int i = 0; i < filesAndContents.Length; i += 2)
            {
                string file = Path.Combine(root, filesAndContents[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, filesAndContents[i + 1]);
            }
            return root;
        }

        private static void RunToEnd(BackgroundWorker worker, Action started)
        {
            // Set before RunWorkerAsync, because the worker captures the current context when it
            // starts and raises its progress and completion events there.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.DoEvents();
            bool done = false;
            // Attached before the worker starts, so a job that ends at once cannot finish unseen.
            worker.RunWorkerCompleted += (sender, e) => done = true;
            worker.RunWorkerAsync();
            // Runs right after the start, so a test can, for example, cancel a job while it is
            // still in its first steps.
            started();
            DateTime deadline = DateTime.Now.AddMinutes(1);
            // Pumps messages for up to one minute; a job that never completes leaves done false
            // and fails the assert.
            while (done == false && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(1);
            }
            Assert.True(done);
        }

        /// <summary>
        /// duplicateSize 0 is the default limit for the duplicate check; the "Analysis:" status
        /// text matches what MainForm sets before starting.
        /// </summary>
        private DocumentProcessing Analyse(string runID, string rootPath, int duplicateSize = 0, Action<DocumentProcessing> started = null)
        {
            DocumentProcessing analysis = new DocumentProcessing();
            analysis.RootPath = rootPath;
            analysis.RunID = runID;
            analysis.RunName = "Run " + runID;
            analysis.RunDuplicateSize = duplicateSize;
            analysis.DocRunListViewObject = new ListView();
            analysis.DocStatusLabelObject = new Label();
            analysis.DocStatusTitleLabelObject = new Label();
            analysis.DocProgressBarObject = new ProgressBar();
            analysis.DocCompleteButtonObject = new Button();
            analysis.DocReportButtonObject = new Button();
            analysis.DocAddButtonObject = new Button();
            analysis.DocStatusLabelObject.Text = "Analysis:";
            analysis.SetWorkerParameters();
            RunToEnd(analysis.DocBackgroundWorker, () => { if (started != null) started(analysis); });
            return analysis;
        }

        /// <summary>
        /// One path parameter serves as both the import file and the export location, since each
        /// mode reads only the one it needs.
        /// </summary>
        private DatabaseManager RunMode(string processMode, string runID, string runID2 = "", string path = "", int months = 0, Action<DatabaseManager> started = null)
        {
            DatabaseManager manager = new DatabaseManager();
            manager.ProcessMode = processMode;
            manager.DBRunListViewObject = new ListView();
            manager.DBStatusLabelObject = new Label();
            manager.DBStatusTitleLabelObject = new Label();
            manager.DBProgressBarObject = new ProgressBar();
            manager.DBCompleteButtonObject = new Button();
            manager.DBReportButtonObject = new Button();
            // The chart is given the same area, legend and three named series as in MainForm, so a
            // TIMESPAN job finds the series it fills.
            manager.DBTimeSpanChart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            manager.DBTimeSpanChart.ChartAreas.Add("ChartArea1");
            manager.DBTimeSpanChart.Legends.Add("Legend1");
            manager.DBTimeSpanChart.Series.Add("File Creation");
            manager.DBTimeSpanChart.Series.Add("File Access");
            manager.DBTimeSpanChart.Series.Add("File Write");
            manager.DBStatusLabelObject.Text = processMode;
            manager.SetWorkerParameters();
            manager.RunID = runID;
            manager.RunID2 = runID2;
            manager.RunName = "Run " + runID;
            manager.RunImportPath = path;
            manager.ExportLocation = path;
            manager.TimeSpanMonths = months;
            RunToEnd(manager.DBBackgroundWorker, () => { if (started != null) started(manager); });
            return manager;
        }

        private string Value(string sql)
        {
            // Returns the query's result as ObjectAnalysis gives it, so tests compare strings.
            return Database.ObjectAnalysis(sql);
        }

        [Fact]
        public void StartCopiesTheTemplateAndListsTheRuns()
        {
            Assert.True(Database.DatabaseState);
            Assert.True(File.Exists(Database.DatabaseLocation));
            Analyse("1", MakeFolder("a.txt", "a"));
            Database.GetObjectRuns();
            ListViewItem run = Database.DBRunListViewObject.Items.Cast<ListViewItem>().Single();
            Assert.Equal(new[] { "1", "Run 1" }, new[] { run.Text, run.SubItems[1].Text });
            // SubItems[11] is the Status column of the run list.
            Assert.Equal("Complete", run.SubItems[11].Text);
        }

        [Fact]
        public void AnalysisCountsFilesFoldersAndDuplicates()
        {
            string root = MakeFolder("a.txt", "same", "sub/b.txt", "same");
            DocumentProcessing analysis;
            // A file that another program holds open for writing is still read and hashed.
            using (new FileStream(Path.Combine(root, "sub", "b.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                analysis = Analyse("1", root);
            }
            Assert.Equal("Complete", analysis.ProcessStatus);
            // Expects two documents, two folders (the root and sub) and one duplicate, joined into
            // one string with SQLite's || operator.
            Assert.Equal("2 2 1", Value("SELECT document_count || ' ' || folder_count || ' ' || no_of_duplicates FROM run_information WHERE run_id = 1"));
            string firstID = Value("SELECT object_id FROM object_information WHERE name = 'a.txt'");
            Assert.Equal(firstID, Value("SELECT duplicate_of FROM object_information WHERE name = 'b.txt'"));
            Assert.Equal("Start", analysis.DocAddButtonObject.Text);
        }

        [Fact]
        public void CancelStopsTheWalkAndDeletesTheRun()
        {
            // The cancel is seen while the top folder's files are walked, so every subfolder is
            // skipped.
            string[] files = Enumerable.Range(0, 100).SelectMany(i => new[] { (i < 4 ? "d" + i + "/" : "") + "f" + i + ".txt", "file " + i }).ToArray();
            // One hundred files: the first four are in subfolders d0 to d3 and the other 96 are in
            // the root. The cancel is sent right after the worker starts.
            DocumentProcessing analysis = Analyse("1", MakeFolder(files), 0, started => started.ThreadCancel());
            Assert.Equal("Cancelled", analysis.ProcessStatus);
            Assert.False(Database.CheckIfRunExists("1"));
            // A cancelled run leaves no object rows behind, as well as no run row.
            Assert.Equal("0", Value("SELECT COUNT(*) FROM object_information WHERE run_id = 1"));
        }

        [Fact]
        public void ExistingRunIDIsFound()
        {
            Analyse("7", MakeFolder("a.txt", "a"));
            Assert.True(Database.CheckIfRunExists("7"));
            Assert.False(Database.CheckIfRunExists("8"));
            // A run whose row cannot be inserted ends as Error and leaves the existing run as it was.
            Assert.Equal("Error", Analyse("7", MakeFolder("b.txt", "b", "c.txt", "c")).ProcessStatus);
            // The first run with ID 7 had one document, and it still has one after the second run
            // fails.
            Assert.Equal("1", Value("SELECT document_count FROM run_information WHERE run_id = 7"));
        }

        [Fact]
        public void ExportWritesHeaderAndObjectsInOrder()
        {
            Analyse("1", MakeFolder("a.txt", "a", "b.txt", "b", "s/c.txt", "c"));
            string csv = Path.Combine(UserFolder, "run.csv");
            Assert.Equal("Complete", RunMode("EXPORTRUN", "1", "", csv).ProcessStatus);
            string[] lines = File.ReadAllLines(csv);
            Assert.StartsWith("\"Object ID\",\"Duplicate Of Object\",\"Filename\"", lines[0]);
            // The objects come out ordered by ID, one line each after the header.
            Assert.Equal(new[] { "\"1\"", "\"2\"", "\"3\"" }, lines.Skip(1).Select(line => line.Split(',')[0]));
        }

        [Fact]
        public void ImportOfAnExportedRunKeepsEveryColumn()
        {
            // Three 1 MiB files, two with the same content. The third file's name holds a comma,
            // so a value split on bare commas would break the import.
            string mega = new string('x', 1024 * 1024);
            Analyse("1", MakeFolder("a.bin", mega, "s/b.bin", mega, "s/c.t,xt", mega.Replace('x', 'y')));
            // 3221225472 bytes is 3 GiB, beyond the range of a 32-bit integer, so the export and
            // import must keep the size whole.
            Value("UPDATE object_information SET file_size = 3221225472 WHERE name = 'c.t,xt'");
            string csv = Path.Combine(UserFolder, "run.csv");
            RunMode("EXPORTRUN", "1", "", csv);
            RunMode("IMPORT", "2", "", csv);
            // 3074.0 is the 3072 MB set above plus two 1 MB files; the one duplicate adds 1.0 MB.
            Assert.Equal("3 3074.0 1 1.0 Imported", Value("SELECT document_count || ' ' || total_size || ' ' || no_of_duplicates || ' ' || size_of_duplicates || ' ' || run_status FROM run_information WHERE run_id = 2"));
            Assert.Equal("3", Value("SELECT COUNT(*) FROM object_information a, object_information b WHERE a.run_id = 1 AND b.run_id = 2 AND a.object_id = b.object_id " +
                "AND a.duplicate_of = b.duplicate_of AND a.name = b.name AND a.folder = b.folder AND a.file_size = b.file_size AND a.extension = b.extension " +
                "AND a.creation_time = b.creation_time AND a.last_access_time = b.last_access_time AND a.last_write_time = b.last_write_time " +
                "AND a.status = b.status AND a.md5_file_hash = b.md5_file_hash AND a.type = b.type AND a.comments = b.comments"));
        }

        [Fact]
        public void ImportStopsOnCancelAndFailsOnAMissingFile()
        {
            string csv = Path.Combine(UserFolder, "many.csv");
            // Five hundred well-formed rows, enough that a cancel sent right after the start stops
            // the import part way.
            File.WriteAllLines(csv, new[] { "header" }.Concat(Enumerable.Range(1, 500).Select(i => "\"" + i + "\",\"0\",\"f.txt\",\"1\",\"/x\",\"\",\".txt\",\"\",\"\",\"ACCESSIBLE\",\"h\",\"FILE\",\"\"")));
            Assert.Equal("Cancelled", RunMode("IMPORT", "1", "", csv, 0, started => started.ThreadCancel()).ProcessStatus);
            Assert.True(Convert.ToInt32(Value("SELECT COUNT(*) FROM object_information")) < 500);
            // An import file that does not exist ends the job as Error.
            Assert.Equal("Error", RunMode("IMPORT", "2", "", Path.Combine(UserFolder, "missing.csv")).ProcessStatus);
        }

        [Fact]
        public void ExportStructureWritesPlaceholders()
        {
            // f1.txt appears twice with the same content, so the one under b is written with the
            // "DUPLICATE - " prefix.
            string root = MakeFolder("a/f1.txt", "one", "a/b/f2.txt", "two", "a/b/f1.txt", "one");
            Analyse("1", root);
            string output = Path.Combine(UserFolder, "out");
            RunMode("EXPORTSTRUCTURE", "1", "", output);
            // The structure is rebuilt under the output folder, then the run ID, then the source
            // root without its leading slash.
            string folder = Path.Combine(output, "1", root.TrimStart('/'), "a");
            foreach (string file in new[] { "f1.txt", "b/f2.txt", "b/DUPLICATE - f1.txt" })
            {
                Assert.Equal(new[] { "This is a test file only" }, File.ReadAllLines(Path.Combine(folder, file)));
            }
        }

        [Fact]
        public void CompareListsRunOneObjectsFoundInRunTwo()
        {
            // Only q.txt and s.txt share content, so the file should hold the header and exactly
            // one pair.
            string first = MakeFolder("p.txt", "1", "q.txt", "2");
            string second = MakeFolder("r.txt", "3", "s.txt", "2");
            Analyse("1", first);
            Analyse("2", second);
            string csv = Path.Combine(UserFolder, "compare.csv");
            RunMode("COMPARERUNS", "1", "2", csv);
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal(2, lines.Length);
            string q = Value("SELECT object_id FROM object_information WHERE name = 'q.txt'");
            string s = Value("SELECT object_id FROM object_information WHERE name = 's.txt'");
            Assert.Equal("\"" + q + "\",\"" + Path.Combine(first, "q.txt") + "\",\"q.txt\",\"" + s + "\",\"" + Path.Combine(second, "s.txt") + "\",\"s.txt\"", lines[1]);
        }

        [Fact]
        public void TimeSpanCountsDatesPerMonth()
        {
            // Under a locale that writes the day first; the months' first and last days count.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            // Gives a date a given number of months back, in the current culture's format; day 0
            // means the month's last day. The en-GB culture puts the day first, and the first day
            // at midnight and the last day test the month edges.
            Func<int, int, int, string> date = (back, day, hour) => { DateTime month = DateTime.Now.AddMonths(-back); return new DateTime(month.Year, month.Month, day == 0 ? DateTime.DaysInMonth(month.Year, month.Month) : day, hour, 0, 0).ToString(); };
            string csv = Path.Combine(UserFolder, "dates.csv");
            File.WriteAllLines(csv, new[] {
                "header",
                "\"1\",\"0\",\"a.txt\",\"1\",\"/x\",\"" + date(0, 15, 12) + "\",\".txt\",\"" + date(1, 15, 12) + "\",\"" + date(2, 0, 12) + "\",\"ACCESSIBLE\",\"h1\",\"FILE\",\"\"",
                "\"2\",\"0\",\"b.txt\",\"1\",\"/x\",\"" + date(0, 15, 12) + "\",\".txt\",\"" + date(0, 15, 12) + "\",\"" + date(2, 1, 0) + "\",\"ACCESSIBLE\",\"h2\",\"FILE\",\"\"" });
            RunMode("IMPORT", "1", "", csv);
            var series = RunMode("TIMESPAN", "1", "", "", 3).DBTimeSpanChart.Series;
            // The culture is restored before the asserts, so a failing assert cannot leave en-GB
            // set for later tests.
            CultureInfo.DefaultThreadCurrentCulture = null;
            Thread.CurrentThread.CurrentCulture = culture;
            // The X labels count months back from the current one: both creation dates fall in
            // month 0, the access dates in months 0 and 1, and both write dates in month 2.
            Assert.Equal(new[] { "0", "1", "2" }, series["File Creation"].Points.XValues);
            Assert.Equal(new double[] { 2, 0, 0 }, series["File Creation"].Points.YValues);
            Assert.Equal(new double[] { 1, 1, 0 }, series["File Access"].Points.YValues);
            Assert.Equal(new double[] { 0, 0, 2 }, series["File Write"].Points.YValues);
        }

        [Fact]
        public void DeleteRemovesTheRunAndItsObjects()
        {
            Analyse("1", MakeFolder("a.txt", "a", "b.txt", "b"));
            Database.DeleteObjectRun("1");
            Database.GetObjectRuns();
            Assert.Empty(Database.DBRunListViewObject.Items);
            // Deleting a run must remove its object rows too, not just its row in the run table.
            Assert.Equal("0", Value("SELECT COUNT(*) FROM object_information"));
        }

        [Fact]
        public void AnalysisQueryIsShownWithTwoDecimals()
        {
            Analyse("1", MakeFolder("a.txt", "a", "b.txt", "b", "c.txt", "c"));
            // The count of three is expected to come out as "3.00" after FormatString.
            Assert.Equal("3.00", Database.FormatString(Database.ObjectAnalysis("SELECT COUNT(*) FROM object_information WHERE run_id = 1")));
        }

        [Fact]
        public void DebugLogHasTheRunSteps()
        {
            Analyse("1", MakeFolder("a.txt", "a"));
            // The log sits in the same per-user folder as the database, here under the test's XDG
            // folder.
            string log = File.ReadAllText(Path.Combine(UserFolder, "EvriTra", "DocumentAnalyzerDocument30", "DocumentAnalyzer.log"));
            Assert.Contains(" Retrieving the Number of Files", log);
            Assert.Contains(" Found: 1 Files", log);
        }

        [Fact]
        public void FormatStringKeepsAtMostTwoDecimals()
        {
            // Digits past the second decimal are cut, not rounded: "12.3456" gives "12.34", not
            // "12.35". Shorter values, even "12.", are kept as they are.
            Assert.Equal("12.34", Database.FormatString("12.3456"));
            Assert.Equal("12.34", Database.FormatString("12.34"));
            Assert.Equal("12.3", Database.FormatString("12.3"));
            Assert.Equal("12.", Database.FormatString("12."));
        }

        [Fact]
        public void DuplicateRulesSkipEmptyAndLargeFilesAndPointAtTheFirstCopy()
        {
            string mega = new string('x', 1024 * 1024);
            // The limit is 1 MB. Three files hold "copy", two are empty and two are 1 MiB, so only
            // c2.txt and c3.txt should count as duplicates, both of 1.txt.
            Analyse("1", MakeFolder("1.txt", "copy", "2/e1.txt", "", "2/e2.txt", "", "3/c2.txt", "copy", "4/c3.txt", "copy", "5/big1.bin", mega, "6/big2.bin", mega), 1);
            string first = Value("SELECT object_id FROM object_information WHERE name = '1.txt'");
            Assert.Equal(first, Value("SELECT duplicate_of FROM object_information WHERE name = 'c3.txt'"));
            Assert.Equal("2", Value("SELECT no_of_duplicates FROM run_information"));
            // AND binds before OR: no file here may have a duplicate_of, and the two big files may
            // also have no hash.
            Assert.Equal("0", Value("SELECT COUNT(*) FROM object_information WHERE name IN ('e1.txt', 'e2.txt', 'big1.bin', 'big2.bin') AND (duplicate_of <> 0 OR md5_file_hash <> '' AND name LIKE 'big%')"));
        }
    }
}
