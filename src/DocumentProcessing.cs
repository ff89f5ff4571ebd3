using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using System.Data.OleDb;
using System.Security.Cryptography;
using System.Threading;

namespace DocumentAnalyzer
{
    /// <summary>
    /// Walks a folder tree as one numbered run on a BackgroundWorker, writing one
    /// object_information row per file and one run_information row per run.
    /// </summary>
    class DocumentProcessing
    {
        // Document Processing Variables
        public string StatusLabelText = "";

        public string RootPath = "";
        public string RunID = "";
        public string RunName = "";
        public string RunTime = "";
        public string RunFolderCount = "";

        public string ProcessErrorMessage = "";
        public string ProcessStatus = "";

        /// <summary>
        /// Hash size limit in megabytes; 0 means every file is hashed and checked for duplicates.
        /// </summary>
        public int RunDuplicateSize = 0;

        public DateTime RunStarted;
        public DateTime RunCompleted;
        public int RunObjectCount = 0;
        public decimal RunTotalSize = 0;
        public long RunNoOfDuplicates = 0;
        public decimal RunSizeOfDuplicates = 0;


        // Parallel process variables
        public BackgroundWorker DocBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Set by ThreadProgressChanged and read by GetDirStructure between subfolders; it is the
        /// only cancel signal the walk sees.
        /// </summary>
        public bool ProcessCancelled = false;

        // Document Processing Variables
        public OleDbConnection ObjectDBConnection;

        // Document Processing Local Variables
        int ProcessObjectCount = 1;
        string ObjectComments = "";
        string ObjectStatus = "";

        // Control objects for Database Manager functions
        public Button DocRunCommandButtonObject;
        public Label DocStatusLabelObject;
        public Label DocStatusTitleLabelObject;
        public ProgressBar DocProgressBarObject;
        public ListView DocRunListViewObject;
        public Button DocCompleteButtonObject;
        public Button DocReportButtonObject;
        public Button DocAddButtonObject;


        // Access support objects
        DebugProcessing DebugProcessingObject = new DebugProcessing();
        public DatabaseManager ObjectDatabase = new DatabaseManager();

        /// <summary>
        /// Streamlines calls for parallel processing in the background
        /// </summary>
        public void SetWorkerParameters()
        {
            // Setup the background worker for processing
            DocBackgroundWorker.WorkerReportsProgress = true;
            DocBackgroundWorker.WorkerSupportsCancellation = true;

            // Each call attaches the handlers again, so calling this twice on one worker makes
            // every event fire twice.
            DocBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(this.ThreadProgressChanged);
            DocBackgroundWorker.DoWork += new DoWorkEventHandler(this.ThreadProcess);
            DocBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.ThreadWorkerCompleted);

            // Captures the label's starting text; ThreadProgressChanged uses it as the prefix of
            // every progress message.
            StatusLabelText = DocStatusLabelObject.Text;
        }

        /// <summary>
        /// Thread process controlling the worker
        /// </summary>
        public void ThreadProcess(object sender, DoWorkEventArgs e)
        {
            DocBackgroundWorker.WorkerSupportsCancellation = true;

            // The connection must be open before InsertRun, and the run row must exist before any
            // object rows reference RunID.
            this.OpenDatabase();    // open the database for this document
            this.InsertRun();       // insert a new processing run

            try
            {   // Get the number of documents to be processed
                DebugProcessingObject.UpdateDebugLog("Retrieving the Number of Files");
                // Counted up front to give the progress total; a subfolder that cannot be read is
                // left out of the count, as it is left out of the walk.
                RunObjectCount = CountFiles(RootPath);
                this.GetDirStructure(RootPath, e);
            }

            catch (Exception Err)
            {
                ProcessErrorMessage = Err.Message;
            }

            DebugProcessingObject.UpdateDebugLog("Found: " + RunObjectCount + " Files");
        }

        /// <summary>
        /// Finishes the document process and updates the run information
        /// </summary>
        private void ThreadWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DocCompleteButtonObject.Visible = true;

            // An exception that left ThreadProcess came from opening the database or inserting the
            // run row, so there is no run of this ID to update.
            if (e.Error != null)
            {
                ProcessErrorMessage = e.Error.Message;
            }

