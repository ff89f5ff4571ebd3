/*
 * Runs the analyzer's long database jobs against a local Access database over OLE DB on a
 * BackgroundWorker, and writes their progress and results into WinForms controls that the caller
 * assigns to public fields. A caller sets ProcessMode, the run IDs, the paths and the controls,
 * calls SetWorkerParameters, then starts the worker. ThreadProcess opens the connection and picks
 * a job by ProcessMode: import, export, structure export, run comparison or the monthly time-span
 * counts. Each job updates ProcessObjectCount and RunObjectCount and calls ReportProgress.
 * ThreadProgressChanged turns those counters into label text and a bar value, and turns a pending
 * cancel into ProcessCancelled, which the job loops check. ThreadWorkerCompleted then either binds
 * chart data or sets status text and buttons and reloads the run list, while the other public
 * methods query run_information and object_information directly on the open ObjectDBConnection.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Data.OleDb;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms.DataVisualization.Charting;

namespace DocumentAnalyzer
{
    /// <summary>
    /// Job state lives in public fields that the worker thread and the UI-thread handlers share.
    /// The job methods write the counters and arrays, and the progress and completion handlers read
    /// them to update the controls.
    /// </summary>
    class DatabaseManager
    {
        /// <summary>
        /// True after a successful OpenObjectDatabase, and false after a failed open or after
        /// CloseObjectDatabase.
        /// </summary>
        public bool DatabaseState = false;
        /// <summary>
        /// Assigned by OpenObjectDatabase. Every query method here uses it as it is and does not
        /// open it, so it must already be open.
        /// </summary>
        public OleDbConnection ObjectDBConnection;
        /// <summary>
        /// Reset to empty on open and on close.
        /// </summary>
        public string DatabaseError = "";
        public string DatabaseLocation = "";
        public string ExportLocation = "";
        /// <summary>
        /// The controls from here to DBTimeSpanChart are supplied by the caller, and this class
        /// only writes to them. SetWorkerParameters reads DBStatusLabelObject unless ProcessMode is
        /// TIMESPAN, so that label must be set before the call.
        /// </summary>
        public ListView DBRunListViewObject;
        public Button DBRunCommandButtonObject;
        public Label DBStatusLabelObject;
        public Label DBStatusTitleLabelObject;
        public ProgressBar DBProgressBarObject;
        public Button DBCompleteButtonObject;
        public Button DBReportButtonObject;
        public Button DBAddButtonObject;
        /// <summary>
        /// The TIMESPAN completion path looks up series named "File Creation", "File Access" and
        /// "File Write" and a chart area named "ChartArea1", so the chart must already contain
        /// them.
        /// </summary>
        public Chart DBTimeSpanChart;
        /// <summary>
        /// Sizes the three Y arrays and the X array in BuildTimeSpanChart, and is also the month
        /// count that ThreadProcess passes to it.
        /// </summary>
        public int TimeSpanMonths = 0;
        /// <summary>
        /// Index i holds the count for the month i months before the current one, so index 0 is the
        /// current month. The access and write arrays use the same indexing.
        /// </summary>
        public double[] DBCreateYValues;
        public double[] DBAccessYValues;
        public double[] DBWriteYValues;
        /// <summary>
        /// Holds each month offset as a string ("0", "1", ...) and serves as the shared X axis for
        /// all three series.
        /// </summary>
        public string[] DBxValues;
        /// <summary>
        /// No method here sets this back to false, so once set it stays set for the life of the
        /// instance.
        /// </summary>
        public bool ProcessCancelled = false;
        /// <summary>
        /// In the row-by-row jobs this starts at 1 and stays one ahead of the rows done. In
        /// TIMESPAN it holds a percentage that the progress handler shows as it is.
        /// </summary>
        public int ProcessObjectCount = 0;
        /// <summary>
        /// The expected row total. The progress handler divides by it to get a percentage.
        /// </summary>
        public int RunObjectCount = 0;
        /// <summary>
        /// Created with the instance. Its handlers are attached only by SetWorkerParameters.
        /// </summary>
        public BackgroundWorker DBBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Prefix for the running "x out of y" text, captured from the status label before the job
        /// starts.
        /// </summary>
        public string StatusLabelText = "";
        public string RunImportPath = "";
        public string RunID = "";
        /// <summary>
        /// Used only by COMPARERUNS, as the run that is searched for hash matches.
        /// </summary>
        public string RunID2 = "";
        public string RunName = "";
        /// <summary>
        /// One of IMPORT, EXPORTSTRUCTURE, EXPORTRUN, COMPARERUNS or TIMESPAN, matched
        /// case-sensitively by ThreadProcess and the handlers.
        /// </summary>
        public string ProcessMode = "";
        /// <summary>
        /// An empty value means no error. The job catch blocks fill it, or the completion handler
        /// fills it from e.Error, and a non-empty value routes completion to the error display.
        /// </summary>
        public string ProcessErrorMessage = "";
        /// <summary>
        /// Set by the completion handler to Cancelled, Complete or Error. It is not set in TIMESPAN
        /// mode.
        /// </summary>
        public string ProcessStatus = "";
        /// <summary>
        /// Wraps every CSV value on export. RemoveChars strips it again on import.
        /// </summary>
        char quoteChar = '\"';
        private DebugProcessing DebugProcessingObject = new DebugProcessing();


        /// <summary>
        /// Call this once per worker. Each call attaches the three handlers again, so a second call
        /// would make every event run its handler twice, including DoWork.
        /// </summary>
        public void SetWorkerParameters()
        {
            DBBackgroundWorker.WorkerReportsProgress = true;
            DBBackgroundWorker.WorkerSupportsCancellation = true;
            DBBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(ThreadProgressChanged);
            DBBackgroundWorker.DoWork += new DoWorkEventHandler(ThreadProcess);
            DBBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ThreadWorkerCompleted);
            // The time-span job never writes the status label, so it is not captured in that mode.
            if (ProcessMode != "TIMESPAN")
            {
                StatusLabelText = DBStatusLabelObject.Text;
            }
        }

        /// <summary>
        /// Runs on the worker thread. A fresh connection is opened for every job, and a ProcessMode
        /// outside the listed cases does nothing after the open.
        /// </summary>
        public void ThreadProcess(object sender, DoWorkEventArgs e)
        {
            DBBackgroundWorker.WorkerSupportsCancellation = true;
            OpenObjectDatabase();
            switch (ProcessMode)
            {
                case "IMPORT":
                    DebugProcessingObject.UpdateDebugLog("Import Analysis Run");
                    ImportRun(RunImportPath, RunID, RunName);
                    break;
                // For this mode ExportLocation is a root folder, and the run's tree is created
                // beneath it. For EXPORTRUN and COMPARERUNS it is the output file path.
                case "EXPORTSTRUCTURE":
                    DebugProcessingObject.UpdateDebugLog("Export Analysis Run Structure");
                    ExportStructure(RunID);
                    break;
                case "EXPORTRUN":
                    DebugProcessingObject.UpdateDebugLog("Export Analysis Run To A File");
                    ExportRun(ExportLocation, RunID);
                    break;
                case "COMPARERUNS":
                    DebugProcessingObject.UpdateDebugLog("Comparing Analysis Runs");
                    CompareRuns(ExportLocation, RunID, RunID2);
                    break;
                case "TIMESPAN":
                    DebugProcessingObject.UpdateDebugLog("Building Time Span Chart");
                    BuildTimeSpanChart(RunID, TimeSpanMonths);
                    break;
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns. e.Error holds only an exception that escaped
        /// the job method. Most job methods catch their own errors and fill ProcessErrorMessage
        /// themselves, so both routes lead to the error branch below.
        /// </summary>
        private void ThreadWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
                    
            if (e.Error != null)
            {
                ProcessErrorMessage = e.Error.Message;
            }
            // The time-span path only binds the arrays built by BuildTimeSpanChart and shows the
            // chart. It sets no status text and does not reload the run list.
            if (ProcessMode == "TIMESPAN")
            {
                DBProgressBarObject.Visible = false;
                DBTimeSpanChart.Series["File Creation"].Points.DataBindXY(DBxValues, DBCreateYValues);
                DBTimeSpanChart.Series["File Access"].Points.DataBindXY(DBxValues, DBAccessYValues);
                DBTimeSpanChart.Series["File Write"].Points.DataBindXY(DBxValues, DBWriteYValues);
                DBTimeSpanChart.ChartAreas["ChartArea1"].Area3DStyle.Enable3D = true;
                DBTimeSpanChart.Legends[0].Enabled = true;
            }
            else
            {
                DBCompleteButtonObject.Visible = true;
                DBCompleteButtonObject.Text = "Process Complete";
                // An error takes precedence over a cancel. A cancelled job that also failed shows
                // as Error.
                if (ProcessErrorMessage == "")
                {
                    if (ProcessCancelled == true)
                    {
                        DBStatusTitleLabelObject.Text = "Process Cancelled";
                        ProcessStatus = "Cancelled";
                    }
                    else
                    {

                        DBStatusTitleLabelObject.Text = "Process Complete";
                        ProcessStatus = "Complete";
                        DBCompleteButtonObject.Visible = true;
                        // Only these two modes write a report file, so only they reveal the report
                        // button.
                        if (ProcessMode == "EXPORTRUN" || ProcessMode == "COMPARERUNS" )
                        {
                            DBReportButtonObject.Visible = true;
                        }
                    }
                }
                else
                {
                    // On error the message goes on the complete button, and the bar is filled so
                    // that it does not look stalled.
                    DBCompleteButtonObject.Text = "ERROR: " + ProcessErrorMessage;
                    ProcessStatus = "Error";
                    DBProgressBarObject.Value = 100;

                }

                DBBackgroundWorker.Dispose();
                // Reloads the run list so an imported run shows. It uses the connection that
                // ThreadProcess opened, which is still open at this point.
                GetObjectRuns();
            }
        }

        /// <summary>
        /// Only requests cancellation. The loops stop when the next progress report sets
        /// ProcessCancelled on the UI thread, so a few more rows can be processed after this call.
        /// </summary>
        public void ThreadCancel()
        {
            this.DBBackgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Runs on the UI thread for each ReportProgress call. It reads the shared counters instead
        /// of e.ProgressPercentage, because every ReportProgress call in this class passes 0.
        /// </summary>
        public void ThreadProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (ProcessMode == "TIMESPAN")
            {
                DBProgressBarObject.Visible = true;
                // Here ProcessObjectCount already holds a milestone percentage (5 up to 100) set
                // by BuildTimeSpanChart.
                DBProgressBarObject.Value = ProcessObjectCount;
            }
            else
            {
                if (DBBackgroundWorker.CancellationPending == true)
                {
                    DBStatusTitleLabelObject.Text = "Process Cancelling...Please Wait!";
                    // ProcessCancelled is set only here, when a progress report arrives after
                    // CancelAsync. The export, import and compare loops stop on it, and the
                    // completed handler reads it to choose the Cancelled status.
                    ProcessCancelled = true;
                }
                else
                {
                    // Subtracting 1 undoes the start-at-1 convention. After 3 rows the counter is
                    // 4 and the label reads "3 out of N".
                    DBStatusLabelObject.Text = StatusLabelText + " " + (ProcessObjectCount - 1) + " out of " + RunObjectCount + " Files Processed";
                    // With a total of 0 the bar is left unchanged, which avoids a division by
                    // zero.
                    if (RunObjectCount > 0)
                    {
                        // Integer percentage: a counter of 4 with 10 rows gives 4*100/10 = 40. The
                        // counter runs one past the total, so 11*100/10 = 110, which the clamp
                        // below cuts to 100.
                        int i = (ProcessObjectCount * 100) / RunObjectCount;
                        // ProgressBar.Value throws when the value falls outside the bar's
                        // Minimum..Maximum. The message is shown and logged, and the job carries
                        // on.
                        try
                        {
                            if (i > 100)
                            {
                                i = 100;
                            }
                            DBProgressBarObject.Value = i;
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message.ToString());
                            DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The database lives in a per-user application-data folder. The template file in the
        /// working directory is copied there only when that folder is being created, so if the
        /// folder exists the database file is expected to be in it already.
        /// </summary>
        public OleDbConnection OpenObjectDatabase()
        {
            try
            {
                string AppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\EvriTra\\DocumentAnalyzerDocument30";
                DatabaseLocation = AppDataFolder + "\\DocumentAnalyzer.accdb";
                if (System.IO.Directory.Exists(AppDataFolder) == false)
                {
                    System.IO.Directory.CreateDirectory(AppDataFolder);
                    DatabaseLocation = AppDataFolder + "\\DocumentAnalyzer.accdb";
                    if (File.Exists(DatabaseLocation) == false)
                    {
                        File.Copy("DocumentAnalyzer.accdb", DatabaseLocation);
                    }
                }

                // Uses the ACE OLE DB 12.0 provider, which opens .accdb files.
                ObjectDBConnection = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + DatabaseLocation + ";Persist Security Info=False;");
                ObjectDBConnection.Open();
                DatabaseState = true;
                DatabaseError = "";
            }
            catch (Exception ex)
            {
                // A missing provider is recognised by matching text in the exception message. It
                // leads to the prompt offering the help page, and any other error is shown and
                // logged.
                if (ex.Message.ToString().Contains("provider not registered on the local machine") == true)
                {
                    DialogResult dr = MessageBox.Show("This application uses the Microsoft Access Database Engine which is not installed on your local machine. You can download the driver from a link on help site. Would you like to access the help site now?", "EvriTra DocumentAnalyzer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (dr == DialogResult.Yes)
                    {
                        System.Diagnostics.Process.Start("IExplore", "http://help.example/userhelp:using-document-analyzer-v3-0");
                    }
                }
                else{
                    MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                    DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
                    }
                // On failure the method still returns ObjectDBConnection. This may be the new
                // unopened connection, or the earlier value if the exception came before it was
                // built.
                DatabaseState = false;
            }
            return ObjectDBConnection;
        }

        /// <summary>
        /// Needs a prior OpenObjectDatabase call, because ObjectDBConnection is null until then.
        /// </summary>
        public void CloseObjectDatabase()
        {
            ObjectDBConnection.Close();
            DatabaseError = "";
            DatabaseState = false;
        }

        /// <summary>
        /// Writes one quoted CSV line per object row of the run, ordered by object_id, under a
        /// header. It returns false when the user declines to overwrite or an exception occurs. A
        /// run with no rows creates no file and still returns true.
        /// </summary>
        public bool ExportRun(string exportFileName,string runID)
        {
            string sql = "";
            string fileOutputLine = "";
            Boolean export = true;
            if (File.Exists(exportFileName))
            {
                DialogResult dr = MessageBox.Show("The file alreay exists, do you want to overwrite?", "EvriTra Document Analyzer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dr == DialogResult.No)
                {
                    export = false;
                }
            }
            if (export == true)
            {
                try{
                    // GetObjectCount returns "" when its query fails, and Convert.ToInt32("") then
                    // throws a FormatException that lands in the catch below.
                    RunObjectCount = Convert.ToInt32(GetObjectCount(runID));
                    ProcessObjectCount = 1;
                    sql = "SELECT * FROM object_information WHERE object_information.run_id = ? ORDER BY object_id";
                    OleDbCommand command = new OleDbCommand(sql, ObjectDBConnection);
                    // OLE DB binds parameters by position to each "?" and ignores the name given
                    // here.
                    command.Parameters.AddWithValue("@run_id", runID);
                    OleDbDataReader reader = command.ExecuteReader();
                    if (reader.HasRows == true)
                    {
                        // Thirteen columns, in the same order that ImportRun reads s[0] to s[12].
                        // The "Path" column carries the folder field, not the full path.
                        string fileHeaderLine = quoteChar + "Object ID" + quoteChar + "," + quoteChar + "Duplicate Of Object" + quoteChar + "," + quoteChar + "Filename" + quoteChar + "," + quoteChar + "File Size" + quoteChar + "," + quoteChar + "Path" + quoteChar + "," + quoteChar + "Creation Time" + quoteChar + "," + quoteChar + "Extension" + quoteChar + "," + quoteChar + "Last Access Time" + quoteChar + "," + quoteChar + "Last Write Time" + quoteChar + "," + quoteChar + "Status" + quoteChar + "," + quoteChar + "MD5 File Hash" + quoteChar + "," + quoteChar + "Object Type" + quoteChar + "," + quoteChar + "Comments" + quoteChar;
                        TextWriter tw = new StreamWriter(exportFileName);
                        tw.WriteLine(fileHeaderLine);
                        // Read runs before the cancel test, so on cancel one row is fetched but
                        // not written.
                        while (reader.Read() && ProcessCancelled == false)
                        {
                            // Commas in the text columns are turned into '|', to keep the column
                            // count. Double quotes inside values are written as they are. On
                            // import RemoveChars strips every quote.
                            fileOutputLine = quoteChar + reader["object_id"].ToString() + quoteChar + "," + quoteChar + reader["duplicate_of"].ToString() + quoteChar + "," + quoteChar + reader["name"].ToString().Replace(',', '|') + quoteChar + "," + quoteChar + reader["file_size"].ToString() + quoteChar + "," + quoteChar + reader["folder"].ToString().Replace(',', '|') + quoteChar + "," + quoteChar + reader["creation_time"].ToString().Replace(',', '|') + quoteChar + "," + quoteChar + reader["extension"].ToString().Replace(',', '|') + quoteChar + "," + quoteChar + reader["last_access_time"].ToString().Replace(',', '|') + quoteChar + "," + quoteChar + reader["last_write_time"].ToString().Replace(',', '|') + quoteChar + "," + quoteChar + reader["status"].ToString().Replace(',', '|') + quoteChar + "," + quoteChar + reader["md5_file_hash"].ToString() + quoteChar + "," + quoteChar + reader["type"].ToString() + quoteChar + "," + quoteChar + reader["comments"].ToString().Replace(',', '|') + quoteChar;
                            tw.WriteLine(fileOutputLine);
                            ProcessObjectCount = ProcessObjectCount + 1;
                            DBBackgroundWorker.ReportProgress(0);
                        }
                        tw.Close();
                    }
                    reader.Close();
                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                    DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
                    // A non-empty ProcessErrorMessage makes the completion handler show the error
                    // instead of Complete.
                    ProcessErrorMessage = ex.Message.ToString();
                    export = false;
                }
            }
            return export;
        }

        /// <summary>
        /// Recreates the run's folder tree under ExportLocation\runID and writes a one-line
        /// placeholder file for each object, without prompting about existing files. For a path
        /// "C:\Docs\A\f.txt" the directory splits into "C:", "Docs" and "A", the drive segment is
        /// skipped, and the file goes to ExportLocation\runID\Docs\A.
        /// </summary>
        public void ExportStructure(string runID)
        {
            RunObjectCount = Convert.ToInt32(GetObjectCount(runID));
            ProcessObjectCount = 1;
            string sql = "SELECT * FROM object_information WHERE run_id = ?";
            try
            {
                OleDbCommand command = new OleDbCommand(sql, ObjectDBConnection);
                command.Parameters.AddWithValue("@run_id", runID);
                OleDbDataReader reader = command.ExecuteReader();
                if (reader.HasRows == true)
                {
                    while (reader.Read() && ProcessCancelled == false)
                    {
                        // Reads the full path column, not the separate folder column, to rebuild
                        // the tree.
                        string path = reader["path"].ToString();
                        string filename = reader["name"].ToString();
                        string duplicateOf = reader["duplicate_of"].ToString();
                        string pathRoot = Path.GetPathRoot(path);
                        string directoryName =  Path.GetDirectoryName(path);
                        string[] pathSplit = directoryName.Split(Path.DirectorySeparatorChar);
                        Boolean firstLine = true;
                        string currentPath = ExportLocation + "\\" + runID;
                        // The first segment is the drive or root, which has no place under the
                        // export folder, so it is skipped.
                        foreach (string s in pathSplit)
                        {
                            if(firstLine){
                                firstLine = false;
                            }else{
                                currentPath = currentPath + "\\" + s;
                                 if(File.Exists(currentPath) == false){
                                     // Directory.CreateDirectory also creates any missing parents
                                     // and does nothing for a folder that already exists.
                                     Directory.CreateDirectory(currentPath);
                                }
                            }
                        }
                        // Every file gets this same single line. The original content is not
                        // copied.
                        string[] fileContents = new string[] { "This is a test file only"};
                        // Any value other than "0", including an empty one, marks the object as a
                        // duplicate and adds the filename prefix.
                        if(duplicateOf != "0")
                        {
                            filename = "DUPLICATE - "+filename;
                        }
                        // WriteAllLines replaces any file already at that path, so two objects
                        // with the same folder and name end up as one file.
                        System.IO.File.WriteAllLines(currentPath + "\\" + filename, fileContents);
                        ProcessObjectCount = ProcessObjectCount + 1;
                        DBBackgroundWorker.ReportProgress(0);
                    }
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(),"EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
                ProcessErrorMessage = ex.Message.ToString();
            }
        }

        /// <summary>
        /// Counts the CSV lines to set RunObjectCount, inserts each data row into
        /// object_information under runID, and totals the sizes and duplicates. It then writes one
        /// run_information row and returns true only if that last insert succeeded.
        /// </summary>
        public Boolean ImportRun(string importRunFileName, string runID, string runName)
        {
            string sql = "";
            Boolean firstLine = true;
            Boolean importOK = false;
            int fileCount = 0;
            int duplicateCount = 0;
            decimal totalBytesCount = 0;
            decimal totalDuplicateBytesCount = 0;
            string runDescription = "";
            DateTime runStart = DateTime.Now;
            string fileData;
            // This reader is outside the try, so a missing file throws out of the method. The
            // exception reaches the completion handler as e.Error.
            TextReader csvFile = new StreamReader(importRunFileName);
            while ((fileData = csvFile.ReadLine()) != null)
            {
                // Counts every line, including the header and blank lines. The field is added to
                // rather than reset, so it must start at 0 for the total to match the file.
                RunObjectCount = RunObjectCount + 1;
            }
            csvFile.Close();
            // Removes the header from the total: a header plus 10 rows gives 11 lines, so
            // RunObjectCount is 10.
            RunObjectCount = RunObjectCount - 1;
            try
            {
                using (TextReader tr = new StreamReader(importRunFileName))
                {
                    string line = "";

                    while ((line = tr.ReadLine()) != null && ProcessCancelled == false)
                    {
                        if (line != "")
                        {
                            // firstLine is true only until the first non-empty line, so that
                            // line is taken as the header and skipped.
                            if (firstLine == true)
                            {
                                firstLine = false;
                            }
                            else
                            {
                                // Columns are split on every comma and read by position. Export
                                // writes the text columns with commas turned into '|', and the
                                // Replace calls below turn them back.
                                string[] s = line.Split(',');
                                // RemoveChars strips the quotes that ExportRun wraps around every
                                // value.
                                string objectID = RemoveChars(s[0].ToString());
                                string duplicateOf = RemoveChars(s[1].ToString());
                                string fileName = RemoveChars(s[2].ToString().Replace('|', ','));
                                string fileSize = RemoveChars(s[3].ToString());
                                string folder = RemoveChars(s[4].ToString().Replace('|', ','));
                                string fileCreated = RemoveChars(s[5].ToString().Replace('|', ','));
                                string extension = RemoveChars(s[6].ToString().Replace('|', ','));
                                string lastAccess = RemoveChars(s[7].ToString().Replace('|', ','));
                                string lastWrite = RemoveChars(s[8].ToString().Replace('|', ','));
                                string status = RemoveChars(s[9].ToString().Replace('|', ','));
                                string md5Hash = RemoveChars(s[10].ToString());
                                string objectType = RemoveChars(s[11].ToString());
                                string comments = RemoveChars(s[12].ToString().Replace('|', ','));

                                sql = "INSERT INTO object_information (run_id, object_id, type, path, folder, name, creation_time, extension, last_access_time, last_write_time, file_size, status, md5_file_hash, duplicate_of, comments) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                                OleDbCommand command1 = new OleDbCommand(sql, ObjectDBConnection);
                                command1.Parameters.AddWithValue("@run_id", runID);
                                command1.Parameters.AddWithValue("@object_id", objectID);
                                command1.Parameters.AddWithValue("@type", objectType);
                                // The full path is rebuilt from the two columns: folder "C:\Docs"
                                // and name "a.txt" give "C:\Docs\a.txt".
                                command1.Parameters.AddWithValue("@path", folder + "\\" + fileName);
                                command1.Parameters.AddWithValue("@folder", folder);
                                command1.Parameters.AddWithValue("@name", fileName);
                                command1.Parameters.AddWithValue("@creation_time", fileCreated);
                                command1.Parameters.AddWithValue("@extension", extension);
                                command1.Parameters.AddWithValue("@last_access_time", lastAccess);
                                command1.Parameters.AddWithValue("@last_write_time", lastWrite);
                                command1.Parameters.AddWithValue("@file_size", fileSize);
                                command1.Parameters.AddWithValue("@status", status);
                                command1.Parameters.AddWithValue("@md5_file_hash", md5Hash);
                                command1.Parameters.AddWithValue("@duplicate_of", duplicateOf);
                                command1.Parameters.AddWithValue("@comments", comments);
                                command1.ExecuteNonQuery();
                                fileCount = fileCount + 1;
                                // Convert.ToInt64 throws on a size that is not a whole number.
                                // The catch then leaves the rows already inserted in place, and
                                // no run_information row is written.
                                totalBytesCount = totalBytesCount + Convert.ToInt64(fileSize);
                                // Duplicates are counted by the same rule as ExportStructure,
                                // where any duplicate_of other than "0" counts.
                                if (duplicateOf != "0")
                                {
                                    totalDuplicateBytesCount = totalDuplicateBytesCount + Convert.ToInt64(fileSize);
                                    duplicateCount++;
                                }
                                // Keeps the start-at-1 convention that the progress handler undoes
                                // by subtracting 1.
                                ProcessObjectCount = fileCount + 1;
                                
                            }
                        }
                        // Reported once per line, including the header and blank lines, so the bar
                        // also advances on lines that insert nothing.
                        DBBackgroundWorker.ReportProgress(0);
                    }
                    tr.Close();
                    DateTime runStop = DateTime.Now;
                    // Bytes become mebibytes by decimal division. Convert.ToInt32 then rounds to
                    // the nearest whole number, with halves going to the even one, so 2,621,440
                    // bytes gives 2.5 and then 2.
                    totalBytesCount = totalBytesCount/1024/1024;
                    totalDuplicateBytesCount = totalDuplicateBytesCount/1024/1024;
                    int totalBytes = Convert.ToInt32(totalBytesCount);
                    // Queried after the object rows are inserted, so it counts the distinct
                    // folders of this import.
                    string folderCount = GetFolderCount(runID);
                    int totalDuplicateBytes = Convert.ToInt32(totalDuplicateBytesCount);
                    // The run row is written last, so a run appears in the list only if every
                    // object row went in first, or those read before a cancel.
                    string runSQL = "INSERT INTO run_information (run_id, run_name, run_description, run_started, run_completed, run_time, root_path, document_count, folder_count, total_size, no_of_duplicates, size_of_duplicates, run_status) VALUES (?, ?, ?, ?, ?, 'N/A', 'N/A', ?, ?, ?, ?, ?, 'Imported')";
                    // Ten placeholders are bound in the order the AddWithValue calls appear.
                    // run_time and root_path are fixed at 'N/A' and run_status at 'Imported'.
                    OleDbCommand command = new OleDbCommand(runSQL, ObjectDBConnection);
                    command.Parameters.AddWithValue("@run_id", runID);
                    command.Parameters.AddWithValue("@run_name", runName);
                    command.Parameters.AddWithValue("@run_description", runDescription);
                    // runStart was taken on entry to the method, before the line count, and both
                    // times are stored as strings in the current culture's format.
                    command.Parameters.AddWithValue("@run_started", runStart.ToString());
                    command.Parameters.AddWithValue("@run_completed", runStop.ToString());
                    command.Parameters.AddWithValue("@document_count", fileCount);
                    command.Parameters.AddWithValue("@folder_count", folderCount);
                    command.Parameters.AddWithValue("@total_size", totalBytes);
                    command.Parameters.AddWithValue("@no_of_duplicates", duplicateCount);
                    command.Parameters.AddWithValue("@size_of_duplicates", totalDuplicateBytes);
                    command.ExecuteNonQuery();
                    importOK = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(),"EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
                ProcessErrorMessage = ex.Message.ToString();
            }
            return importOK;
        }

        /// <summary>
        /// For each run 1 object that has a hash, looks up run 2 objects with the same MD5 and
        /// writes one row pairing the first match with it. Run 1 objects with no hash or no match
        /// produce no line. Like ExportRun, it returns false on a declined overwrite or an
        /// exception.
        /// </summary>
        public Boolean CompareRuns(string exportFileName, string runID1, string runID2)
        {
            string sql = "";
            string sql2 = "";
            string fileOutputLine = "";
            Boolean export = true;
            if (File.Exists(exportFileName))
            {
                DialogResult dr = MessageBox.Show("The file alreay exists, do you want to overwrite?", "EvriTra Document Analyzer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (dr == DialogResult.No)
                {
                    export = false;
                }
            }
            if (export == true)
            {
                try
                {
                    RunObjectCount = RunObjectCount - 1;
                    // Progress is measured over run 1's rows, because that is the set the loop
                    // walks.
                    RunObjectCount = Convert.ToInt32(GetObjectCount(runID1));
                    ProcessObjectCount = 1;
                    sql = "SELECT * FROM object_information WHERE object_information.run_id = ?";
                    OleDbCommand command = new OleDbCommand(sql, ObjectDBConnection);
                    command.Parameters.AddWithValue("@run_id", runID1);
                    OleDbDataReader reader = command.ExecuteReader();
                    if (reader.HasRows == true)
                    {
                        string fileHeaderLine = quoteChar + "Run 1 Object ID"+quoteChar + "," + quoteChar + "Run 1 Object Path"+quoteChar + "," + quoteChar + "Run 1 Object Name"+quoteChar + "," + quoteChar + "Run 2 Object ID" + quoteChar + "," + quoteChar + "Run 2 Object Path" + quoteChar + "," + quoteChar + "Run 2 Object Name" + quoteChar;
                        TextWriter tw = new StreamWriter(exportFileName);
                        tw.WriteLine(fileHeaderLine);
                        string run1ObjectID, run1Path, run1Name, hash, run2ObjectID, run2Path, run2Name;
                        while (reader.Read() && ProcessCancelled == false)
                        {
                            run1ObjectID = reader["object_id"].ToString();
                            run1Path = reader["path"].ToString();
                            run1Name = reader["name"].ToString();
                            hash = reader["md5_file_hash"].ToString();
                            if (hash != "")
                            {
                                // One query per run 1 row. With no ORDER BY, which of several
                                // matching run 2 rows comes first is up to the database.
                                sql2 = "SELECT * FROM object_information WHERE object_information.run_id = ? AND object_information.md5_file_hash = ?";
                                OleDbCommand command2 = new OleDbCommand(sql2, ObjectDBConnection);
                                // The run ID is added before the hash to match the order of the
                                // two "?" placeholders.
                                command2.Parameters.AddWithValue("@run_id", runID2);
                                command2.Parameters.AddWithValue("@md5_file_hash", hash);
                                OleDbDataReader reader2 = command2.ExecuteReader();
                                if (reader2.HasRows == true)
                                {
                                    reader2.Read();
                                    run2ObjectID = reader2["object_id"].ToString();
                                    run2Path = reader2["path"].ToString();
                                    run2Name = reader2["name"].ToString();
                                    fileOutputLine = quoteChar + run1ObjectID + quoteChar + "," + quoteChar + run1Path + quoteChar + "," + quoteChar + run1Name + quoteChar + "," + quoteChar + run2ObjectID + quoteChar + "," + quoteChar + run2Path + quoteChar + "," + quoteChar + run2Name + quoteChar;
                                    tw.WriteLine(fileOutputLine);
                                }
                                reader2.Close();
                            }
                            // Advances for every run 1 row, matched or not, so the bar reaches the
                            // end after the last row.
                            ProcessObjectCount = ProcessObjectCount + 1;
                            DBBackgroundWorker.ReportProgress(0);
                        }
                        tw.Close();
                    }
                    reader.Close();

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                    DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
                    ProcessErrorMessage = ex.Message.ToString();
                    export = false;
                }
            }
            return export;
        }

        /// <summary>
        /// Runs the caller's SQL text exactly as given, with no parameters, and returns the first
        /// column of the first row as a string. It returns "" when there are no rows or the query
        /// fails.
        /// </summary>
        public string ObjectAnalysis(string objectSQL)
        {
            string intString = "";
            try
            {
                OleDbCommand objectCommand = new OleDbCommand(objectSQL, ObjectDBConnection);
                OleDbDataReader objectReader = objectCommand.ExecuteReader();
                if (objectReader.HasRows == true)
                {
                    objectReader.Read();
                    intString = objectReader[0].ToString();
                }
                objectReader.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
            }
            return intString;
        }

        /// <summary>
        /// Builds monthly counts for the creation, access and write dates, then fills the arrays
        /// that the completion handler binds to the chart. Progress is set to fixed milestones (5,
        /// 20, 40, 70, 80, 90, 100), which the progress handler shows directly. The arrays are
        /// sized from the TimeSpanMonths field while the queries use monthsSpan, and ThreadProcess
        /// passes TimeSpanMonths for both, so their lengths agree.
        /// </summary>
        public Boolean BuildTimeSpanChart(string runID, int monthsSpan)
        {
            Boolean chartOK = false;

            ProcessObjectCount = 5;
            DBBackgroundWorker.ReportProgress(0);
            
            string[] fileCreateData = GetTimeSpanData(runID, monthsSpan, "creation_time");
            ProcessObjectCount = 20;
            DBBackgroundWorker.ReportProgress(0);

            string[] fileAccessData = GetTimeSpanData(runID, monthsSpan, "last_access_time");
            ProcessObjectCount = 40;
            DBBackgroundWorker.ReportProgress(0);

            string[] fileWriteData = GetTimeSpanData(runID, monthsSpan, "last_write_time");
            ProcessObjectCount = 70;
            DBBackgroundWorker.ReportProgress(0);

            // New arrays are made on each build. The completion handler reads them only after this
            // method returns.
            DBCreateYValues = new double[TimeSpanMonths];
            DBAccessYValues = new double[TimeSpanMonths];
            DBWriteYValues = new double[TimeSpanMonths];
            DBxValues = new string[TimeSpanMonths];

            int i = 0;
            foreach (string value in fileCreateData)
            {
                // A month whose query failed leaves a null entry, which Convert.ToInt32 turns into
                // 0, so that month plots as zero.
                DBCreateYValues[i] = Convert.ToInt32(value);
                // The X labels are month offsets, where "0" is the current month and "1" is the
                // month before.
                DBxValues[i] = i.ToString();
                i++;
            }
            ProcessObjectCount = 80;
            DBBackgroundWorker.ReportProgress(0);

            i = 0;
            foreach (string value in fileAccessData)
            {
                DBAccessYValues[i] = Convert.ToInt32(value);
                i++;
            }
            ProcessObjectCount = 90;
            DBBackgroundWorker.ReportProgress(0);
            
            i = 0;
            foreach (string value in fileWriteData)
            {
                DBWriteYValues[i] = Convert.ToInt32(value);
                i++;
            }
            ProcessObjectCount = 100;
            DBBackgroundWorker.ReportProgress(0);
            chartOK = true;
            return chartOK;
        }


        /// <summary>
        /// Runs one COUNT query per month for a single date column. With timeSpan 3, index 0 counts
        /// the current month, 1 the month before and 2 the month before that, each returned as a
        /// string.
        /// </summary>
        public string[] GetTimeSpanData(string runID,int timeSpan, string dateFieldName)
        {
            string spanSql = "";
            // Entries that are never filled stay null. After an exception part way through, the
            // partly filled array is returned.
            string[] monthCounts = new string[timeSpan];
            try
            {
                for (int i = 0; i <= timeSpan - 1; i++){
                    // AddMonths keeps the day within the target month's length, and only the year
                    // and month of the result are used below.
                    DateTime myDate = DateTime.Now.AddMonths(-i);
                    DateTime firstDayOfMonth = FirstDayOfMonthFromDateTime(myDate);
                    // Its result plus one day, used in the query, is midnight on the first of the
                    // next month, which makes the upper bound exclusive.
                    DateTime lastDayOfMonth = LastDayOfMonthFromDateTime(myDate);

                    // dateFieldName is concatenated into the SQL, so it must be a column name.
                    // Callers pass only fixed column names. The count covers rows whose date is
                    // from midnight on the first day of the month up to, not including, midnight
                    // on the first day of the next month. Date literals are read month first, so
                    // they are written in the invariant culture's form whatever the locale.
                    spanSql = "SELECT COUNT(*) FROM object_information WHERE (((object_information.run_id)=?) AND ((object_information." + dateFieldName + ") >= #" + firstDayOfMonth.ToString(CultureInfo.InvariantCulture) + "# And (object_information." + dateFieldName + ") < #" + lastDayOfMonth.AddDays(1).ToString(CultureInfo.InvariantCulture) + "#))";
                    OleDbCommand spanCommand = new OleDbCommand(spanSql, ObjectDBConnection);
                    spanCommand.Parameters.AddWithValue("@run_id", runID);
                    OleDbDataReader spanReader = spanCommand.ExecuteReader();
                    if (spanReader.HasRows == true)
                    {
                        spanReader.Read();
                        monthCounts[i] = spanReader[0].ToString();
                    }
                    spanReader.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
            }
            return monthCounts;
        }

        /// <summary>
        /// Returns midnight on day 1 of the given date's month.
        /// </summary>
        public DateTime FirstDayOfMonthFromDateTime(DateTime dateTime)
        {
            return new DateTime(dateTime.Year, dateTime.Month, 1);
        }

        /// <summary>
        /// Returns midnight on the last day of the month: any date in a 30-day month gives day 30
        /// at 00:00. Used on its own as a bound, it would leave out rows later on that day, so
        /// GetTimeSpanData adds one day to it.
        /// </summary>
        public DateTime LastDayOfMonthFromDateTime(DateTime dateTime)
        {
            DateTime firstDayOfTheMonth = new DateTime(dateTime.Year, dateTime.Month, 1);
            return firstDayOfTheMonth.AddMonths(1).AddDays(-1);
        }

        /// <summary>
        /// Deletes the run row first and then its object rows, as two separate commands. If the
        /// second fails, the run is gone from the list while its objects remain, and the error is
        /// shown and logged.
        /// </summary>
        public void DeleteObjectRun(string runID)
        {
            try
            {
                string runSql = "DELETE FROM run_information WHERE run_id = ?";
                OleDbCommand objectRunCommand = new OleDbCommand(runSql, ObjectDBConnection);
                objectRunCommand.Parameters.AddWithValue("@run_id", runID);
                objectRunCommand.ExecuteNonQuery();
                string objectSql = "DELETE FROM object_information WHERE run_id = ?";
                OleDbCommand objectCommand = new OleDbCommand(objectSql, ObjectDBConnection);
                objectCommand.Parameters.AddWithValue("@run_id", runID);
                objectCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Reloads the run list view from run_information, ordered by run_started. It writes to the
        /// ListView, so it must run on the UI thread, as it does when called from
        /// ThreadWorkerCompleted.
        /// </summary>
        public void GetObjectRuns()
        {
            string sql = "SELECT run_information.run_id, run_information.run_name, run_information.run_description, run_information.run_started, run_information.run_completed,run_information.run_time, run_information.folder_count, run_information.document_count, run_information.total_size, run_information.no_of_duplicates, run_information.size_of_duplicates, run_information.root_path, run_information.run_status FROM run_information ORDER BY run_information.run_started";
            try
            {
                OleDbCommand command = new OleDbCommand(sql, ObjectDBConnection);
                OleDbDataReader reader = command.ExecuteReader();
                DBRunListViewObject.Items.Clear();
                DBRunListViewObject.BeginUpdate();
                if (reader.HasRows == true)
                {
                    // This placeholder item is replaced on every row by the item that Items.Add
                    // returns.
                    ListViewItem runItem = new ListViewItem();
                    while (reader.Read())
                    {
                        // The run ID fills the first column, and the eleven subitems follow in
                        // this order, so the ListView columns must be laid out in the same order.
                        // run_description is selected but not shown.
                        runItem = DBRunListViewObject.Items.Add(reader["run_id"].ToString());
                        runItem.SubItems.Add(reader["run_name"].ToString());
                        runItem.SubItems.Add(reader["run_started"].ToString());
                        runItem.SubItems.Add(reader["run_completed"].ToString());
                        runItem.SubItems.Add(reader["run_time"].ToString());
                        runItem.SubItems.Add(reader["folder_count"].ToString());
                        runItem.SubItems.Add(reader["document_count"].ToString());
                        runItem.SubItems.Add(reader["total_size"].ToString());
                        runItem.SubItems.Add(reader["no_of_duplicates"].ToString());
                        runItem.SubItems.Add(reader["size_of_duplicates"].ToString());
                        runItem.SubItems.Add(reader["root_path"].ToString());
                        runItem.SubItems.Add(reader["run_status"].ToString());
                    }
                }
                reader.Close();
                DBRunListViewObject.EndUpdate();
                DBRunListViewObject.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
            }
        }
        
        /// <summary>
        /// Returns true only when a run_information row with this ID exists. Object rows alone do
        /// not count, and a failed query also gives false.
        /// </summary>
        public Boolean CheckIfRunExists(string runID)
        {
            Boolean runExists = false;
            string sql = "SELECT * FROM run_information WHERE run_id = ?";
            try{
                OleDbCommand command = new OleDbCommand(sql, ObjectDBConnection);
                command.Parameters.AddWithValue("@run_id", runID);
                OleDbDataReader reader = command.ExecuteReader();
                if (reader.HasRows == true)
                {
                    runExists = true;
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
            }
            return runExists;
        }

        /// <summary>
        /// The inner query groups the run's objects by folder, so the outer count is the number of
        /// distinct folders. For example, folders "C:\A", "C:\A" and "C:\B" give "2". It returns ""
        /// on failure.
        /// </summary>
        public string GetFolderCount(string runID)
        {
            string folderCount = "";
            string sql = "";
            sql = "SELECT Count(*) FROM (SELECT object_information.folder FROM object_information GROUP BY object_information.run_id, object_information.folder HAVING (((object_information.run_id)=?)))";
            try
            {
                OleDbCommand command = new OleDbCommand(sql, ObjectDBConnection);
                command.Parameters.AddWithValue("@run_id", runID);
                OleDbDataReader reader = command.ExecuteReader();
                if (reader.HasRows == true)
                {
                    reader.Read();
                    folderCount = reader[0].ToString();
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
            }
            return folderCount;
        }


        /// <summary>
        /// Returns the run's object count as a string, or "" on failure. Callers convert it with
        /// Convert.ToInt32.
        /// </summary>
        public string GetObjectCount(string runID)
        {
            string fileCount = "";
            string sql = "";
            sql = "SELECT Count(*) FROM object_information WHERE object_information.run_id = ?";
            try
            {
                OleDbCommand command = new OleDbCommand(sql, ObjectDBConnection);
                command.Parameters.AddWithValue("@run_id", runID);
                OleDbDataReader reader = command.ExecuteReader();
                if (reader.HasRows == true)
                {
                    reader.Read();
                    fileCount = reader[0].ToString();
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
            }
            return fileCount;
        }

        /// <summary>
        /// The input must have at least one character, because IndexOf with a start index of 1
        /// throws on an empty string.
        /// </summary>
        public string FormatString(string inputString)
        {
            int charPosition = 0;
            string outputString = "";
            // The search starts at index 1, so a point in the first position is not found: ".5" is
            // treated as having no point and becomes ".5.00".
            charPosition = inputString.IndexOf('.', 1);
            if (charPosition > 0)
            {
                int endPosition = 0;
                // Keeps at most two digits after the point, with no rounding: "12.3456" becomes
                // "12.34", and "12.3" or "12." stays as it is. A string with no point gets ".00",
                // so "12" becomes "12.00".
                endPosition = charPosition + 3;
                if (endPosition <= inputString.Length)
                {
                    outputString = inputString.Substring(0, endPosition);
                }
                else
                {
                    outputString = inputString;
                }
            }
            else
            {
                outputString = inputString + ".00";
            }

            return outputString;
        }

        /// <summary>
        /// Removes every double quote anywhere in the value, not only the pair that wraps it.
        /// </summary>
        public string RemoveChars(string inputValue)
        { 
            string outputValue = "";
            outputValue = inputValue.Replace(quoteChar.ToString(),"");
            return outputValue;
        }
    }
}
