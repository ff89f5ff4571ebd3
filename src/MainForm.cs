/*
 * Builds the main window in code, lists the saved runs once the form has loaded, and starts each
 * long job on a background worker that reports through the window's own controls. Start hands the
 * path, run ID, name and duplicate limit to a new DocumentProcessing, then turns into a Cancel
 * button for that run. Import, export, structure export, compare and time span each get a fresh
 * DatabaseManager from NewDatabaseManager, told its job by a process mode string. Delete and the
 * SQL analysis run at once on the shared RunDatabase, and ReportPath, set by export and compare,
 * is what the Report button opens.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace DocumentAnalyzer
{
    /// <summary>
    /// The main window. It lists the runs and starts each job on a new DocumentProcessing or
    /// DatabaseManager, handing it the window's controls.
    /// </summary>
    class MainForm : Form
    {
        public ListView RunListView = new ListView();
        public TextBox RunIDTextBox = new TextBox();
        public TextBox RunNameTextBox = new TextBox();
        public TextBox PathTextBox = new TextBox();
        public TextBox AnalysisTextBox = new TextBox();
        public NumericUpDown DuplicateSizeInput = new NumericUpDown();
        public NumericUpDown MonthsInput = new NumericUpDown();
        public Button StartButton = new Button();
        public Label StatusTitleLabel = new Label();
        public Label StatusLabel = new Label();
        public ProgressBar StatusProgressBar = new ProgressBar();
        public Button CompleteButton = new Button();
        public Button ReportButton = new Button();
        public Chart TimeSpanChart = new Chart();
        /// <summary>
        /// Lives for the whole window and runs on the UI thread: loading the run list, the run ID
        /// check, delete and the SQL analysis all go through it, while background jobs get their
        /// own managers.
        /// </summary>
        public DatabaseManager RunDatabase = new DatabaseManager();
        /// <summary>
        /// Null until the first Start; the Cancel branch of StartButton_Click can only be reached
        /// after this has been assigned, because the button text becomes Cancel only after the
        /// assignment.
        /// </summary>
        public DocumentProcessing RunProcessing;
        /// <summary>
        /// Empty until an export or compare sets it; whatever Process.Start does with it, any
        /// exception is caught, shown and logged in ReportButton_Click.
        /// </summary>
        public string ReportPath = "";
        private DebugProcessing DebugProcessingObject = new DebugProcessing();

        public MainForm()
        {
            Text = "EvriTra DocumentAnalyzer";
            Size = new Size(1100, 700);

            RunListView.Dock = DockStyle.Fill;
            RunListView.View = View.Details;
            RunListView.FullRowSelect = true;
            RunListView.MultiSelect = true;
            // Twelve columns whose order fixes the subitem indexes, so Status is SubItems[11], as
            // the tests read it; each column starts 90 pixels wide.
            foreach (string column in new string[] { "Run ID", "Run Name", "Started", "Completed", "Run Time", "Folders", "Documents", "Total Size (MB)", "Duplicates", "Duplicates Size (MB)", "Root Path", "Status" })
            {
                RunListView.Columns.Add(column, 90);
            }
            // The Fill list is added first so that docking, done in reverse order of adding, gives
            // it only the space the top and bottom panels leave.
            Controls.Add(RunListView);

            FlowLayoutPanel inputPanel = new FlowLayoutPanel();
            inputPanel.Dock = DockStyle.Top;
            inputPanel.Height = 70;
            // Each AddInput call puts a caption and its control side by side, so the panel shows
            // them in the order of these calls.
            AddInput(inputPanel, "Run ID", RunIDTextBox, 60);
            AddInput(inputPanel, "Run Name", RunNameTextBox, 120);
            AddInput(inputPanel, "Path", PathTextBox, 300);
            AddInput(inputPanel, "Duplicate Size Limit (MB)", DuplicateSizeInput, 60);
            // The minimum stays at the default 0 and the default has no decimal places, so Start
            // passes a whole number of megabytes from 0 to 100000.
            DuplicateSizeInput.Maximum = 100000;
            AddInput(inputPanel, "Months", MonthsInput, 50);
            // The minimum is set before the value, so the default of 12 months always falls inside
            // the 1 to 240 range.
            MonthsInput.Minimum = 1;
            MonthsInput.Maximum = 240;
            MonthsInput.Value = 12;
            AddInput(inputPanel, "SQL", AnalysisTextBox, 250);
            StartButton.Text = "Start";
            // Wired by hand rather than through AddButton, because its text switches between Start
            // and Cancel and the same button is handed to the workers.
            StartButton.Click += new EventHandler(StartButton_Click);
            inputPanel.Controls.Add(StartButton);
            AddButton(inputPanel, "Import", new EventHandler(ImportButton_Click));
            AddButton(inputPanel, "Export Run", new EventHandler(ExportRunButton_Click));
            AddButton(inputPanel, "Export Structure", new EventHandler(ExportStructureButton_Click));
            AddButton(inputPanel, "Compare Runs", new EventHandler(CompareRunsButton_Click));
            AddButton(inputPanel, "Time Span", new EventHandler(TimeSpanButton_Click));
            AddButton(inputPanel, "Delete Run", new EventHandler(DeleteRunButton_Click));
            AddButton(inputPanel, "Analyse", new EventHandler(AnalyseButton_Click));
            Controls.Add(inputPanel);

            TimeSpanChart.Dock = DockStyle.Bottom;
            TimeSpanChart.Height = 220;
            // The tests read the time span results back by these three series names after a
            // TIMESPAN job, so renaming them here would break that lookup.
            TimeSpanChart.ChartAreas.Add("ChartArea1");
            TimeSpanChart.Legends.Add("Legend1");
            TimeSpanChart.Series.Add("File Creation");
            TimeSpanChart.Series.Add("File Access");
            TimeSpanChart.Series.Add("File Write");
            Controls.Add(TimeSpanChart);

            FlowLayoutPanel statusPanel = new FlowLayoutPanel();
            statusPanel.Dock = DockStyle.Bottom;
            statusPanel.Height = 34;
            StatusTitleLabel.AutoSize = true;
            StatusLabel.AutoSize = true;
            StatusProgressBar.Width = 200;
            statusPanel.Controls.Add(StatusTitleLabel);
            statusPanel.Controls.Add(StatusProgressBar);
            statusPanel.Controls.Add(StatusLabel);
            CompleteButton.Text = "Process Complete";
            CompleteButton.AutoSize = true;
            // Starts hidden, and CompleteButton_Click hides it and the Report button again once
            // the user acknowledges a finished job.
            CompleteButton.Visible = false;
            CompleteButton.Click += new EventHandler(CompleteButton_Click);
            statusPanel.Controls.Add(CompleteButton);
            // The existing ReportButton field is passed in, so the button placed on the panel is
            // the same one later handed to the workers.
            AddButton(statusPanel, "Report", new EventHandler(ReportButton_Click), ReportButton);
            ReportButton.Visible = false;
            Controls.Add(statusPanel);

            // The database is opened on Load rather than in the constructor, so the run list is
            // filled only once the controls exist.
            Load += new EventHandler(MainForm_Load);
        }

        private void AddInput(FlowLayoutPanel panel, string caption, Control input, int width)
        {
            Label captionLabel = new Label();
            captionLabel.Text = caption;
            captionLabel.AutoSize = true;
            captionLabel.Margin = new Padding(3, 6, 0, 0);
            input.Width = width;
            panel.Controls.Add(captionLabel);
            panel.Controls.Add(input);
        }

        /// <summary>
        /// With no button given, a new one is created and kept only by the panel; otherwise the
        /// given field is set up and placed.
        /// </summary>
        private void AddButton(FlowLayoutPanel panel, string caption, EventHandler click, Button button = null)
        {
            if (button == null)
            {
                button = new Button();
            }
            button.Text = caption;
            button.AutoSize = true;
            button.Click += click;
            panel.Controls.Add(button);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Set before opening so GetObjectRuns has a list to fill; the runs are listed only
            // when OpenObjectDatabase leaves DatabaseState true.
            RunDatabase.DBRunListViewObject = RunListView;
            RunDatabase.OpenObjectDatabase();
            if (RunDatabase.DatabaseState == true)
            {
                RunDatabase.GetObjectRuns();
            }
        }

        /// <summary>
        /// The run ID of the selected run at the given position, or "" when there is none
        /// </summary>
        private string SelectedRunID(int position)
        {
            // Position 0 is the first selected row and position 1 the second; with one row
            // selected, SelectedRunID(1) gives "". The item text is the Run ID column.
            if (RunListView.SelectedItems.Count > position)
            {
                return RunListView.SelectedItems[position].Text;
            }
            return "";
        }

        /// <summary>
        /// Refuse a run ID that is already in the database
        /// </summary>
        private bool RunIDIsNew()
        {
            // Checks the text exactly as typed; on a clash the user is told and the caller stops
            // before any worker starts.
            if (RunDatabase.CheckIfRunExists(RunIDTextBox.Text) == true)
            {
                MessageBox.Show("Run ID " + RunIDTextBox.Text + " already exists.", "EvriTra DocumentAnalyzer");
                return false;
            }
            return true;
        }

        /// <summary>
        /// A new database manager for one background operation, holding the window's controls
        /// </summary>
        private DatabaseManager NewDatabaseManager(string processMode, string statusText)
        {
            // A new manager for each job keeps its worker and job fields apart from RunDatabase
            // and from any job still running. Callers set the job fields after this returns but
            // before RunWorkerAsync.
            DatabaseManager manager = new DatabaseManager();
            manager.ProcessMode = processMode;
            manager.DBRunListViewObject = RunListView;
            manager.DBStatusLabelObject = StatusLabel;
            manager.DBStatusTitleLabelObject = StatusTitleLabel;
            manager.DBProgressBarObject = StatusProgressBar;
            manager.DBCompleteButtonObject = CompleteButton;
            manager.DBReportButtonObject = ReportButton;
            manager.DBAddButtonObject = StartButton;
            manager.DBTimeSpanChart = TimeSpanChart;
            StatusTitleLabel.Text = processMode;
            StatusLabel.Text = statusText;
            // SetWorkerParameters is called last, once the mode and every control it may use are
            // in place.
            manager.SetWorkerParameters();
            return manager;
        }

        private void StartButton_Click(object sender, EventArgs e)
        {
            // While a run is going, the Start button reads Cancel, so a second click asks the
            // current run to stop instead of starting another.
            if (StartButton.Text == "Cancel")
            {
                RunProcessing.ThreadCancel();
                return;
            }
            if (RunIDIsNew() == false)
            {
                return;
            }
            RunProcessing = new DocumentProcessing();
            RunProcessing.RootPath = PathTextBox.Text;
            RunProcessing.RunID = RunIDTextBox.Text;
            RunProcessing.RunName = RunNameTextBox.Text;
            // The control has no decimals, so the conversion to a whole number loses nothing.
            RunProcessing.RunDuplicateSize = Convert.ToInt32(DuplicateSizeInput.Value);
            RunProcessing.DocRunListViewObject = RunListView;
            RunProcessing.DocStatusLabelObject = StatusLabel;
            RunProcessing.DocStatusTitleLabelObject = StatusTitleLabel;
            RunProcessing.DocProgressBarObject = StatusProgressBar;
            RunProcessing.DocCompleteButtonObject = CompleteButton;
            RunProcessing.DocReportButtonObject = ReportButton;
            RunProcessing.DocAddButtonObject = StartButton;
            // The Start button is handed over in both roles so the run can reach it.
            RunProcessing.DocRunCommandButtonObject = StartButton;
            StatusTitleLabel.Text = "Analysing";
            StatusLabel.Text = "Analysis:";
            CompleteButton.Text = "Process Complete";
            RunProcessing.SetWorkerParameters();
            // The text is changed before the worker starts, so a click that arrives while the run
            // is under way takes the Cancel branch.
            StartButton.Text = "Cancel";
            RunProcessing.DocBackgroundWorker.RunWorkerAsync();
        }

        private void ImportButton_Click(object sender, EventArgs e)
        {
            // An import creates a new run, so it is refused for an existing run ID just as Start
            // is.
            if (RunIDIsNew() == false)
            {
                return;
            }
            DatabaseManager manager = NewDatabaseManager("IMPORT", "Import:");
            manager.RunImportPath = PathTextBox.Text;
            manager.RunID = RunIDTextBox.Text;
            manager.RunName = RunNameTextBox.Text;
            manager.DBBackgroundWorker.RunWorkerAsync();
        }

        private void ExportRunButton_Click(object sender, EventArgs e)
        {
            // Does nothing when no run is selected; with several runs selected only the first is
            // exported.
            if (SelectedRunID(0) != "")
            {
                DatabaseManager manager = NewDatabaseManager("EXPORTRUN", "Export:");
                manager.RunID = SelectedRunID(0);
                manager.ExportLocation = PathTextBox.Text;
                // Remembered so that the Report button can open the exported file.
                ReportPath = PathTextBox.Text;
                manager.DBBackgroundWorker.RunWorkerAsync();
            }
        }

        private void ExportStructureButton_Click(object sender, EventArgs e)
        {
            if (SelectedRunID(0) != "")
            {
                DatabaseManager manager = NewDatabaseManager("EXPORTSTRUCTURE", "Export Structure:");
                manager.RunID = SelectedRunID(0);
                manager.ExportLocation = PathTextBox.Text;
                manager.DBBackgroundWorker.RunWorkerAsync();
            }
        }

        private void CompareRunsButton_Click(object sender, EventArgs e)
        {
            // A second selected row implies a first, so both run IDs are set; the first selected
            // run is RunID and the second RunID2.
            if (SelectedRunID(1) != "")
            {
                DatabaseManager manager = NewDatabaseManager("COMPARERUNS", "Compare:");
                manager.RunID = SelectedRunID(0);
                manager.RunID2 = SelectedRunID(1);
                manager.ExportLocation = PathTextBox.Text;
                ReportPath = PathTextBox.Text;
                manager.DBBackgroundWorker.RunWorkerAsync();
            }
        }

        private void TimeSpanButton_Click(object sender, EventArgs e)
        {
            if (SelectedRunID(0) != "")
            {
                // The job draws its results on TimeSpanChart, so it has no status text.
                DatabaseManager manager = NewDatabaseManager("TIMESPAN", "");
                manager.RunID = SelectedRunID(0);
                manager.TimeSpanMonths = Convert.ToInt32(MonthsInput.Value);
                manager.DBBackgroundWorker.RunWorkerAsync();
            }
        }

        private void DeleteRunButton_Click(object sender, EventArgs e)
        {
            if (SelectedRunID(0) != "")
            {
                // Runs on the UI thread and deletes only the first selected run, then refills the
                // list so the deleted row disappears.
                RunDatabase.DeleteObjectRun(SelectedRunID(0));
                RunDatabase.GetObjectRuns();
            }
        }

        private void AnalyseButton_Click(object sender, EventArgs e)
        {
            // Runs the typed SQL on the UI thread; an empty result leaves the status labels
            // unchanged, and FormatString cuts to two decimals, so "12.3456" shows as "12.34".
            string result = RunDatabase.ObjectAnalysis(AnalysisTextBox.Text);
            if (result != "")
            {
                StatusTitleLabel.Text = "Analysis Result";
                StatusLabel.Text = RunDatabase.FormatString(result);
            }
        }

        private void CompleteButton_Click(object sender, EventArgs e)
        {
            // Hiding both buttons leaves the status panel ready for the next job.
            CompleteButton.Visible = false;
            ReportButton.Visible = false;
        }

        private void ReportButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the path that the last export or compare left in ReportPath.
                System.Diagnostics.Process.Start(ReportPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), "EvriTra DocumentAnalyzer");
                DebugProcessingObject.UpdateDebugLog(ex.Message.ToString());
            }
        }
    }
}