            // An empty message means no exception reached ThreadProcess; cancel is only told apart
            // from success by ProcessCancelled.
            if (ProcessErrorMessage == "")
            {
                if (ProcessCancelled)
                {
                    DocStatusTitleLabelObject.Text = "Process Cancelled";
                    ProcessStatus = "Cancelled";
                }
                else
                {
                    DocStatusTitleLabelObject.Text = "Process Complete";
                    ProcessStatus = "Complete";
                }
            }

            else
            {
                DocStatusLabelObject.Text = "ERROR: " + ProcessErrorMessage;
                ProcessStatus = "Error";
                DocProgressBarObject.Value = 100;
            }

            // UpdateRun needs the open connection and the inserted rows for GetFolderCount, and
            // the list is refreshed after it so it shows the final stats; closing must come last.
            if (e.Error == null)
                this.UpdateRun();           // Perform the run update
            this.PopulateObjectRuns();     // Refresh processing run list
            this.CloseDatabase();           // Close the database for this document
            DocBackgroundWorker.Dispose();
            DocAddButtonObject.Text = "Start";
        }

        /// <summary>
        /// Allows the user to cancel the document process
        /// </summary>
        public void ThreadCancel()
        {
            DocBackgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Main entry point for thread progress events
        /// </summary>
        public void ThreadProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // If the user cancels the process - perform the clean-up
            if (DocBackgroundWorker.CancellationPending == true)
            {
                DocStatusTitleLabelObject.Text = "Process Cancelling...Please Wait!";
                ProcessCancelled = true;

                return;
            }

            // ProcessObjectCount is one ahead of the files done because it starts at 1.
            DocStatusLabelObject.Text = StatusLabelText + " " + (ProcessObjectCount - 1) + " out of " + RunObjectCount + " Files Processed";

            if (RunObjectCount > 0)
            {
                // Integer percent from the one-ahead counter: with 10 files, after the first file
                // it is 2*100/10 = 20, and after the last it is 110, clamped to 100 below.
                int pct = (ProcessObjectCount * 100) / RunObjectCount;

                try
                {
                    if (pct > 100)
                        pct = 100;

                    DocProgressBarObject.Value = pct;
                }

                catch (Exception Err)
                {
                    MessageBox.Show(Err.Message.ToString());
                    DebugProcessingObject.UpdateDebugLog(Err.Message.ToString());
                }
            }
        }

        #region FileSystemProcessing

        /// <summary>
        /// Count the files in a folder and its subfolders, leaving out subfolders that cannot be read
        /// </summary>
        int CountFiles(string currentPath)
        {
            int FileCount = Directory.GetFiles(currentPath).Length;
            foreach (string SubFolder in Directory.GetDirectories(currentPath))
            {
                try
                {
                    FileCount += CountFiles(SubFolder);
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return FileCount;
        }

        /// <summary>
        /// Get the directory structure
        /// </summary>
        /// <param name="currentPath">Starting path / current path</param>
        void GetDirStructure(string currentPath, DoWorkEventArgs e)
        {
            // init variables
            string ObjectType = "";
            string ObjectPath = "";
            string ObjectName = "";
            string ObjectFolder = "";
            int ObjectDuplicateOf = 0;
            DateTime ObjectCreationTime = DateTime.Now;
            string ObjectExtension = "";
            DateTime ObjectLastAccessTime = DateTime.Now;
            DateTime ObjectLastWriteTime = DateTime.Now;
            long ObjectSize = 0;
            string ObjectMD5Hash = "";

            // init file and directory objects
            DirectoryInfo ObjectDI = new DirectoryInfo(currentPath);
            DirectoryInfo[] Dir = ObjectDI.GetDirectories();
            FileInfo[] DocFilesInfo = ObjectDI.GetFiles();

            // Get the file lists for this folder
            foreach (FileInfo DocFileName in DocFilesInfo)
            {
                try
                {   // format all string variables for insertion into database
                    // ObjectComments and ObjectStatus are shared with GetMD5HashFromFile, so they
                    // are reset for every file before it runs.
                    ObjectComments = "";
                    ObjectDuplicateOf = 0;
                    ObjectType = "FILE";
                    ObjectPath = DocFileName.FullName;

                    // '|' stands in for the apostrophe; GetMD5HashFromFile turns it back before
                    // opening the file.
                    string FindPath = ObjectPath.Replace("'", "|");    // handle the single ' char for SQL select
                    ObjectName = DocFileName.Name;
                    ObjectName.Replace("'", "|");               // handle the single ' char for SQL insert                        
                    ObjectCreationTime = DocFileName.CreationTime;
                    try
                    {
                        string xExt = Path.GetExtension(ObjectPath);
                        int length = xExt.ToString().Length;

                        // Path.GetExtension includes the dot; a 27-character extension keeps its
                        // first 19, and a file with no extension stores "".
                        if (length > 19)   // has to be cast as shorter value to fit database field
                            length = 19;

                        ObjectExtension = xExt.Substring(0, length);
                    }
                    catch
                    {
                        ObjectComments = "Could Not Get Extension";
                    }
                    ObjectLastAccessTime = DocFileName.LastAccessTime;
                    ObjectLastWriteTime = DocFileName.LastWriteTime;
                    ObjectSize = DocFileName.Length;
                    // Summed in bytes here; UpdateRun converts it to megabytes.
                    RunTotalSize += ObjectSize;             // track the total size

                    // Added the md5 file hash + summarize duplicates
                    ObjectStatus = "ACCESSIBLE";
                    ObjectMD5Hash = "";

                    // determine the run limit of md5 hash + check for duplicates
                    if (RunDuplicateSize == 0)
                    {
                        ObjectMD5Hash = GetMD5HashFromFile(FindPath);
                        ObjectDuplicateOf = CheckForDuplicates(ObjectMD5Hash, ObjectSize);
                    }

                    else
                    {
                        // The limit is in megabytes: 5 gives 5 * 1024 * 1024 = 5,242,880 bytes,
                        // and files at or over it get no hash and duplicate_of 0.
                        if (ObjectSize < (RunDuplicateSize * 1024L * 1024))
                        {
                            ObjectMD5Hash = GetMD5HashFromFile(ObjectPath);
                            ObjectDuplicateOf = CheckForDuplicates(ObjectMD5Hash, ObjectSize);
                        }
                    }

                    ObjectFolder = Path.GetDirectoryName(ObjectPath);
                    // Apostrophes in comments become spaces rather than '|', since comments are
                    // never turned back.
                    ObjectComments = ObjectComments.Replace("'", " ");   // handle the single ' char for SQL insert

                    // Insert the data
                    InsertObjectForRun(ObjectType, ObjectPath, ObjectFolder, ObjectName, ObjectCreationTime, ObjectExtension, ObjectLastAccessTime,
                                        ObjectLastWriteTime, ObjectSize, ObjectStatus, ObjectMD5Hash, ObjectDuplicateOf, ObjectComments);
                    ProcessObjectCount++;
                }

                catch (Exception Err)
                {
                    // The row is still inserted as ERROR; fields not reached before the exception
                    // keep the previous file's values.
                    ObjectComments = Err.Message.ToString().Replace("'", " ");
                    ObjectStatus = "ERROR";
                    InsertObjectForRun(ObjectType, ObjectPath, ObjectFolder, ObjectName,
                                        ObjectCreationTime, ObjectExtension, ObjectLastAccessTime, ObjectLastWriteTime,
                                        ObjectSize, ObjectStatus, ObjectMD5Hash, ObjectDuplicateOf, ObjectComments);
                    ProcessObjectCount++;
                    DebugProcessingObject.UpdateDebugLog(Err.Message.ToString());                    
                }

                //Progress bar
                DocBackgroundWorker.ReportProgress(0); // update the user interface						
            }

            // cycle each dir to get subdir and file structure
            if (Dir != null)
            {
                foreach (DirectoryInfo StartDir in Dir)
                {
                    // Once cancelled, no further folder is walked and each skipped subfolder calls
                    // DeleteObjectRun for this run.
                    if (ProcessCancelled == false)
                    {
                        try
                        {
                            GetDirStructure(currentPath + "\\\\" + StartDir.Name, e); // recursively process this directory
                        }
                        catch (UnauthorizedAccessException Err)
                        {
                            // A subfolder that cannot be read is left out, and the walk goes on.
                            DebugProcessingObject.UpdateDebugLog(Err.Message.ToString());
                        }
                    }
                    else
                        ObjectDatabase.DeleteObjectRun(RunID);
                }
            }
        }

        /// <summary>
        /// Determine the md5 Checksum Hash value for a file name
        /// </summary>
        /// <param name="fileName">File Name</param>
        /// <returns></returns>
        private string GetMD5HashFromFile(string fileName)
        {
            StringBuilder Sb = new StringBuilder();

            try
            {
                // setup the checksum object
                fileName = fileName.Replace("|", "'");    // handle the single ' char in the file name
                // Read only, and shared, so that read-only files and files held open elsewhere
                // are hashed too; the stream is closed even when reading fails.
                byte[] Bytes;
                using (FileStream Fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    MD5 Md5 = new MD5CryptoServiceProvider();

                    // obtain the MD5 Hash Value for the file
                    Bytes = Md5.ComputeHash(Fs);
                    Fs.Close();
                }

                // convert the Hash Value to string format
                for (int i = 0; i < Bytes.Length; ++i)
                {
                    // "x2" gives two lowercase hex digits per byte, so an MD5 hash is a
                    // 32-character string compared as text in CheckForDuplicates.
                    Sb.Append(Bytes[i].ToString("x2"));
                }
            }

            catch(Exception Err)
            {
                DebugProcessingObject.UpdateDebugLog(Err.Message.ToString());
                ObjectComments = Err.Message.ToString();
                ObjectStatus = "ERROR";
            }

            // Empty on any failure; CheckForDuplicates treats an empty hash as not checkable.
            return Sb.ToString();
        }
        #endregion

        #region DatabaseUpdates

        /// <summary>
        /// Open the access database file for this instance of document processing
        /// </summary>
        public void OpenDatabase()
        {
            ObjectDatabase.OpenObjectDatabase();
            ObjectDBConnection = ObjectDatabase.ObjectDBConnection;
        }

        /// <summary>
        /// Close the access database file for this instance of document processing
        /// </summary>
        public void CloseDatabase()
        {
            ObjectDatabase.CloseObjectDatabase();
        }

        /// <summary>
        /// Insert the start of a processing run
        /// </summary>
        public void InsertRun()
        {
            RunStarted = DateTime.Now;
            string Comment = "";

            // OLE DB uses positional '?' markers; the parameter names are ignored, so the
            // AddWithValue order must match the column order.
            string InsertSQLStr = "INSERT INTO run_information (run_id, run_name, run_description, run_started) VALUES (?, ?, ?, ?)";

            OleDbCommand SQLCmd = new OleDbCommand(InsertSQLStr, ObjectDBConnection);
            SQLCmd.Parameters.AddWithValue("@run_id", RunID);
            SQLCmd.Parameters.AddWithValue("@run_name", RunName);
            SQLCmd.Parameters.AddWithValue("@run_description", Comment);
            // Dates are sent as text in the current culture's format.
            SQLCmd.Parameters.AddWithValue("@run_started", RunStarted.ToString());
            SQLCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Update the ending stats for a processing run
        /// </summary>
        public void UpdateRun()
        {
            RunCompleted = DateTime.Now;
            // Bytes to megabytes, e.g. 1,572,864 becomes 1.5; the fields are overwritten, so this
            // must run only once per run.
            RunTotalSize = (((RunTotalSize / 1024) / 1024));
            RunSizeOfDuplicates = (((RunSizeOfDuplicates / 1024) / 1024));
            TimeSpan runTime = RunCompleted.Subtract(RunStarted);
            RunFolderCount = ObjectDatabase.GetFolderCount(RunID);

            // The whole minutes of the span, and a run under a minute is stored as "< 1".
            if ((int)runTime.TotalMinutes == 0)
            {
                RunTime = "< 1";
            }
            else
            {
                RunTime = ((int)runTime.TotalMinutes).ToString();
            }

            string UpdateSQLStr = "UPDATE run_information SET run_completed = ?, folder_count = ?, document_count = ?, total_size = ?, " +
                "no_of_duplicates = ?, run_time = ?, size_of_duplicates = ?, root_path = ?, run_status = ? WHERE run_Id = ?";

            OleDbCommand SQLCmd = new OleDbCommand(UpdateSQLStr, ObjectDBConnection);
            SQLCmd.Parameters.AddWithValue("@run_completed", DateTime.Now.ToString());
            SQLCmd.Parameters.AddWithValue("@folder_count", RunFolderCount);
            SQLCmd.Parameters.AddWithValue("@document_count", RunObjectCount);
            SQLCmd.Parameters.AddWithValue("@total_size", Convert.ToDouble(RunTotalSize));
            SQLCmd.Parameters.AddWithValue("@no_of_duplicates", Convert.ToDouble(RunNoOfDuplicates));
            SQLCmd.Parameters.AddWithValue("@run_time", RunTime);
            SQLCmd.Parameters.AddWithValue("@size_of_duplicates", Convert.ToDouble(RunSizeOfDuplicates));
            SQLCmd.Parameters.AddWithValue("@root_path", RootPath);
            SQLCmd.Parameters.AddWithValue("@run_status", ProcessStatus);
            SQLCmd.Parameters.AddWithValue("@run_id", RunID);
            SQLCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Insert the document object for a specific processing run
        /// </summary>
        public void InsertObjectForRun(string objectType, string objectPath, string objectFolder, string objectName, DateTime objectCreationTime, string objectExtension, 
            DateTime objectLastAccessTime, DateTime objectLastWriteTime, long objectSize, string objectStatus, string objectMD5Hash,
            int objectDuplicateOf, string objectComments)
        {
            string InsertSQLStr = "INSERT INTO object_information (run_id, object_id, type, path, folder, name, creation_time, " +
                "extension, last_access_time, last_write_time, file_size, status, md5_file_hash, duplicate_of, comments) VALUES " +
                "(?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

             try
             {
                OleDbCommand SQLCmd = new OleDbCommand(InsertSQLStr, ObjectDBConnection);
                SQLCmd.Parameters.AddWithValue("@run_id", RunID);
                // The caller increments ProcessObjectCount only after this insert, so the row
                // takes the current value.
                SQLCmd.Parameters.AddWithValue("@object_id", ProcessObjectCount);
                SQLCmd.Parameters.AddWithValue("@type", objectType);
                SQLCmd.Parameters.AddWithValue("@path", objectPath);
                SQLCmd.Parameters.AddWithValue("@folder", objectFolder);
                SQLCmd.Parameters.AddWithValue("@name", objectName);
                SQLCmd.Parameters.AddWithValue("@creation_time", objectCreationTime.ToString());
                SQLCmd.Parameters.AddWithValue("@extension", objectExtension);
                SQLCmd.Parameters.AddWithValue("@last_access_time", objectLastAccessTime.ToString());
                SQLCmd.Parameters.AddWithValue("@last_write_time", objectLastWriteTime.ToString());
                SQLCmd.Parameters.AddWithValue("@file_size", Convert.ToDouble(objectSize));
                SQLCmd.Parameters.AddWithValue("@status", objectStatus);
                SQLCmd.Parameters.AddWithValue("@md5_file_hash", objectMD5Hash);
                SQLCmd.Parameters.AddWithValue("@duplicate_of", objectDuplicateOf);
                SQLCmd.Parameters.AddWithValue("@comments", objectComments);
                SQLCmd.ExecuteNonQuery();
             }
            catch (Exception Err)   // Error Trapping
            {     // Error Trapping
                int ErrLength = 0;

                ErrLength = Err.Message.ToString().Length;
                // Keeps the stored comment within 255 characters; the Substring below drops one
                // more, so a 300-character message is stored as " - " plus 254 characters.
                if(ErrLength > 255) // has to be cast as shorter value to fit database field
                    ErrLength = 255;

                objectComments =  " - " + Err.Message.ToString().Substring(0, ErrLength-1);                
                objectName = "";

                try
                {
                    // Retries the same insert with the name blanked and the error message as the
                    // comment.
                     OleDbCommand SQLCmd = new OleDbCommand(InsertSQLStr, ObjectDBConnection);
                     SQLCmd.Parameters.AddWithValue("@run_id", RunID);
                     SQLCmd.Parameters.AddWithValue("@object_id", ProcessObjectCount);
                     SQLCmd.Parameters.AddWithValue("@type", objectType);
                     SQLCmd.Parameters.AddWithValue("@path", objectPath);
                     SQLCmd.Parameters.AddWithValue("@folder", objectFolder);
                     SQLCmd.Parameters.AddWithValue("@name", objectName);
                     SQLCmd.Parameters.AddWithValue("@creation_time", objectCreationTime.ToString());
                     SQLCmd.Parameters.AddWithValue("@extension", objectExtension);
                     SQLCmd.Parameters.AddWithValue("@last_access_time", objectLastAccessTime.ToString());
                     SQLCmd.Parameters.AddWithValue("@last_write_time", objectLastWriteTime.ToString());
                     SQLCmd.Parameters.AddWithValue("@file_size", Convert.ToDouble(objectSize));
                     SQLCmd.Parameters.AddWithValue("@status", objectStatus);
                     SQLCmd.Parameters.AddWithValue("@md5_file_hash", objectMD5Hash);
                     SQLCmd.Parameters.AddWithValue("@duplicate_of", objectDuplicateOf);
                     SQLCmd.Parameters.AddWithValue("@comments", objectComments);
                     SQLCmd.ExecuteNonQuery();
                }

                catch (Exception Err2) // Error Trapping
                {     // Error Trapping
                    DebugProcessingObject.UpdateDebugLog(Err2.Message.ToString());
                    // A second failure is only logged; the file has no row, and the next file
                    // resets these fields.
                    ObjectComments =  Err.Message.ToString();
                    ObjectStatus ="ERROR";
                }
            }           
        }

        /// <summary>
        /// Check to see if the md5 file checksum for this run is a duplicate of an existing file
        /// </summary>
        public int CheckForDuplicates(string objectMD5Hash, long objectSize)
        {
            int iDuplicateOf = 0;

            // Zero-byte files are never matched, so empty files are not counted as duplicates of
            // each other.
            if (objectSize > 0)
            {

                if (objectMD5Hash != "")
                {
                    // Only rows with duplicate_of = 0 match, so a duplicate always points at the
                    // first copy seen, never at another duplicate.
                    string SelectSQLStr = "SELECT object_id FROM object_information WHERE run_id = ? AND md5_file_hash = ? AND (duplicate_of = 0)";
                    OleDbCommand SQLCmd = new OleDbCommand(SelectSQLStr, ObjectDBConnection);
                    SQLCmd.Parameters.AddWithValue("@run_id", RunID);
                    SQLCmd.Parameters.AddWithValue("@md5_file_hash", objectMD5Hash);
                    OleDbDataReader DRdoDuplicates = SQLCmd.ExecuteReader();

                    if (DRdoDuplicates.HasRows)
                    {
                        // Only the first matching row is read; with the filter above there is at
                        // most one original per hash in a run.
                        DRdoDuplicates.Read();
                        iDuplicateOf = Convert.ToInt32(DRdoDuplicates["object_id"]);
                        RunNoOfDuplicates++;
                        // Summed in bytes; UpdateRun converts it to megabytes.
                        RunSizeOfDuplicates += objectSize;
                    }
                    else
                        iDuplicateOf = 0;

                    DRdoDuplicates.Close();
                }
                else
                    iDuplicateOf = 0;
            }

            return iDuplicateOf;
        }
    
        /// <summary>
        /// Populate the document processing runs list
        /// </summary>
        public void PopulateObjectRuns()
        {
            // DatabaseManager fills whatever list view it holds, so it is handed over before each
            // refresh.
            ObjectDatabase.DBRunListViewObject = DocRunListViewObject;
            ObjectDatabase.GetObjectRuns();
        }
        #endregion
    }
}
