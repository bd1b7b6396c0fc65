/*
 * Prepares and launches an application whose files are stored in a database. RunModel runs the
 * steps in a fixed order: it claims a named mutex, rewrites tbwin.ini with a port range from
 * Mapper, and opens the read-write database to learn the name of the read-only database. It then
 * shows or clears update messages, creates subdirectories and compares local file CRCs with stored
 * ones, collecting the differing names into blobString. Those files are fetched either on the
 * calling thread or on a worker thread behind a progress dialog, after which the run command is
 * read and started and a timer polls for a newer database. Later steps rely on ro_db, rodbName,
 * blobString and useProgressDlg being set by earlier ones.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Resources;

using System.Windows.Forms;
using System.Drawing;

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// Holds the state of one load run; RunModel returns 0 on success, 1 on any failure or cancel,
	/// and 2 when an instance is already running.
	/// </summary>
	public class AppLoaderModel
    {
        //===============================================================
        // global member data

        private bool				test = false;
        private bool                runApp = true;  // run the application after loading
        /// <summary>
        /// When true, no message boxes are shown for errors or update notices, and the constructor
        /// turns off the progress dialog.
        /// </summary>
        private bool                silent = false;
        /// <summary>
        /// Guards against re-entry: CheckForNewDB shows a MessageBox, whose modal loop keeps
        /// pumping messages, so the Forms timer can tick again while a check is still open; this
        /// flag makes such ticks return at once.
        /// </summary>
        private bool                checkRunning = false;
        /// <summary>
        /// Given in seconds and multiplied by 1000 when the timer is armed, so 1800 becomes an
        /// interval of 1,800,000 ms.
        /// </summary>
        private int                 dbPollInterval = 1800; // 30 minutes

        /// <summary>
        /// p1 times the port setup, p4 the CRC scan and p3 the file fetch; p3 stays null when
        /// nothing is fetched. The durations reach the view only in test mode.
        /// </summary>
        private HiPerfTimer p1 = null;
        private HiPerfTimer p3 = null;
        private HiPerfTimer p4= null;

        /// <summary>
        /// rw_db is opened first in RunModel; ro_db is opened in DisplayOnlineUpdateErrors on the
        /// database named by the view, and the later steps read from it. Both are disposed in
        /// RunModel's finally block.
        /// </summary>
        private Database			ro_db;
		private Database			rw_db;
		private Logger				logger;
        private Mapper              mapper;

		private string				dbhost;
        private string              applId;
        private string              viewname;
        private string              rodbName;
        private string              runCommand;

        /// <summary>
        /// Decides whether files are fetched on a worker thread behind a dialog; the constructor
        /// clears it in silent mode, and BuildBlobString clears it when few files differ.
        /// </summary>
        private bool                useProgressDlg = true;
        private bool                allowCancel = true;
        /// <summary>
        /// Set when the user cancels the dialog; RunModel's catch blocks then neither show messages
        /// nor log.
        /// </summary>
        private bool                cancelled = false;
        private Button              btnCancel;
        private Thread              thread = null;
        /// <summary>
        /// Written by the worker thread when FetchBlobFiles throws, then rethrown on the calling
        /// thread by DoProgressDialog.
        /// </summary>
        private Exception           fetchError = null;

        protected ProgressDialog    progressDlg = null;

        ModelViewState              alViewState;

        private Process             appProcess;

        /// <summary>
        /// Accumulates a parenthesised SQL IN list of quoted subdir+file names that FetchBlobFiles
        /// uses as its filter.
        /// </summary>
        private StringBuilder       blobString;
        /// <summary>
        /// The dialog is kept only when more than this many files differ: 10 files are fetched
        /// sequentially, 11 use the dialog.
        /// </summary>
        private int                 blobThreshold = 10;
        private CRC32               crc;

        /// <summary>
        /// Held in a field so the mutex created in IsAppRunning stays referenced after the method
        /// returns; its name is the applId, so loaders for different applIds do not block each
        /// other.
        /// </summary>
        private Mutex               procMutex;


        //===============================================================
		// constructor

		public AppLoaderModel(string dbhost, string applId, string viewname)
            : this (dbhost, applId, viewname, false)
        { } 
       // the 4 arg ctor provides extra silent control

        public AppLoaderModel(string dbhost, string applId, string viewname, bool silent)
        {
			// set up global members
			this.dbhost = dbhost;
            this.applId = applId;
            this.viewname = viewname;

            alViewState = new ModelViewState();

            // Starts the IN list with its opening parenthesis; BuildBlobString appends each name
            // followed by a comma and closes the list.
            this.blobString = new StringBuilder("(");
            this.crc = new CRC32();
			this.test = false;

            this.silent = silent;

			// Each model writes to a newly named log file.
			logger = new Logger(Logger.GetNewLogFilename());

            InitializeComponent();
            // In silent mode there is no dialog, so any differing files are always extracted on
            // the calling thread.
            if (useProgressDlg && silent)
            {
                useProgressDlg = false;
            }
            logger.WriteLine(LogType.Info, "useProgressDialog = " + (useProgressDlg ? "true" : "false"));
        }

        //===============================================================
        // Initialize Progress Dialog Components

        private void InitializeComponent()
        {
			this.btnCancel = new Button();
			this.btnCancel.Anchor = (AnchorStyles.Right | AnchorStyles.Bottom);
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.btnCancel.Location = new Point(368, 66);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new Size(72, 23);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "Cancel";
		}

        //===============================================================
        // properties

        public bool Test {
            // In test mode RunModel shows the command in a message box instead of starting it, and
            // reports the timings to the view.
            get { return test; }
            set { test = value; }
        }

        public bool RunApp {
            get { return runApp; }
            set { runApp = value; }
        }

        public bool Silent {
            get { return silent; }
            set { silent = value; }
        }   

        public int DBPollInterval {
            get { return dbPollInterval; }
            set { dbPollInterval = value; }
        } 

        // the database password: the dbPassword setting, else the applId
        private string DBPassword {
            // Read on each access, so every connection string built later uses the current
            // setting.
            get {
                string password = AppSettingsManager.GetManager().GetValue("dbPassword");
                return (password != null) ? password : this.applId;
            }
        }

        /// <summary>
        /// A view subscribes here; PushChanges hands it the shared alViewState after timings or the
        /// started process are stored in it.
        /// </summary>
        public delegate void PushChangesToView(ModelViewState alViewState);
        public PushChangesToView PushViewChanges;
        
        public void PushChanges()
        {
            // With no subscriber, the state is simply not pushed.
            if (PushViewChanges != null)
            {
                PushViewChanges(alViewState);
            }
        }

        //===============================================================
        // run the Model
		
        public int RunModel() {

			// Every caught exception maps to return code 1, and the finally block always runs,
			// including on the early return with 2.
			try
			{
                // Step #0: Check to see if there is an instance already running
                if (IsAppRunning()) {
                    logger.WriteLine(LogType.Warning, "The application is already running, no action performed");
                    return 2;
                }
                // Step #1: Setup the Transbase Ports:
                SetupTransbasePorts();

                // p2 covers opening both databases, the update-message handling and the directory
                // creation.
                HiPerfTimer p2 = new HiPerfTimer();
                p2.Start();
                // The driver and user are the applId, and the database is its "_rw" variant on
                // dbhost: applId "abc" on host "srv" gives "DATABASE=abc_rw@srv".
                this.rw_db = new Database("DRIVER={" + this.applId + "};" +
				                        "DATABASE=" + this.applId + "_rw@" + this.dbhost + ";" +
				                        "UID=" + this.applId + ";" +
				                        "PWD=" + this.DBPassword + ";");
                // Must run before BuildTree and BuildBlobString, because it opens ro_db, which
                // both of them query.
                DisplayOnlineUpdateErrors();
				this.BuildTree();
                p2.Stop();

                // BuildBlobString may clear useProgressDlg, so the check below reads the value it
                // leaves.
                if (this.BuildBlobString() > 0) {
                    // used the progress dialog with subthread
                    // or extract the files sequentially in this thread
                    if (this.useProgressDlg) {
                        // DoProgressDialog returns 1 only when the user cancelled while the worker
                        // was still running.
                        if (this.DoProgressDialog() == 1)
                            return 1;
                    }
                    else {
                        this.FetchBlobFiles();
                    }
                }

	            // Throws DBQueryException when loader_exec_v has no row, which makes RunModel
	            // return 1.
	            this.GetRunCommand();

                if (this.test) {
                    // p1 and p4 are always set by this point; p3 is set only if files were
                    // fetched, hence the null check.
                    alViewState.P1 = p1.Duration;
                    alViewState.P2 = p2.Duration;
                    alViewState.P3 = (p3 != null) ? p3.Duration : 0;
                    alViewState.P4 = p4.Duration;
                    this.PushChanges();
 
                    // The timer ticks every 10 seconds while the blocking MessageBox keeps the
                    // message loop running, so CheckForNewDB can be exercised, and it is stopped
                    // once the box is closed.
                    System.Windows.Forms.Timer dbTimer = new System.Windows.Forms.Timer();
                    dbTimer.Tick += new EventHandler (CheckForNewDB);
                    dbTimer.Interval = 10000;
                    dbTimer.Enabled = true;
                    MessageBox.Show("The following string would be executed: .\\" + this.runCommand);
                    dbTimer.Stop();
                }
                else if (this.runApp) {
                    this.StartApplication();
                    this.PushChanges();

                    // This timer is left enabled after RunModel returns, so polling continues for
                    // as long as the thread's message loop runs.
                    System.Windows.Forms.Timer dbTimer = new System.Windows.Forms.Timer();
                    dbTimer.Tick += new EventHandler (CheckForNewDB);
                    dbTimer.Interval = this.dbPollInterval * 1000;
                    dbTimer.Enabled = true;
                }
            }
            catch (MapperFailedException e)
            {
                // Messages appear only when neither silent nor cancelled, and logging is skipped
                // when cancelled; each handler shows its specific message before the generic fatal
                // one.
                if (!silent && !cancelled)
                {
                    ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());
                    MessageBox.Show(rm.GetString("MapperError"));
                    MessageBox.Show(rm.GetString("FatalError"));
                }
                if (!cancelled)
                {
                    logger.WriteLine (LogType.Error, e.Message);
                }
                return 1;
            }
            catch (OpenDBTransactionException e)
            {
                if (!silent && !cancelled)
                {
                    ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());
                    MessageBox.Show(rm.GetString("OpenDBTransactionError"));
                    MessageBox.Show(rm.GetString("FatalError"));
                }
                if (!cancelled)
                {
                    logger.WriteLine (LogType.Error, e.Message);
                }
                return 1;
            }
            catch (DBQueryException e)
            {
                if (!silent && !cancelled)
                {
                    ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());
                    MessageBox.Show(rm.GetString("DBQueryError"));
                    MessageBox.Show(rm.GetString("FatalError"));
                }
                if (!cancelled)
                {
                    logger.WriteLine (LogType.Error, e.Message);
                }
                return 1;
            }
            catch (CorruptTbwinException e)
            {
                if (!silent && !cancelled)
                {
                    ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());
                    MessageBox.Show(rm.GetString("CorruptTbwinError"));
                    MessageBox.Show(rm.GetString("FatalError"));
                }
                if (!cancelled)
                {
                    logger.WriteLine (LogType.Error, e.Message);
                }
                return 1;
            }
            catch (FileNotFoundException e)
            {
                if (!silent && !cancelled)
                {
                    ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());
                    // This includes a missing tbwin.ini, since SetupTransbasePorts opens it by
                    // relative path; the missing file's name is shown.
                    MessageBox.Show(rm.GetString("FileNotFoundError") + ": " + e.FileName);
                    MessageBox.Show(rm.GetString("FatalError"));
                }
                if (!cancelled)
                {
                    logger.WriteLine (LogType.Error, e.Message);
                }
                return 1;
            }
            catch (Exception e)
            {
                if (!silent && !cancelled)
                {
                    ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());
                    MessageBox.Show(rm.GetString("FatalError"));
                }
                if (!cancelled)
                {
                    // The catch-all logs the full exception text, including the stack trace,
                    // whereas the specific handlers log only the message.
                    logger.WriteLine (LogType.Error, e.ToString());
                }
                return 1;
            }
            finally {
                // in the thread-spawning case, signal the progress dialog to close, and
                // abort the child thread if it is still running
                if (this.useProgressDlg) {
                    // progressDlg is null when no dialog was created, for example after the early
                    // return with 2 or in the sequential path; the resulting exception is
                    // swallowed.
                    try { progressDlg.evDoneWorking.Set(); } catch {}

                    // A live thread here means the fetch did not finish, for example because an
                    // exception left RunModel while the worker was still running.
                    if (thread != null && thread.IsAlive) {
                        try { thread.Abort(); } catch {}
                    }
                }

                // Either database may be null if RunModel failed before opening it.
                if (this.ro_db != null) {
                    this.ro_db.Dispose();
                }

                if (this.rw_db != null) {
                    this.rw_db.Dispose();
                }
            }
            return 0;
        }

		//===============================================================
		// Check to see if there is already an instance running

        private bool IsAppRunning() {
            // The initial-ownership request and the zero-timeout WaitOne work together: if this
            // call created the mutex, the thread already owns it and WaitOne returns true at once.
            // If another process holds it, WaitOne returns false without blocking.
            this.procMutex = new Mutex(true, applId);
            return !procMutex.WaitOne(0, false);
        }

		//===============================================================
		// Setup the Transbase Ports:

        private void SetupTransbasePorts() {
			// Rewrites tbwin.ini into tbwin.new, with only the service-names entry of the [tbwin]
			// section changed, then copies it back.
			this.p1 = new HiPerfTimer();
            this.p1.Start();
            // Mapper supplies the from and to ports that the service-names entry must list.
            this.mapper = new Mapper( applId, dbhost );
            int from_port, to_port;
            mapper.GetPorts(out from_port, out to_port);
			// Both files are resolved against the current working directory.
			StreamReader tbwinFile = new StreamReader("tbwin.ini");
			StreamWriter tbwinFileNew = new StreamWriter("tbwin.new");
			bool svcnamesFlag = false;

			// Lines before the [tbwin] header are copied unchanged; the header is matched after
			// trimming whitespace.
			string line = tbwinFile.ReadLine();
			while ( line != null && ! line.Trim().Equals("[tbwin]") ) {
				tbwinFileNew.WriteLine (line);
				line = tbwinFile.ReadLine();
			}
			// Without a [tbwin] section the file counts as corrupt; both streams are closed before
			// the throw, and tbwin.ini is left untouched.
			if ( line == null ) {
				tbwinFile.Close();
				tbwinFileNew.Close();
				throw new CorruptTbwinException ("tbwin.ini is corrupt");
			}
			tbwinFileNew.WriteLine (line);

			line = tbwinFile.ReadLine();
			// The section ends at the next line that starts with "[" after trimming, or at the end
			// of the file.
			while ( line != null && ! line.Trim().StartsWith("[")) {
				// An entry is matched only when it starts in the first column; each matching line
				// is replaced, so several entries stay several.
				if (line.StartsWith("TRANSBASE_SERVICENAMES=")) {
					svcnamesFlag = true;
					// For example, ports 2024 and 2030 give "TRANSBASE_SERVICENAMES=2024:2030".
					tbwinFileNew.WriteLine ("TRANSBASE_SERVICENAMES=" + from_port + ":" + to_port);
				}
				else {
					tbwinFileNew.WriteLine (line);
				}
				line = tbwinFile.ReadLine();
			}
            
            // the section had no service names entry
            if (!svcnamesFlag) {
                // When the section had no entry, one is appended at the end of the section, before
                // the next header.
                tbwinFileNew.WriteLine ("TRANSBASE_SERVICENAMES=" + from_port + ":" + to_port);
            }

            // copy the rest of the file
			if (line != null) {
				// line already holds the next section header read by the loop above, so it is
				// written before the remaining lines are copied.
				tbwinFileNew.WriteLine (line);
                while ((line = tbwinFile.ReadLine()) != null) {
                    tbwinFileNew.WriteLine (line);
                }
            }
			tbwinFile.Close();
			tbwinFileNew.Close();
            // Overwrites tbwin.ini with the rebuilt copy; tbwin.new stays on disk.
            File.Copy("tbwin.new", "tbwin.ini", true);
            p1.Stop();
        }

		//===============================================================
		// Display online update errors (limit to once per online update)

        private void DisplayOnlineUpdateErrors() {
            // The first row of "<viewname>_name_v" names the read-only database that holds the
            // loader views.
            IDataReader dbReader = this.rw_db.Query ("select name from " + this.viewname + "_name_v");
            dbReader.Read();
            this.rodbName = dbReader ["name"].ToString();
            dbReader.Close();

            // Same driver, user and password as rw_db; only the database name differs.
            this.ro_db = new Database("DRIVER={" + this.applId + "};" +
                                "DATABASE=" + this.rodbName + "@" + this.dbhost + ";" +
                                "UID=" + this.applId + ";" +
                                "PWD=" + this.DBPassword + ";");

            AppSettingsManager apsm = AppSettingsManager.GetManager();
            // The name saved by the previous run; it is null on the first run, so no update notice
            // is shown then.
            string prevDB = apsm.GetValue("rodbName");
            bool update = false;
            if (prevDB != this.rodbName && prevDB != null) {
                dbReader = this.ro_db.Query ("select increment from dual");
                dbReader.Read();
                // Expects optional letters followed by eight digits, read as a four-digit year, a
                // two-digit month and a two-digit day.
                Match matcher = Regex.Match (((dbReader ["increment"]).ToString()), @"[a-zA-Z]*(?<year>[0-9]{4})(?<month>[0-9]{2})(?<day>[0-9]{2})");
                DateTime versionTime = new DateTime (Convert.ToInt32 (matcher.Groups["year"].ToString()),
                                                     Convert.ToInt32 (matcher.Groups["month"].ToString()),
                                                     Convert.ToInt32 (matcher.Groups["day"].ToString()));

                if (!silent) {
                    ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());

                    // "D" is the long date pattern of the current culture.
                    MessageBox.Show(String.Format(rm.GetString("UpdateNoticeMessage"), versionTime.ToString("D")), rm.GetString("UpdateTitle"));
                }
                dbReader.Close();
                apsm.Remove("rodbName");
                this.logger.WriteLine(LogType.Info, "A new online update has been detected (" + versionTime.ToString("D") + ")");
                update = true;
            }
            // The current name is saved on every run, so the next run compares against this one.
            apsm.AddValue("rodbName", this.rodbName);
            apsm.Save();

            if (update) {
                // a new online update was detected - clean up the qlink_error table
                dbReader = this.rw_db.Query ("select tname from systable where tname='QLINK_ERROR'");
                // The systable lookup ensures the delete runs only when the QLINK_ERROR table
                // exists; after a new update its rows are removed rather than shown.
                if (dbReader.Read()) {
                    int rowsRemoved = this.rw_db.NonQuery ("delete from QLINK_ERROR");
                    if (rowsRemoved > 0) {
                        this.logger.WriteLine (LogType.Info, rowsRemoved + " stale QLINK_ERROR entries removed");
                    }
                }
                dbReader.Close();
                return;
            }
            
            if (!silent) {
                dbReader = this.rw_db.Query ("select tname from systable where tname='QLINK_ERROR'");
                if (dbReader.Read()) {
                    dbReader.Close();
                    dbReader = this.rw_db.Query ("select * from qlink_error");
                    while (dbReader.Read())	{
                        ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());
                        // The try sits inside the loop, so a row that fails to display shows its
                        // own error box and the remaining rows are still shown.
                        try {
                            string resname = dbReader ["resname"].ToString();
                            // The params column is split on commas to fill the placeholders: "a,b"
                            // fills {0} and {1}. A text with {1} but params "a" makes
                            // String.Format throw, which lands in the final catch.
                            string[] args = (dbReader ["params"].ToString()).Split(',');
                            // GetString returns null for an unknown resource name, which is
                            // reported by name instead of being formatted.
                            string msg = rm.GetString(resname);
                            if (msg == null) {
                                MessageBox.Show (String.Format("invalid error message:{0}", resname), rm.GetString("UpdateTitle"));
                            }
                            else {
                                if (args == null) {
                                    MessageBox.Show(msg, rm.GetString("UpdateTitle"));
                                }
                                else {
                                    MessageBox.Show(String.Format(msg, args), rm.GetString("UpdateTitle"));
                                }
                            }
                        }
	                    catch (ArgumentNullException e) {
                            MessageBox.Show("Could not display message due to missing information.", rm.GetString("UpdateTitle"));
                            this.logger.WriteLine (LogType.Error, e.ToString());
                        }
	                    catch (InvalidOperationException e) {
                            MessageBox.Show("Could not display message due to invalid operation.", rm.GetString("UpdateTitle"));
                            this.logger.WriteLine (LogType.Error, e.ToString());
                        }
	                    catch (MissingManifestResourceException e) {
                            MessageBox.Show("Could not display message due to improper manifest.", rm.GetString("UpdateTitle"));
                            this.logger.WriteLine (LogType.Error, e.ToString());
                        }
	                    catch (Exception e) {
                            MessageBox.Show("Could not display message due to unhandled error.", rm.GetString("UpdateTitle"));
                            this.logger.WriteLine (LogType.Error, e.ToString());
                        }
                    }
                }
                // When the table is missing, this closes the systable reader; otherwise it closes
                // the qlink_error reader.
                dbReader.Close();
            }
        }

		//===============================================================
		// Build the tree

        private void BuildTree() {
		    // Creates any missing subdirectory named in loader_files_v; "." stands for the base
		    // folder itself and is excluded.
		    IDataReader dbReader = this.ro_db.Query("select distinct subdir from loader_files_v "
										   		  + " where subdir <> '.'");

		    // Every file path in this class is relative to the parent of the working directory.
		    DirectoryInfo d = new DirectoryInfo("..");
    		while (dbReader.Read()) {
                string subdir = dbReader["subdir"].ToString();
                // A subdir such as "../x" resolves outside the base folder and is skipped rather
                // than created.
                if (!IsUnderBaseFolder("../" + subdir)) {
                    this.logger.WriteLine(LogType.Warning, "Skipping subdir " + subdir + " - not below ..");
                    continue;
                }
                if (!Directory.Exists("../" + subdir)) {
                    this.logger.WriteLine(LogType.Info, "Creating ../" + subdir);
				    // CreateSubdirectory also creates any missing intermediate folders.
				    d.CreateSubdirectory(subdir);
			    }
        	}
            dbReader.Close();
        }

		//===============================================================
		// Build a list of the blob files that are to be loaded:

        private int BuildBlobString() {
            // Counts the files to fetch, appends each to blobString and may switch off the
            // progress dialog; the returned count decides whether RunModel fetches at all.
            int filesUpdated = 0;
            this.p4 = new HiPerfTimer();
            p4.Start();
            IDataReader dbReader = this.ro_db.Query ("select file_name, subdir, crc from loader_files_v ");
			while (dbReader.Read()) {
				// The local path is subdir followed directly by file_name with no separator added,
				// and both the folder and the full path must resolve inside the base folder.
				if (!IsUnderBaseFolder("../" + dbReader["subdir"].ToString()) ||
				    !IsUnderBaseFolder("../" + dbReader["subdir"].ToString() + dbReader["file_name"].ToString())) {
					this.logger.WriteLine (LogType.Warning, "Skipping " + dbReader["subdir"].ToString() + dbReader["file_name"].ToString() + " - not below ..");
					continue;
				}
				if (File.Exists ("../" + dbReader["subdir"].ToString() + dbReader["file_name"].ToString()))	{
					uint crcFile;
					FileStream fs = new FileStream ("../" + dbReader["subdir"].ToString() + dbReader["file_name"].ToString(), FileMode.Open, FileAccess.Read, FileShare.Read);
					// The CRC is computed over the whole local file.
					crcFile = this.crc.GetCrc32 (fs);
					fs.Close();

					// Stored CRCs are compared as eight hex digits, ignoring case: a file CRC of
					// 0x1A2B formats as "00001a2b" and matches a stored "00001A2B".
					if (String.Compare(dbReader["crc"].ToString(), crcFile.ToString("x8"), true) != 0) {
                        // Single quotes are doubled to form an SQL literal: it's.dll becomes
                        // 'it''s.dll'.
                        this.blobString.Append ("'" + (dbReader["subdir"].ToString() + dbReader["file_name"].ToString()).Replace("'", "''") + "',");
						this.logger.WriteLine (LogType.Info, dbReader["file_name"].ToString() + " will be extracted from " + this.rodbName + "@" + this.dbhost + " - CRC Mismatch");
                        filesUpdated += 1;
                    }
				}
				else {
                    this.blobString.Append ("'" + (dbReader["subdir"].ToString() + dbReader["file_name"].ToString()).Replace("'", "''") + "',");
					this.logger.WriteLine (LogType.Info, dbReader["file_name"].ToString() + " will be extracted from " + this.rodbName + "@" + this.dbhost + " - New file");
                    filesUpdated += 1;
				}
			}
            dbReader.Close();
            // Appending a final literal and the closing parenthesis means the comma after the last
            // name is always followed by an item, and the list is valid even when no file differs.
            this.blobString.Append ("'mung')");

            p4.Stop();
            if (filesUpdated > 0)
                this.logger.WriteLine (LogType.Info, "A total of " + filesUpdated + " files will be extracted");

            // determine outcome of progress dialog based on threashold
            if (filesUpdated <= blobThreshold && this.useProgressDlg) {
                // With no more files than blobThreshold, RunModel fetches sequentially on the
                // calling thread.
                this.logger.WriteLine (LogType.Info, "(disabling the progress dialog)");
                this.useProgressDlg = false;
            }
            return filesUpdated;
        }

		//===============================================================
		// Get the files that are different:

        private void FetchBlobFiles() {
            this.logger.WriteLine (LogType.Info, "Extracting files:");
            this.p3 = new HiPerfTimer();
            p3.Start();
            // The filter concatenates subdir and file_name in the same way as the names in
            // blobString, so only the files listed there are returned. This method runs either on
            // the calling thread or on the worker thread started by DoProgressDialog.
            IDataReader dbReader = this.ro_db.Query ("select file_name, subdir, object from loader_files_v "
                                                   + " where subdir || file_name in " + this.blobString.ToString());
			while (dbReader.Read()) {
				string subdir = dbReader["subdir"].ToString();

				if (!IsUnderBaseFolder("../" + subdir) ||
				    !IsUnderBaseFolder("../" + subdir + dbReader["file_name"].ToString())) {
					this.logger.WriteLine (LogType.Warning, "Skipping " + subdir + dbReader["file_name"].ToString() + " - not below ..");
					continue;
				}

				if (! Directory.Exists ("../" + subdir)) {
					this.logger.WriteLine (LogType.Info, "Creating subdir ../" + subdir);
					DirectoryInfo d = new DirectoryInfo("..");
					d.CreateSubdirectory(subdir);
				}
				// Each blob is copied in chunks of at most 1,000,000 bytes through this buffer.
				byte[] fileData = new byte[1000000];
				long countBytes = 0;
				// FileMode.Create truncates an existing file, so a changed file is fully replaced.
				FileStream fs = new FileStream ("../" + subdir + dbReader["file_name"].ToString(), FileMode.Create);
                this.logger.WriteLine (LogType.Info, "FileStream(../" + subdir + dbReader["file_name"].ToString() + ", FileMode.Create)");
                
                long retBytes = 1;
				// GetBytes reads from offset countBytes and returns the number of bytes copied,
				// with 0 at the end. A 2,500,000-byte blob takes calls returning 1,000,000,
				// 1,000,000, 500,000 and 0.
				while (retBytes > 0) {
					retBytes = dbReader.GetBytes (dbReader.GetOrdinal("object"), countBytes, fileData, 0, fileData.Length);
					fs.Write (fileData, 0, (int) retBytes);
					countBytes += retBytes;
				}
				fs.Close();
			}
            dbReader.Close();
            p3.Stop();

            // synchronize cross-thread views of this shared resource
            if (this.useProgressDlg) {
                // When running behind the dialog, this signal lets it close; the exception that
                // follows when no dialog exists is swallowed.
                try { progressDlg.evDoneWorking.Set(); } catch {}
            }

            this.logger.WriteLine (LogType.Info, "Finished extracting files");
        }

        private static bool IsUnderBaseFolder(string path) {
            // Both paths are made absolute and stripped of trailing separators. A path counts as
            // inside only if it equals the base or starts with the base plus a separator, so a
            // sibling such as "C:\application" is not inside "C:\app". The comparison ignores
            // case.
            string baseDir = Path.GetFullPath("..").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return String.Equals(full, baseDir, StringComparison.OrdinalIgnoreCase) ||
                   full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private int DoProgressDialog() {
		    // suspend the progress dialog with a cancel button
            if (this.useProgressDlg) {
                // Runs FetchBlobFiles on a worker thread while the modal dialog blocks this
                // thread, then reports cancel or rethrows a worker error.
                progressDlg = new ProgressDialog();

                ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());
                progressDlg.Message = rm.GetString("PleaseWait");
			    progressDlg.AllowCancel = this.allowCancel;
                // an error of the fetch is handed back to this thread and rethrown below
                ThreadStart thrStart = delegate {
                    try { FetchBlobFiles(); }
                    catch (Exception e) {
                        fetchError = e;
                        try { progressDlg.evDoneWorking.Set(); } catch {}
                    }
                };
                thread = new Thread (thrStart);
                thread.Start();
                // ShowDialog blocks until the dialog closes, either through the user's cancel or
                // through the worker's done signal.
                progressDlg.ShowDialog();
			
                if (!progressDlg.IsDisposed) {
                    progressDlg.Dispose();
                }
                // The result is read after Dispose, which works because DialogResult is a plain
                // property of the form object.
                if (progressDlg.DialogResult == DialogResult.Cancel)
			    {
                    this.cancelled = true;
                    this.logger.WriteLine (LogType.Info, "Cancel Button pressed, AppLoader aborting ...");

                    // If the worker has already finished, a cancel has no effect and the run
                    // continues normally.
                    if (thread.IsAlive) {
                        try { thread.Abort(); } catch {}
                        return 1;
                    }
                }
                if (fetchError != null) {
                    // ExceptionDispatchInfo rethrows the worker's exception with its original
                    // stack trace, so RunModel's typed catch blocks see the original exception
                    // type.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(fetchError).Throw();
                }
			}
            return 0;
        }

        private void GetRunCommand() {
            // Only the first row of loader_exec_v is used.
            IDataReader dbReader = this.ro_db.Query ("select command from loader_exec_v ");
			if (dbReader.Read())
				this.runCommand = dbReader ["command"].ToString();
			else
                throw new DBQueryException("select file_name from loader_exec_v");
            dbReader.Close();
        }

        //===============================================================
		// launch the application:

        private void StartApplication() {
            this.appProcess = new Process();
            // Splits at the first space only: "tool.exe -a -b" gives FileName ".\tool.exe" and
            // Arguments "-a -b".
            string[] args = this.runCommand.Split (new char[] {' '}, 2);
            this.appProcess.StartInfo.FileName = @".\" + args[0];
            if (args.Length == 2)
                this.appProcess.StartInfo.Arguments = args[1];
            // Enables the Exited event for whoever receives the process through the view state.
            this.appProcess.EnableRaisingEvents = true;
            this.appProcess.Start();
            this.alViewState.AppProcess = appProcess;
        }

        //===============================================================
		// Check for a new DB and signal the main thread.

        private void CheckForNewDB (Object source, EventArgs e){
            // A tick that arrives while a check is in progress returns immediately.
            if (!checkRunning) {
                checkRunning = true;
                try {
                    logger.WriteLine (LogType.Info, "Checking for new DB (" + DateTime.Now + ")");
                    // Connects to the "_rw" database again to re-read the current read-only name;
                    // the result overwrites the rodbName field.
                    Database rodb = new Database("DRIVER={" + applId + "};" +
                                         "DATABASE=" + applId + "_rw@" + dbhost + ";" +
                                         "UID=" + applId + ";" +
                                         "PWD=" + DBPassword + ";");

                    IDataReader dbReader = rodb.Query ("select name from " + viewname + "_name_v");
                    dbReader.Read();
                    rodbName = dbReader ["name"].ToString();
                    dbReader.Close();
                    rodb.Dispose();

                    AppSettingsManager apsm = AppSettingsManager.GetManager();
                    // The stored name is not updated here, so each later tick that finds the same
                    // new name shows the restart message again.
                    if (apsm.GetValue ("rodbName") != rodbName) {
                        rodb = new Database("DRIVER={" + applId + "};" +
                                             "DATABASE=" + rodbName + "@" + dbhost + ";" +
                                             "UID=" + applId + ";" +
                                             "PWD=" + DBPassword + ";");
                        dbReader = rodb.Query ("select increment from dual");
                        dbReader.Read();
                        Match matcher = Regex.Match (((dbReader ["increment"]).ToString()), @"[a-zA-Z]*(?<year>[0-9]{4})(?<month>[0-9]{2})(?<day>[0-9]{2})");
                        DateTime versionTime = new DateTime (Convert.ToInt32 (matcher.Groups["year"].ToString()),
                                                            Convert.ToInt32 (matcher.Groups["month"].ToString()),
                                                            Convert.ToInt32 (matcher.Groups["day"].ToString()));

                        // notify user of change and shutdown
                        ResourceManager rm = new ResourceManager("AppLoader.LangRes.Messages", Assembly.GetExecutingAssembly());

                        MessageBox.Show(String.Format(rm.GetString("UpdateRestartMessage"), versionTime.ToString("D")), rm.GetString("UpdateTitle"));
                        dbReader.Close();
                        rodb.Dispose();
                        logger.WriteLine(LogType.Info, "A new database has been detected (" + versionTime.ToString("D") + ")");

                        // kickstart the timer so that we keep getting notifications
                        System.Windows.Forms.Timer dbTimer = (System.Windows.Forms.Timer) source;
                        // Disabling and then re-enabling the timer restarts its interval from now.
                        dbTimer.Enabled = false;
                        dbTimer.Enabled = true;
                    }
                }
                catch (Exception ex) {
                    // a failed check is logged and the next tick checks again
                    logger.WriteLine (LogType.Error, ex.Message);
                }
                finally {
                    // Cleared even when the check throws, so later ticks can run again.
                    checkRunning = false;
                }
            }
        }
	}
}
