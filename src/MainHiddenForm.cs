/*
 * Runs a hidden form that archives a document described by an input file of @-prefixed directive
 * lines named on the command line. Start parses the command line and then takes one of two paths.
 * If the input file holds an @AVES=LOCALE or @AVES=LOCALENC line, it rewrites the file onto the
 * clipboard and a timer polls the clipboard for the reply. Otherwise it waits for a file, text or
 * image on the clipboard and zips it into the target folder. The two sides exchange only clipboard
 * text starting with @AVES=: a local archive answers @AVES=ARCHIVIA, and a @COPI request is
 * answered with @AVES=ARBKDATA, which WaitForReturnedData writes to disk. Shared fields such as
 * nomeFile, destFile, password and m_soloCopia are set by Start and the drop handler and read by
 * later steps. Closing the form ends the application.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Aves.Net.Tools.SDK.Core;
using Aves.Net.Tools.SDK.Core.ExtensionMethods;
using Aves.Net.Tools.SDK.Core.Logging;
using BraraNex.Aves.ArchiviaDoc.My;

namespace BraraNex.Aves.ArchiviaDoc
{
	public partial class MainHiddenForm : Form
	{
		/// <summary>
		/// Per-transmission state for the terminal path; EseguiArchiviazioneInTerminal creates a
		/// fresh instance, and the timer tick reads it.
		/// </summary>
		private class TerminalDataCheckDataInfo
		{
			/// <summary>
			/// Timeout in minutes, because the tick compares it with TimeSpan.TotalMinutes; 5 means
			/// the terminal path gives up five minutes after StartTime.
			/// </summary>
			public int TERMINAL_DATA_CHECK_TIMEOUT;
			/// <summary>
			/// Re-entrancy guard for TerminalDataCheckTimer_Tick. It is cleared again only when a
			/// tick ends without an outcome, so once a result is handled, later ticks return at
			/// once.
			/// </summary>
			public bool CheckInProgress;
			/// <summary>
			/// Set just before the timer is enabled; each tick measures the elapsed wait from here.
			/// </summary>
			public DateTime StartTime;
			/// <summary>
			/// The exact text placed on the clipboard, kept so the transmitted payload stays
			/// available after the send.
			/// </summary>
			public string DataToSend;
			
			public TerminalDataCheckDataInfo()
			{
				TERMINAL_DATA_CHECK_TIMEOUT = 5;
				CheckInProgress = false;
			}
		}
		
		/// <summary>
		/// Outcome of a terminal transmission, built only through the four static factories.
		/// ManageTerminalDataCheckCompletion picks its message branch from which fields are set.
		/// </summary>
		private class TerminalDataCheckResultInfo
		{
			private bool _HasAborted;
			private string _InfoMessage;
			private string _WarningMessage;
			private Exception _RaisedException;
			
			public TerminalDataCheckResultInfo()
			{}
			
			/// <summary>
			/// Failure is not stored separately: a result counts as failed exactly when GetFailed
			/// supplied an exception.
			/// </summary>
			public bool HasFailed
			{
				get
				{
					if (this._RaisedException != null) {
						return true;
					} else {
						return false;
					}
				}
			}
			
			public bool HasAborted
			{
				get
				{
					return this._HasAborted;
				}
			}
			
			public string WarningMessage
			{
				get
				{
					return this._WarningMessage;
				}
			}
			
			public string InfoMessage
			{
				get
				{
					return this._InfoMessage;
				}
			}
			
			public Exception RaisedException
			{
				get
				{
					return this._RaisedException;
				}
			}
			
			/// <summary>
			/// Success is a result with every field left at its default: not aborted, no messages,
			/// no exception.
			/// </summary>
			public static TerminalDataCheckResultInfo GetCompleted()
			{
				return new TerminalDataCheckResultInfo();
			}
			
			/// <summary>
			/// Abort with a warning, such as the timeout or a client cancel; the completion handler
			/// shows it in a warning box.
			/// </summary>
			public static TerminalDataCheckResultInfo GetAborted(string warningMessage)
			{
				TerminalDataCheckResultInfo retObj = new TerminalDataCheckResultInfo();
				retObj._HasAborted = true;
				retObj._WarningMessage = warningMessage;
				
				return retObj;
			}
			
			/// <summary>
			/// Abort with an informational message, used when the user asked to close; the
			/// completion handler shows it as plain information.
			/// </summary>
			public static TerminalDataCheckResultInfo GetAbortedByUser(string infoMessage)
			{
				TerminalDataCheckResultInfo retObj = new TerminalDataCheckResultInfo();
				retObj._HasAborted = true;
				retObj._InfoMessage = infoMessage;
				
				return retObj;
			}
			
			/// <summary>
			/// Only the exception is stored, so HasFailed becomes true while HasAborted stays
			/// false.
			/// </summary>
			public static TerminalDataCheckResultInfo GetFailed(Exception ex)
			{
				TerminalDataCheckResultInfo retObj = new TerminalDataCheckResultInfo();
				retObj._RaisedException = ex;
				
				return retObj;
			}
		}

        /// <summary>
        /// Handlers are wired and every string field is set to "" before InitializeComponent. The
        /// later steps test these fields with IsEmpty or != "", so they must start as empty
        /// strings.
        /// </summary>
        public MainHiddenForm()
		{
			FormClosing += new FormClosingEventHandler(this.MainHiddenForm_FormClosing);
			Shown += new EventHandler(this.MainHiddenForm_Shown);
			Load += new EventHandler(Form_Load);
			nomeFile = "";
			password = "";
			execLocally = false;
			destFile = "";
			originalFileName = "";
			m_soloCopia = "";
			copyFileAlreadyRequested = false;
			requestMustReturnBack = false;
			// Assigning through the property, not the field, runs its setter, which subscribes
			// clipManager_DroppedByteArrayAvailable to the new manager.
			clipManager = new BraraNex.Aves.AvesClipboard.Manager();

			InitializeComponent();
		}

        //Form overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
		protected override void Dispose(bool disposing)
		{
			try {
				if (disposing && components != null) {
					components.Dispose();
				}
			} finally {
				base.Dispose(disposing);
			}
		}
		
		//NOTE: The following procedure is required by the Windows Form Designer
		//It can be modified using the Windows Form Designer.
		//Do not modify it using the code editor.
		[DebuggerStepThrough()]
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.TerminalDataCheckTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			//
			//TerminalDataCheckTimer
			//
			TerminalDataCheckTimer.Interval = 500;
			//
			//MainHiddenForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6.0f, 13.0f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(121, 38);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "MainHiddenForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MainForm";
			this.ResumeLayout(false);
		}

        /// <summary>
        /// The timer ticks every 500 ms once enabled, and only EseguiArchiviazioneInTerminal
        /// enables it. Its Tick handler is attached by the property setter below.
        /// </summary>
        private System.Windows.Forms.Timer _TerminalDataCheckTimer;
        internal virtual System.Windows.Forms.Timer TerminalDataCheckTimer
        {
            get
            {
                return this._TerminalDataCheckTimer;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Moves the Tick subscription from the old timer to the new one, so replacing the
                // timer never leaves two timers calling the same handler.
                EventHandler value2 = this.TerminalDataCheckTimer_Tick;
                if (this._TerminalDataCheckTimer != null)
                {
                    this._TerminalDataCheckTimer.Tick -= value2;
                }
                this._TerminalDataCheckTimer = value;
                if (this._TerminalDataCheckTimer != null)
                {
                    this._TerminalDataCheckTimer.Tick += value2;
                }
            }
        }
		
		/// <summary>
		/// Null until EseguiArchiviazioneInTerminal runs; the tick handler reads it without a
		/// check, so the timer must not be enabled earlier.
		/// </summary>
		private TerminalDataCheckDataInfo terminalDataCheckData;
		
		
		private string nomeFile;
		private string password;
		private bool execLocally;
		private string destFile;
		/// <summary>
		/// Name of the first dropped file. The drop handler acts only while this is empty, so later
		/// drops in the same run are ignored.
		/// </summary>
		private string originalFileName;
		private string m_soloCopia;
		/// <summary>
		/// Set when Start has already cleared the clipboard and asked the user to copy a file, so
		/// the local wait loop does not ask a second time.
		/// </summary>
		private bool copyFileAlreadyRequested;
		private bool requestMustReturnBack;
		private AvesClipboard.Manager _clipManager;
		private AvesClipboard.Manager clipManager
		{
			get
			{
				return this._clipManager;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				// Same handler-moving pattern as the timer property, for the manager's
				// dropped-byte-array event.
				AvesClipboard.DroppedByteArrayAvailableHandler value2 = this.clipManager_DroppedByteArrayAvailable;
				if (this._clipManager != null)
				{
					this._clipManager.DroppedByteArrayAvailable -= value2;
				}
				this._clipManager = value;
				if (this._clipManager != null)
				{
					this._clipManager.DroppedByteArrayAvailable += value2;
				}
			}
		}
		
		
		
		
		
		
		/// <summary>
		/// The form is only a message-loop host, so it hides at once. A false result from Start
		/// ends the app. A true result keeps the loop alive, which the terminal path needs for its
		/// timer ticks.
		/// </summary>
		private void Form_Load(Object sender, EventArgs e)
		{
			this.Hide();
			
			if (!Start())
			{
				Application.Exit();
			}
		}
		
		/// <summary>
		/// Saves the bytes of a file dropped on the clipboard to disk and records where in destFile
		/// for the zip or copy-back step.
		/// </summary>
		private void clipManager_DroppedByteArrayAvailable(object sender, string filename, byte[] bytes)
		{
			try
			{
				MyApp.Logs.AppendDebug("Dati disponibili in clipboard, nomefile: " + filename.GetNotNull());
				
				// Only the first drop is saved; once originalFileName is set, further drops are
				// logged and ignored.
				if (this.originalFileName.IsEmpty())
				{
					originalFileName = filename;
					this.nomeFile = nomeFile.Trim();

					// With an @COPI target the bytes go straight to that path; otherwise they go
					// into the temp folder under the dropped file's own name, for example
					// "<temp>\A.PDF".
					if (!this.m_soloCopia.IsEmpty())
					{
						this.destFile = m_soloCopia;
					}
					else
					{
						if (!Directory.Exists(MyApp.AvesTempDirPath))
						{
							Directory.CreateDirectory(MyApp.AvesTempDirPath);
						}
						
						
						this.destFile = PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, Path.GetFileName(this.originalFileName));
					}
					
					FileInfo destFileInfo = new FileInfo(this.destFile);
					if (destFileInfo.Exists)
					{
						// If the stale copy cannot be deleted, a new indexed name is chosen in the
						// same folder, so a copy for @COPI still lands beside the requested path.
						if (!FilesUtils.TryToDelete(destFileInfo.FullName, true))
						{
							this.destFile = FilesUtils.GetNotExistentFileName(destFileInfo.DirectoryName, Path.GetFileName(this.destFile), "", destFileInfo.Extension, FilesUtils.NotExistentFileNameIdentifiers.ByIndex);
						}
					}
					
					// The final false argument overwrites rather than appends, so any file still
					// at destFile is replaced.
					MyProject.Computer.FileSystem.WriteAllBytes(this.destFile, bytes, false);
				}
			}
			catch (Exception ex)
			{
				// destFile is cleared after the message, so executeStandardLocalArchiviation sees
				// an empty destFile and skips the zip instead of archiving a partial file.
				MyApp.Logs.AppendError(ex);
				
				StringBuilder sbErrorMsg = new StringBuilder();
				sbErrorMsg.AppendFormat("Errore durante il salvataggio del file temporaneo:").AppendLine();
				sbErrorMsg.AppendFormat("'{0}'", this.destFile).AppendLine();
				sbErrorMsg.AppendFormat("Impossibile proseguire con l'operazione di copia").AppendLine();
				
				ShowErrorMessage(sbErrorMsg.ToString());

				this.destFile = "";
			}
		}
		
		private void MainHiddenForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Application.Exit below closes this form again (under Mono without end): that call is left alone.
			if (e.CloseReason == CloseReason.ApplicationExitCall) return;
			// Any close reason other than Application.Exit ends the whole application: the
			// progress dialog is hidden and the UI thread's loop is stopped. Calling Close on this
			// form is therefore how the archiving paths end the program.
			MyApp.ProgressDialog.Hide();
			Application.ExitThread();
			Application.Exit();
		}
		
		/// <summary>
		/// Parses the command line, picks the terminal or local path, and returns whether the
		/// message loop should keep running. It returns false on any error and after the
		/// return-data wait, so Form_Load exits the app then.
		/// </summary>
		public bool Start()
		{
			bool mustWaitForReturnedData = false;
			
			string tipoOP = string.Empty;
			string destPath = string.Empty;
			bool returnValue;
			
			try
			{
				// With no arguments there is no input file to read, so the run stops before
				// anything touches the clipboard.
				if (MyProject.Application.CommandLineArgs == null || MyProject.Application.CommandLineArgs.Count == 0)
				{
					MyApp.Logs.AppendAlert("Percorso del file di input non specificato. L'applicazione verrà terminata");
					ShowErrorMessage("Percorso del file di input non specificato. Operazione annullata");
					
					return false;
				}

				string fullCmdLine = ApplicationsUtils.GetFullCommandLine();

				// When the full command line has no spaces, that one token is read as the input
				// file for an @COPI line. Only then can m_soloCopia be set and the return-data
				// wait be turned on.
				string[] cmdArgs = fullCmdLine.Split(' ');
				if (cmdArgs.Length == 1)
				{
					if (!this.caricaParametroSoloCopia(cmdArgs[0], ref this.m_soloCopia))
					{
						return false;
					}
					
					if (!this.m_soloCopia.IsEmpty())
					{
						mustWaitForReturnedData = true;
					}
				}
				
				//** Carico i parametri
				string cmdLine = string.Empty;
				// Index 0 of Environment.GetCommandLineArgs is the program path, so joining from 1
				// keeps only the user arguments. For example, "c:\in.ave" and "@locale" become
				// "C:\IN.AVE @LOCALE" after Trim and ToUpper.
				int iParam = 1;
				while (iParam <= Environment.GetCommandLineArgs().Length - 1)
				{
					cmdLine = cmdLine + Environment.GetCommandLineArgs()[iParam] + " ";
					iParam = iParam + 1;
				}
				
				cmdLine = cmdLine.Trim().ToUpper();
				
				// This case-insensitive search with the +1 only checks that a .ave, .tmp or .txt
				// extension is present. The value is recomputed below before anything uses it.
				int posizioneEstensione = cmdLine.IndexOf(".ave", 0, StringComparison.CurrentCultureIgnoreCase);
				if (posizioneEstensione < 0)
				{
					posizioneEstensione = cmdLine.IndexOf(".tmp", 0, StringComparison.CurrentCultureIgnoreCase);
				}
				if (posizioneEstensione < 0)
				{
					posizioneEstensione = cmdLine.IndexOf(".txt", 0, StringComparison.CurrentCultureIgnoreCase);
				}
				if (posizioneEstensione >= 0)
				{
					posizioneEstensione = posizioneEstensione + 1;
				}
				else
				{
					MyApp.Logs.AppendAlert("Il file di input specificato non ha un estensione valida.");
					ShowWarningMessage("Il file di input specificato non è valido. Operazione annullata");

					return false;
				}
				
				// From here the position is re-measured without the +1 offset, for .AVE, then
				// .TMP, then .TXT, so the local branch can split out the name and the password.
				if (Strings.InStr(cmdLine, ".AVE", CompareMethod.Binary) != 0)
				{
					posizioneEstensione = cmdLine.IndexOf(".AVE");
				}
				else
				{
					posizioneEstensione = cmdLine.IndexOf(".TMP") >= 0 ? cmdLine.IndexOf(".TMP") : cmdLine.IndexOf(".TXT");
				}
				
				
				
				// The marker must have text before it (index > 0), so a command line that starts
				// with @LOCALE takes the local branch.
				if (cmdLine.IndexOf("@LOCALE") > 0)
				{
					MyApp.Logs.AppendDebug("Esecuzione dell'operazione in terminal service");
					execLocally = false;
					requestMustReturnBack = true;

					// Strings.InStr is 1-based and returns where "@LOCALE" starts. Taking InStr -
					// 2 characters drops the separating space. For "C:\X.AVE @LOCALE", InStr is 10
					// and Mid(1, 8) gives "C:\X.AVE".
					nomeFile = Strings.Mid(cmdLine, 1, Strings.InStr(cmdLine, "@LOCALE", CompareMethod.Binary) - 2);
					
					//*** bug in caso di path complesso dell'eseguibile
					string exeNameFromCmdLine = Utils.GetAssemblyName();
					// If the joined arguments still contain the executable name, everything up to
					// and including it is dropped, and surrounding quotes and spaces are trimmed.
					int exeNamePos = this.nomeFile.IndexOf(exeNameFromCmdLine, StringComparison.CurrentCultureIgnoreCase);
					if (exeNamePos >= 0)
					{
						this.nomeFile = this.nomeFile.Substring(exeNamePos + exeNameFromCmdLine.Length, this.nomeFile.Length - (exeNamePos + exeNameFromCmdLine.Length)).Trim('"').Trim();
					}
					
					StreamReader fileInput = MyProject.Computer.FileSystem.OpenTextFileReader(nomeFile);
					try
					{
						// Looks for an @TESTO line (any case) or a line starting with @AUTO (exact
						// case); either means the data is already described by the input file.
						while (!fileInput.EndOfStream)
						{
							tipoOP = fileInput.ReadLine();
							if (tipoOP.ToUpper() == "@TESTO" | tipoOP.StartsWith("@AUTO"))
							{
								execLocally = true;
								break;
							}
						}
					}
					finally
					{
						fileInput.Dispose();
					}

					// Without @TESTO or @AUTO, the data must come from the clipboard. The
					// clipboard is cleared so stale content is not taken, and the user is asked
					// once here; copyFileAlreadyRequested stops the local loop from asking again.
					if (!execLocally)
					{
						tipoOP = string.Empty;
						
						Clipboard.Clear();
						
						ShowWarningMessage("Copia il file che vuoi archiviare");
						copyFileAlreadyRequested = true;
					}
						
					execLocally = true;
				}
				else
				{
					MyApp.Logs.AppendDebug("Esecuzione dell'operazione in locale");
					if (posizioneEstensione > 0)
					{
						// posizioneEstensione is the 0-based index of the extension. For "C:\X.AVE
						// PWD", the index is 4, so the name is Mid(1, 8) = "C:\X.AVE" and the
						// password starts at 1-based position 10, giving "PWD".
						this.password = Strings.Mid(cmdLine, posizioneEstensione + 6);
						this.nomeFile = Strings.Mid(cmdLine, 1, posizioneEstensione + 4);
					}
					else
					{
						// Taken when the extension sits at index 0 or is missing from the
						// uppercase text. nomeFile then stays empty, and the check below stops the
						// run.
						execLocally = true;
					}
				}
				
				if (this.nomeFile.IsEmpty() || !File.Exists(nomeFile))
				{
					ShowWarningMessage(string.Format("Il percorso del file specificato in input ({0}) non è valido o non esiste.{1}{1}L'applicazione verrà terminata", 
					                                 nomeFile, "\r\n"), true);
					
					return false;
				}

				// The input file's own content, not the command line, decides the path: an
				// @AVES=LOCALE or @AVES=LOCALENC line sends the request across through the
				// clipboard.
				bool executeTerminalRequest = this.checkIfRequestIsForTerminal(nomeFile);
				if (executeTerminalRequest)
				{
					this.execLocally = false;
					
					AppInputParameters inputParams = new AppInputParameters();
					inputParams.InputFilePath = this.nomeFile;

					// On success this returns true with the timer running, so Form_Load leaves the
					// message loop alive until ManageTerminalDataCheckCompletion closes the form.
					returnValue = this.EseguiArchiviazioneInTerminal(inputParams);
				}
				else
				{
					// execLocally is forced true here, so EseguiArchiviazioneLocale, called only
					// from this line, always uses its long wait loop and writes @AVES=ARCHIVIA on
					// success.
					this.execLocally = true;
					
					returnValue = this.EseguiArchiviazioneLocale(destPath);
					// The local path finishes on its own, and it closes the form itself, so it
					// never waits for returned data.
					mustWaitForReturnedData = false;
				}
				
				// Only a terminal send with an @COPI target waits here. The result is then forced
				// to false so Form_Load ends the app once the wait is over.
				if (mustWaitForReturnedData && returnValue)
				{
					this.WaitForReturnedData();
					
					returnValue = false;
				}
			}
			catch (Exception ex)
			{
				MyApp.Logs.AppendError(ex);
				ShowErrorMessage("Errore imprevisto durante l'avvio. Operazione annullata");
				
				returnValue = false;
			}
			
			return returnValue;
		}
		
		private bool caricaParametroSoloCopia(string inputFilePath, ref string soloCopiaParam)
		{
			if (inputFilePath.IsEmpty())
			{
				return false;
			}
			
			try
			{
				StreamReader fileInput = new StreamReader(inputFilePath);
				try
				{
					while (!fileInput.EndOfStream)
					{
						string riga = fileInput.ReadLine();
						
						if (riga.StartsWith("@COPI", StringComparison.CurrentCultureIgnoreCase))
						{
							int iPosUguale = riga.IndexOf("=");
							if (iPosUguale >= 0)
							{
								soloCopiaParam = riga.Substring(iPosUguale + 1).Trim();
							}
						}
					}
				}
				finally
				{
					fileInput.Dispose();
				}
				
				// A return of 1 from GetClipboard is followed by a 200 ms pause and a message
				// pump, the same pattern the local wait loop uses after a hit.
				if (this.clipManager.GetClipboard() == 1)
				{
					Thread.Sleep(200);
					Application.DoEvents();
				}
				
				return true;
			}
			catch (Exception ex)
			{
				MyApp.Logs.AppendError(ex);
				
				ShowErrorMessage(string.Format("Si è verificato un errore durante la copia del file '{0}', consultare i log per maggiori informazioni", soloCopiaParam));
				
				return false;
			}
		}
		
		[MethodImpl(MethodImplOptions.NoOptimization|MethodImplOptions.NoInlining)]
		private bool EseguiArchiviazioneInTerminal(AppInputParameters inputParams)
		{
			StringBuilder sbDataToAvesTerminal = new StringBuilder();
			
			int rowNumber = 0;

			try
			{
				MyApp.Logs.AppendDebug("Archiviazione in T.S. => Initializzazione...");

				terminalDataCheckData = new TerminalDataCheckDataInfo();
				
				
				if (!MyApp.ConsoleMode)
				{
					MyApp.ProgressDialog.Show(this, true, true);
					MyApp.ProgressDialog.ReportProgress("Archiviazione", "Inizializzazione tramissione in corso...", string.Empty);
				}
				

				string currRow;

				MyApp.Logs.AppendDebug("Archiviazione in T.S. => Elaborazione del file di input...");
				
				StreamReader sourceFile = MyProject.Computer.FileSystem.OpenTextFileReader(inputParams.InputFilePath);
				try
				{
					while (sourceFile.Peek() >= 0)
					{
						currRow = sourceFile.ReadLine();
						
						rowNumber = rowNumber + 1;
						
						//** Se siamo nella seconda riga allora forzo delle informazioni qui
						if (rowNumber == 2)
						{
							//** Scrivo la versione
							sbDataToAvesTerminal.AppendLine("@AVES=ARCHIV");
							sbDataToAvesTerminal.AppendLine(string.Format("@VERSIONE={0}", AvesUtils.App.GetAvesTerminalFormatVersion(MyProject.Application.Info.Version, true)));
							
							//** Riscrivo la seconda riga
							sbDataToAvesTerminal.AppendLine(currRow.TrimEnd());
						}
						else
						{
							// A row of "@AVES=?" is sent as "@AVES=LOCALENC". That is one of the
							// two markers checkIfRequestIsForTerminal looks for.
							if (currRow.TrimEnd().Equals("@AVES=?", StringComparison.Ordinal))
							{
								currRow = "@AVES=LOCALENC";
							}
							
							//** Scrivo la riga "così com'è"
							sbDataToAvesTerminal.AppendLine(currRow.TrimEnd());
						}
					}
				}
				finally
				{
					sourceFile.Dispose();
				}
				
				// Every "@NOME" becomes "@NOMD" in the sent text; the local parser accepts both
				// prefixes the same way.
				terminalDataCheckData.DataToSend = sbDataToAvesTerminal.ToString().Replace("@NOME", "@NOMD");
				
				// This strips the line end left by the last AppendLine ("\r\n", or "\n" under Mono),
				// so the clipboard payload does not end with an empty line.
				terminalDataCheckData.DataToSend = Strings.Mid(terminalDataCheckData.DataToSend, 1, terminalDataCheckData.DataToSend.Length - Environment.NewLine.Length);
				
				MyApp.Logs.AppendDebug("Archiviazione in T.S. => Scrittura dei dati in clipboard...");
				
				//** Scrivo i dati nella clipboard
				Clipboard.SetDataObject(terminalDataCheckData.DataToSend, false, 14, 149);
				
				
				MyApp.ProgressDialog.CloseDialogButtonVisible = true;
				Application.DoEvents();
				
				MyApp.ProgressDialog.ReportProgress("Archiviazione", "Trasmissione in corso...", string.Empty);
				
				// StartTime must be set before the timer is enabled, because the first tick
				// measures the timeout from it.
				this.terminalDataCheckData.StartTime = DateTime.Now;
				this.TerminalDataCheckTimer.Enabled = true;
				
				return true;
			}
			catch (Exception ex)
			{
				MyApp.Logs.AppendError(ex);
				ShowErrorMessage("Errore imprevisto durante l'archiviazione locale. Operazione annullata");
				
				return false;
			}
			finally
			{
				MyApp.Logs.AppendDebug("Archiviazione in T.S. => Terminata");
			}
		}
		
		[MethodImpl(MethodImplOptions.NoOptimization|MethodImplOptions.NoInlining)]
		private bool EseguiArchiviazioneLocale(string destPath)
		{
			bool flagAuto = false;
			bool flagTesto = false;
			bool flagCopyFile = false;
			bool flagImporta = false;
			int filesFound = 0;
			int imagesFound = 0;
			int textSectionsFound = 0;
			bool archiviationResult = false;

			string currRow = string.Empty;
			string testoText = string.Empty;
			string returnCopiedFilesDest = string.Empty;
			
			try
			{
				MyApp.Logs.AppendDebug("Archiviazione in locale => Initializzazione...");
				
				if (nomeFile != "")
				{
					MyApp.Logs.AppendDebug("Archiviazione in locale => Lettura dei file di input in corso...");
					
					//** Carica i parametri
					StreamReader fileInput = MyProject.Computer.FileSystem.OpenTextFileReader(nomeFile);
					try
					{
						while (!fileInput.EndOfStream)
						{
							currRow = fileInput.ReadLine();
							// Directives are matched by their first six characters; for example
							// "@PERC=C:\ARC" gives the key "@PERC=". Shorter lines are compared
							// whole, which is how the six-character keys "@TESTO" and "@IMPOR"
							// match.
							string riga = currRow.Length >= 6 ? currRow.Substring(0, 6) : currRow;
							if (riga == "@PERC=")
							{
								// A trailing backslash is added so later @DATA= values and the zip
								// name join correctly; for example "C:\ARC" becomes "C:\ARC\".
								destPath = currRow.Substring(6);
								if (!destPath.EndsWith("\\"))
								{
									destPath = destPath + "\\";
								}
								
								if (!Directory.Exists(destPath))
								{
									Directory.CreateDirectory(destPath);
								}
							}
							else if (riga == "@NOMD=" || riga == "@NOME=")
							{
								nomeFile = currRow.Substring(6);
								// The bare name after the key replaces the input path. It sets the
								// temp file names, the zip name, and the zip password through
								// passwordKEY.
								password = this.passwordKEY(nomeFile);
							}
							else if (riga == "@AUTO=")
							{
								// With @AUTO= the file to archive is named directly, so the
								// clipboard wait below is skipped.
								destFile = currRow.Substring(6);
								Clipboard.Clear();
								flagAuto = true;
							}
							else if (riga == "@TESTO")
							{
								flagTesto = true;
							}
							else if (riga == "@DATA=")
							{
								// Appends a subfolder to the current destPath, so it depends on an
								// earlier @PERC=; for example "C:\ARC\" plus "@DATA=CLIENTI" gives
								// "C:\ARC\CLIENTI\". A failure to create it is reported but does
								// not stop parsing.
								destPath = destPath + currRow.Substring(6) + "\\";
								
								if (!Directory.Exists(destPath))
								{
									try
									{
										Directory.CreateDirectory(destPath);
									}
									catch (Exception ex)
									{
										MyApp.Logs.AppendError("Errore nella creazione della cartella: " + destPath, ex);
										
										StringBuilder sbErrorDesc = new StringBuilder();
                                        sbErrorDesc.AppendLine("Errore in creazione cartella:");
                                        sbErrorDesc.AppendLine(destPath);
                                        sbErrorDesc.AppendLine(ex.Message);
										
										ShowErrorMessage(sbErrorDesc.ToString());
									}
								}
							}
							else if (riga == "@COPI=")
							{
								flagCopyFile = true;
								returnCopiedFilesDest = currRow.Substring(6, currRow.Length - 6);
							}
							else if (riga == "@IMPOR")
							{
								flagImporta = true;
							}
							else if (flagTesto)
							{
								testoText = testoText + currRow + "\n";
							}
						}
					}
					finally
					{
						fileInput.Dispose();
					}
					
					if (flagTesto)
					{
						// The collected text goes to "<temp>\<nomeFile>.TXT", which then becomes
						// the file to zip.
						this.destFile = PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, string.Format("{0}.TXT", nomeFile));
						
						StreamWriter outputFile = MyProject.Computer.FileSystem.OpenTextFileWriter(this.destFile, false);
						try
						{
							outputFile.Write(testoText);
						}
						finally
						{
							outputFile.Dispose();
						}
					}
					
					if (!flagCopyFile)
					{
						// Without @COPI, a missing target folder or name ends the application at
						// once.
						if (destPath == "" || nomeFile == "")
						{
							ProjectData.EndApp();
						}
					}
					
					currRow = "";
					
					int requestTimoutIterations;
					// From Start this is always 60000 iterations. With the 50 ms sleep per pass,
					// that is about 50 minutes of waiting at least.
					if (this.execLocally)
					{
						requestTimoutIterations = 60000;
					}
					else
					{
						requestTimoutIterations = 1;
					}
					
					if (!flagAuto)
					{
						MyApp.Logs.AppendDebug("Archiviazione in locale => In attesa dei dati da archiviare...");
						
						if (!MyApp.ConsoleMode)
						{
							MyApp.ProgressDialog.Show(this, true, true);
							MyApp.ProgressDialog.ReportProgress("Archiviazione", "In attesa dei dati da archiviare...", "");

							if (flagCopyFile && !this.copyFileAlreadyRequested)
							{
								//NOTA: se richiedo che il file sia copiato in clipboard allora la svuoto prima di fare la richiesta
								Clipboard.Clear();
								ShowWarningMessage("Copia il file che vuoi archiviare");
							}
						}
						
						//** Leggi la clipboard finche non vi trovo un valore diverso da vuoto
						int i = 1;
						// Each pass checks, in order: a dropped file through the manager, the
						// user's close request, clipboard text, then a clipboard image. The first
						// hit sets its found counter and leaves the loop.
						while (i <= requestTimoutIterations)
						{
							//NOTE: this HAS TO BE a try catch because the dll can raise an exception if data in clipboard are not available in the expected way;
							//the exception must be logged but must not stop the check cycle
							int clipboardRetCode;
							try
							{
								clipboardRetCode = this.clipManager.GetClipboard();
								// A return of 1 is counted as a file. The saved path comes from
								// clipManager_DroppedByteArrayAvailable, which sets destFile.
								if (clipboardRetCode == 1)
								{
									filesFound = 1;
									Thread.Sleep(200);
									Application.DoEvents();
									break;
								}
							}
							catch (Exception ex)
							{
								MyApp.Logs.AppendError(ex);
								clipboardRetCode = 0;
								filesFound = 0;
							}

							// A close request does not end the wait directly. The user confirms
							// first; on No the flag is reset and waiting goes on. In console mode
							// the default Cancel is not Yes, so the wait always goes on.
							if (MyApp.CloseApplicationAsSoonAsPossible)
							{
								if (ShowRequestMessage("Annullare l'archiviazione del documento?",
								                       MessageBoxButtons.YesNo, DialogResult.Cancel) == DialogResult.Yes)
								{
									MyApp.Logs.AppendDebug("Archiviazione in locale => Archiviazione annullata dall'utente");
									return false;
								}
								else
								{
									MyApp.CloseApplicationAsSoonAsPossible = false;
								}
							}

							if (clipboardRetCode == 0)
							{
								//It could be more than one item (even of different types) copied in the clipboard
								//1) First priority is for text
								//2) Second is for image
								
								if (Clipboard.ContainsText())
								{
									currRow = Clipboard.GetText();
									// Text starting with "@AVES=" is a message between the two
									// sides, not user data, so it is cleared and skipped. The same
									// pass can still pick up an image.
									if (currRow.StartsWith("@AVES="))
									{
										Clipboard.Clear();
									}
									else
									{
										// Plain text is saved as "<temp>\<nomeFile>.TXT",
										// replacing any earlier file of that name.
										this.destFile = PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, string.Format("{0}.TXT", nomeFile));
										if (File.Exists(destFile))
										{
											File.Delete(destFile);
										}
										
										StreamWriter outputFile = MyProject.Computer.FileSystem.OpenTextFileWriter(destFile, false);
										try
										{
											outputFile.Write(currRow);
										}
										finally
										{
											outputFile.Dispose();
										}
										
										textSectionsFound = 1;
										break;
									}
								}
								
								
								if (Clipboard.ContainsImage())
								{
									Image clipboardImage = Clipboard.GetImage();
									
									// Images are saved as "<temp>\<nomeFile>.BMP" after any old
									// file there is deleted.
									this.destFile = PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, string.Format("{0}.BMP", nomeFile));
									
									//NOTA: prima di scrivere controllo che il file non esista. Se esiste lo cancello
									if (File.Exists(destFile))
									{
										File.Delete(destFile);
									}
									
									clipboardImage.Save(destFile);
									imagesFound = 1;
									break;
								}
							}
							
							Thread.Sleep(50);
							Application.DoEvents();
							i = i + 1;
						} //Loop finchè non trovo una risposta dal server
					}
					
					// An @COPI request skips the zip: the received file is sent back, or left
					// where the drop handler saved it.
					if (flagCopyFile)
					{
						archiviationResult = executeFilesContentCopyArchiviation(returnCopiedFilesDest, this.requestMustReturnBack);
					}
					else
					{
						archiviationResult = executeStandardLocalArchiviation(destPath, flagAuto, flagImporta, filesFound, imagesFound, textSectionsFound);
					}
				}
				
				MyApp.Logs.AppendFormatDebug("Archiviazione in locale => Operazione completata con il seguente risultato: {0}", archiviationResult ? "SUCCESSO" : "FALLITA");
				// Closing here runs MainHiddenForm_FormClosing, which exits the application once
				// Start has returned.
				this.Close();
				
				return archiviationResult;
			}
			catch (Exception ex)
			{
				MyApp.Logs.AppendError(ex);
				ShowErrorMessage("Errore imprevisto durante l'archiviazione locale. Operazione annullata");
				
				return false;
			}
			finally
			{
				MyApp.Logs.AppendDebug("Archiviazione in locale => Terminata");
			}
		}
		
		private bool executeFilesContentCopyArchiviation(string returnCopiedFilesDest, bool requestMustReturnBack)
		{
			//** Si tratta della richiesta dell'utente di copiare i file in una cartella sul client
			if (!requestMustReturnBack)
			{
				return true;
			}
			
			// The reply is a header row, an @IMDF= row with the destination, a blank row, and then
			// the file contents. WaitForReturnedData relies on this row layout.
			StringBuilder sbReturnData = new StringBuilder();
			sbReturnData.AppendLine("@AVES=ARBKDATA");
			sbReturnData.AppendFormat("@IMDF={0}", returnCopiedFilesDest).AppendLine();
			sbReturnData.AppendLine();
			
			FileInfo copiedFileInfo = new FileInfo(this.destFile);
			if (copiedFileInfo.Exists)
			{
				string fileData = AvesUtils.File.ReadAllTerminalFile(copiedFileInfo.FullName);
				
				sbReturnData.AppendLine(fileData);
			}
			
			Clipboard.SetText(sbReturnData.ToString());
			
			return true;
		}
		
		/// <summary>
		/// Zips destFile into "&lt;destPath&gt;&lt;nomeFile&gt;.zip" with the password, reports
		/// what was archived, and signals success on the clipboard. With an empty destFile it does
		/// nothing and still returns true.
		/// </summary>
		private bool executeStandardLocalArchiviation(string destPath, bool flagAuto, bool flagImporta, int filesFound, int imagesFound, int textSectionsFound)
		{
			MyApp.Logs.AppendDebug("Archiviazione in locale => Archiviazione in corso...");
			MyApp.ProgressDialog.ReportProgress(null, "Archiviazione in corso...", string.Empty);
			
			MyApp.ProgressDialog.CloseDialogButtonVisible = false;
			
			if (destFile != "")
			{
				//** Crea l'Archivio
				string destinationFile = PathsUtils.CombineWinPath(destPath, nomeFile + ".zip");
				
				MyApp.Logs.AppendDebug("Archiviazione in locale => Creazione dell'archivio compresso in: " + destinationFile);
				
				// An existing archive of the same name is deleted first. A failed delete is
				// reported, and the zip step below still runs.
				if (File.Exists(destinationFile))
				{
					try
					{
						File.Delete(destinationFile);
					}
					catch (Exception ex)
					{
						MyApp.Logs.AppendError(string.Format("Errore cancellazione file: '{0}'", destinationFile), ex);
						ShowErrorMessage("Errore cancellazione file:" + Environment.NewLine + destinationFile + Environment.NewLine + Environment.NewLine + ex.Message);
					}
				}
				
				try
				{
					if (this.destFile.IsEmpty() || !File.Exists(this.destFile))
					{
						MyApp.Logs.AppendFormatDebug("Il file da comprimere '{0}' in '{1}' non esiste; archiviazione annullata.", destFile, destinationFile);
						return false;
					}
					
					MyApp.Logs.AppendFormatDebug("Compressione del file '{0}' in '{1}' in corso...", destFile, destinationFile);
					ZipManager.ZipFile(destFile, destinationFile, this.password.Trim());
				}
				catch (Exception ex)
				{
					MyApp.Logs.AppendError(string.Format("Errore compressione file: '{0}' => '{1}'", destFile, destinationFile), ex);
					ShowErrorMessage("Errore compressione file:" + Environment.NewLine + destFile + Environment.NewLine + "in" + Environment.NewLine + destinationFile + Environment.NewLine + Environment.NewLine + ex.Message);
					return false;
				}
				
				//** Finito
				MyApp.ProgressDialog.ReportProgress(null, "Archiviazione completata", string.Empty);
				
				// Built from the found counters. For example, a dropped "A.PDF" into "C:\ARC\"
				// gives "Documento archiviato:\r\nFILE: A.PDF\r\nin C:\ARC\".
				string strResult = "Documento archiviato:\r\n";
				if (filesFound > 0)
				{
					strResult = strResult + "FILE: " + this.originalFileName;
				}
				if (imagesFound > 0)
				{
					strResult = strResult + "IMMAGINE";
				}
				if (textSectionsFound > 0)
				{
					strResult = strResult + "TESTO";
				}
				
				strResult = strResult + "\r\nin " + destPath;
				
				MyApp.Logs.AppendDebug("Archiviazione in locale => Dati di archiviazione: " + strResult);
				
				if (!flagAuto)
				{
					this.ShowMessage(strResult);
				}
				
				// "@AVES=ARCHIVIA" is the reply that TerminalDataCheckTimer_Tick waits for on the
				// sending side. From Start, execLocally is true here, so it is always written.
				Clipboard.Clear();
				if (this.execLocally)
				{
					Clipboard.SetText("@AVES=ARCHIVIA");
				}
				
				if (flagImporta)
				{
					this.importaXLS(destFile);
				}
				
				// Temp data is removed after zipping, except for @AUTO, where destFile is the
				// caller's own file and is kept.
				if (!flagAuto)
				{
					if ((File.Exists(destFile)))
						File.Delete(destFile);
				}
			}
			
			return true;
		}
		
		private bool checkIfRequestIsForTerminal(string filePath)
		{
			bool executeTerminalRequest = false;
			
			StreamReader fileInput = MyProject.Computer.FileSystem.OpenTextFileReader(nomeFile);
			try
			{
				while (!fileInput.EndOfStream)
				{
					string currRow = fileInput.ReadLine();
					if (!currRow.IsEmpty() && currRow.Length <= 20)//**massimo valore a caso: "@AVES=LOCALENC" è di 14 caratteri
					{
						currRow = currRow.Trim();
						
						if (currRow.Equals("@AVES=LOCALE", StringComparison.CurrentCultureIgnoreCase) ||
						    currRow.Equals("@AVES=LOCALENC", StringComparison.CurrentCultureIgnoreCase))
						{
							executeTerminalRequest = true;
							break;
						}
					}
				}
			}
			finally
			{
				fileInput.Dispose();
			}
			
			return executeTerminalRequest;
		}
		
		/// <summary>
		/// Returns the text after the last '/' or '\', scanning backwards; for example
		/// "C:\T\DATI.XLS" gives "DATI.XLS". Setting i to 0 ends the loop.
		/// </summary>
		private string TrovaNome(string Nome)
		{
			string RetVal = "";
			for (int i = Strings.Len(Nome);i >= 1;i--)
			{
				string carattere = Strings.Mid(Nome, i, 1);
				if (carattere == "/" | carattere == @"\")
				{
					i = 0;
				}
				else
				{
					RetVal = carattere + RetVal;
				}
			}
			return RetVal;
		}
		
		/// <summary>
		/// Opens the archived file in Excel through late-bound COM and saves it as a .TXT in the
		/// temp folder, passing 20 as the SaveAs format. Errors are shown and logged, and Excel is
		/// always closed if it was started.
		/// </summary>
		private void importaXLS(string FileXLS)
		{
			object XL = null;
			try
			{
				XL = Interaction.CreateObject("Excel.Application", "");
				object[] openArgs = new object[1];
				openArgs[0] = FileXLS;
				bool[] copyBack = new bool[1];
				copyBack[0] = true;
				// copyBack asks the late-bound call to write any changed argument back into
				// openArgs; the next lines read the possibly updated path from there.
				NewLateBinding.LateCall(NewLateBinding.LateGet(XL, null, "Workbooks", new object[0], null, null, null), null, "Open", openArgs, null, null, copyBack, true);
				if (copyBack[0])
				{
					FileXLS = Conversions.ToString(openArgs[0]);
				}
				string nomeFileTxt = this.TrovaNome(FileXLS);
				// The extension, of any length, is replaced. For example, "DATI.XLS" and "DATI.XLSX"
				// become "DATI.TXT".
				nomeFileTxt = Path.GetFileNameWithoutExtension(nomeFileTxt) + ".TXT";
				object[] saveAsArgs = new object[2];
				saveAsArgs[0] = PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, nomeFileTxt);
				saveAsArgs[1] = 20;
				NewLateBinding.LateCall(NewLateBinding.LateGet(XL, null, "ActiveWorkbook", new object[0], null, null, null), null, "SaveAs", saveAsArgs, null, null, null, true);
			}
			catch (Exception ex)
			{
				MyApp.Logs.AppendError(ex);
				ShowErrorMessage("Errore " + ex.ToString() + "\r\nImpossibile importare i dati.");
			}
			finally
			{
				if (XL != null)
				{
					object[] closeArgs = new object[1];
					closeArgs[0] = false;
					// The workbook is closed without saving, then the Excel instance is quit.
					NewLateBinding.LateCall(NewLateBinding.LateGet(XL, null, "ActiveWorkbook", new object[0], null, null, null), null, "Close", closeArgs, null, null, null, true);
					NewLateBinding.LateCall(XL, null, "Quit", new object[0], null, null, null, true);
				}
				XL = null;
			}
		}
		
		/// <summary>
		/// Builds the zip password from the first 15 characters of the name. Each character is
		/// uppercased and shifted by a fixed offset for its position, and blank characters are
		/// skipped. For "AB", 'A' at position 1 gets +34 (65+34=99, 'c') and 'B' at position 2 gets
		/// +15 (66+15=81, 'Q'), giving "cQ".
		/// </summary>
		private string passwordKEY(string file)
		{
			string retVal = "";
			int count = 1;

			for (count = 1; count <= 15; count++)
			{
				int charOffset = 5;
				switch (count)
				{
					case 3:
					case 4:
					case 8:
					case 11:
						charOffset = -4;
						break;
					case 2:
					case 5:
					case 10:
					case 12:
					case 13:
						charOffset = 15;
						break;
					case 1:
					case 6:
					case 7:
					case 9:
					case 14:
					case 15:
						charOffset = 34;
						break;
				}
				// Names shorter than 15 characters just give shorter passwords; positions past the
				// end add nothing.
				if (count > file.Length)
				{
					continue;
				}
				string carattereCorrente = file.Substring(count - 1, 1);
				if (!carattereCorrente.Trim().IsEmpty())
				{
					retVal = retVal + Conversions.ToString(Strings.Chr(Strings.Asc(carattereCorrente.ToUpper()) + charOffset));
				}
			}
			
			return retVal;
		}
		
		
		[MethodImpl(MethodImplOptions.NoOptimization|MethodImplOptions.NoInlining)]
		private void TerminalDataCheckTimer_Tick(Object sender, EventArgs e)
		{
			// ManageTerminalDataCheckCompletion pumps messages with DoEvents, so a tick can arrive
			// while an earlier one is still running; this guard makes the nested tick return.
			if (this.terminalDataCheckData.CheckInProgress)
			{
				return;
			}
			
			try
			{
				this.terminalDataCheckData.CheckInProgress = true;
				
				if (MyApp.CloseApplicationAsSoonAsPossible)
				{
					this.ManageTerminalDataCheckCompletion(TerminalDataCheckResultInfo.GetAbortedByUser("Operazione annullata dall'utente"));
					return;
				}

				DateTime currTime = DateTime.Now;
				TimeSpan waitTimeSpan = currTime.Subtract(this.terminalDataCheckData.StartTime);

				// TotalMinutes is fractional, so the abort happens on the first tick after 5
				// minutes; with a 500 ms interval that is at most about half a second late.
				if (waitTimeSpan.TotalMinutes > this.terminalDataCheckData.TERMINAL_DATA_CHECK_TIMEOUT)
				{
					MyApp.Logs.AppendAlert("Verifica della tramissione dei dati in terminal annullata. Timeout raggiunto");
					this.ManageTerminalDataCheckCompletion(TerminalDataCheckResultInfo.GetAborted("Il client non risponde, operazione annullata"));

					return;
				}

				string clipboardData = Clipboard.GetText();
				
				if (clipboardData.StartsWith("@AVES=", StringComparison.CurrentCultureIgnoreCase))
				{
					// The first 14 characters hold the command, since both "@AVES=ARCHIVIA" and
					// "@AVES=ANNULLAT" are 14 long. Text starting with "@AVES=" but shorter than
					// that makes Substring throw, and the catch turns it into a failed result.
					string command = clipboardData.Substring(0, 14);
					if (command == "@AVES=ARCHIVIA")
					{
						// On success the input file is deleted, if Dir still finds it.
						if (FileSystem.Dir(nomeFile, FileAttribute.Normal) != "")
						{
							FileSystem.Kill(nomeFile);
						}

						this.ManageTerminalDataCheckCompletion(TerminalDataCheckResultInfo.GetCompleted());
						return;
					}
					else if (command == "@AVES=ANNULLAT")
					{
						this.ManageTerminalDataCheckCompletion(TerminalDataCheckResultInfo.GetAborted("Il client ha annullato l'operazione"));
						return;
					}
				}
				
				// Reached only when no outcome was found, so the next tick may check again.
				this.terminalDataCheckData.CheckInProgress = false;
			}
			catch (Exception ex)
			{
				this.ManageTerminalDataCheckCompletion(TerminalDataCheckResultInfo.GetFailed(ex));
			}
		}

		/// <summary>
		/// Stops the timer, reports the outcome, and always closes the form, which ends the
		/// application through FormClosing. The branches are tested in order: exception, abort with
		/// a warning, abort with an info message, and otherwise success.
		/// </summary>
		private void ManageTerminalDataCheckCompletion(TerminalDataCheckResultInfo resInfo)
		{
			try
			{
				// The timer is stopped first so no tick can report a second outcome while the
				// message boxes pump messages.
				this.TerminalDataCheckTimer.Enabled = false;
				
				if (resInfo.HasFailed && resInfo.WarningMessage.IsEmpty())
				{
					MyApp.ProgressDialog.ReportProgress("Archiviazione", "Tramissione fallita", "");
					MyApp.Logs.AppendInfo("Archiviazione fallita a causa dei seguenti errori: (vedi log successivi)");
					
					StringBuilder sbOutput = new StringBuilder();
					sbOutput.AppendLine("Durante l'invio delle mail si sono verificati i seguenti errori:").AppendLine();
					MyApp.Logs.AppendError(resInfo.RaisedException);
					sbOutput.AppendFormat("- {0}", resInfo.RaisedException.Message).AppendLine();
					sbOutput.AppendLine("L'applicazione verrà terminata.");
					
					MyApp.ProgressDialog.Hide();
					ShowWarningMessage(sbOutput.ToString());
				}
				else if (resInfo.HasAborted && !resInfo.WarningMessage.IsEmpty())
				{
					MyApp.ProgressDialog.ReportProgress("Archiviazione", "Tramissione annullata", "");
					MyApp.Logs.AppendInfo("Archiviazione annullata a causa dei seguenti problemi: (vedi log successivi)");
					
					MyApp.ProgressDialog.Hide();
					Application.DoEvents();

					StringBuilder sbOutput = new StringBuilder();
					sbOutput.AppendLine("Archiviazione anullata a causa dei seguenti problemi:");
					sbOutput.AppendLine();
					sbOutput.AppendFormat("- {0}", resInfo.WarningMessage).AppendLine();
					sbOutput.AppendLine();
					sbOutput.AppendLine("L'applicazione verrà terminata.");
					
					MyApp.ProgressDialog.Hide();
					ShowWarningMessage(sbOutput.ToString());
				}
				else if (resInfo.HasAborted && !resInfo.InfoMessage.IsEmpty())
				{
					MyApp.ProgressDialog.ReportProgress("Archiviazione", "Tramissione annullata", "");
					MyApp.Logs.AppendInfo("Archiviazione annullata a causa della seguente motivazione: " + resInfo.InfoMessage);
					
					MyApp.ProgressDialog.Hide();
					Application.DoEvents();

					StringBuilder sbOutput = new StringBuilder();
					sbOutput.AppendLine(resInfo.InfoMessage);
					
					MyApp.ProgressDialog.Hide();
					ShowMessage(sbOutput.ToString());
				}
				else
				{
					MyApp.ProgressDialog.ReportProgress("Archiviazione", "Trasmissione completata", string.Empty, 2);
					MyApp.Logs.AppendInfo("Dati correttamente trasmessi");
				}
				
				MyApp.ProgressDialog.CloseDialogButtonVisible = true;
				Application.DoEvents();
			}
			catch (Exception ex)
			{
				MyApp.Logs.AppendError(ex);
				ShowErrorMessage("Si è verificato un errore imprevisto e l'applicazione verrà terminata \r\n" + ex.ToString());
			}
			finally
			{
				this.Close();
			}
		}
		
		/// <summary>
		/// Shows nothing in console mode, so unattended runs never block on a dialog; the error and
		/// warning helpers below do the same.
		/// </summary>
		private void ShowMessage(string msg)
		{
			if (!MyApp.ConsoleMode)
			{
				MessageBox.Show(msg, MyApp.FullAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}

		private void ShowErrorMessage(string msg)
		{
			if (!MyApp.ConsoleMode)
			{
				MessageBox.Show(msg, MyApp.FullAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		
		private void ShowWarningMessage(string msg)
		{
			ShowWarningMessage(msg, false);
		}
		
		/// <summary>
		/// When appendLog is true, the text is also logged as an alert, so it is kept even in
		/// console mode where no box is shown.
		/// </summary>
		private void ShowWarningMessage(string msg, bool appendLog)
		{
			if (appendLog)
			{
				MyApp.Logs.AppendAlert(msg);
			}
			
			if (!MyApp.ConsoleMode)
			{
				MessageBox.Show(msg, MyApp.FullAppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
		
		/// <summary>
		/// In console mode the default result is returned without asking, so callers must choose a
		/// default that keeps the safe course.
		/// </summary>
		private DialogResult ShowRequestMessage(string msg, MessageBoxButtons buttons, DialogResult defaultResult)
		{
			if (MyApp.ConsoleMode)
			{
				return defaultResult;
			}
			
			return MessageBox.Show(msg, MyApp.FullAppTitle, buttons, MessageBoxIcon.Question);
		}
		
		private bool WaitForReturnedData()
		{
			bool timeoutReached = false;
			
			try
			{
				const int TIMEOUT = 5;
				
				DateTime startTime = DateTime.Now;
				
				while (!timeoutReached)
				{
					Application.DoEvents();
					
					string strData = GetClipboardData();
					// A null value skips the timeout check and the 1 s sleep, so the next
					// clipboard read follows right after a message pump.
					if (strData == null)
					{
						//** Niente dati
					}
					else
					{
						if (strData.StartsWith("@AVES=ANNULLAT"))
						{
							//** Operazione annullata dall'utente
							break;
						}
						
						if (strData.StartsWith("@AVES=ARBKDATA"))
						{
							string[] rows = strData.Split('\n');
							
							string flagOp = null;
							string flagParams = null;
							StringBuilder sbData = new StringBuilder();

							int i;
							for (i = 0; i <= rows.GetUpperBound(0); i++)
							{
								string currRow = rows[i].Trim();
								
								// Rows shorter than 5 characters are skipped; the key is the first
								// five characters, so "@IMDF=C:\X" gives "@IMDF" and the path
								// "C:\X".
								if (!currRow.IsEmpty() && currRow.Length >= 5)
								{
									string tmpOpKey = currRow.Substring(0, 5).ToUpper();
									
									if (tmpOpKey == "@IMDF")
									{
										flagOp = "COPY_DATA_ON_FILE";
										int idx = currRow.IndexOf("=");
										if (idx >= 0)
										{
											flagParams = currRow.Substring(idx + 1, currRow.Length - idx - 1);
										}
									}
									
									if (flagOp != null)
									{
										int j;
										// The payload starts two rows after @IMDF, skipping the
										// blank row that executeFilesContentCopyArchiviation
										// writes after the header. Splitting on '\n' leaves any
										// '\r' at the end of each row, and Trim removes it.
										for (j = i + 2; j <= rows.GetUpperBound(0); j++)
											sbData.AppendLine(rows[j].Trim());
										break;
									}
								}
							}
							
							//** Eseguo la funzione
							if (flagOp != null)
							{
								// The clipboard is cleared only after a successful write; the
								// result is returned right away, so Start then ends the run.
								bool execRes = this.execOperationOnReturnedData(flagOp, flagParams, sbData.ToString());
								if (execRes)
								{
									AvesClipboard.Manager.Clear();
								}
								
								return execRes;
							}
						}
						
						// Measured from the start of the wait, checked about once per second; the
						// loop ends once 5 whole minutes have passed.
						DateTime currTime = DateTime.Now;
						TimeSpan waitTimeSpan = currTime.Subtract(startTime);
						
						timeoutReached = (waitTimeSpan.TotalMinutes >= TIMEOUT);
						
						Thread.Sleep(1000);
					}
				}
				
				return false;
			}
			catch (Exception ex)
			{
				MyApp.Logs.AppendError(ex);
				
				return false;
			}
		}
		
		
		
		
		/// <summary>
		/// Runs one parsed return command. Only COPY_DATA_ON_FILE is known, and any other value
		/// returns false.
		/// </summary>
		private bool execOperationOnReturnedData(string command, string commandParameter, string data)
		{
			switch (command)
			{
				case "COPY_DATA_ON_FILE":
					if (!this.isRequestedCopyDestination(commandParameter))
					{
						return false;
					}
					// Deleting first and then appending means the target ends up holding only this
					// payload.
					FilesUtils.TryToDelete(commandParameter);
					AvesUtils.File.AppendAllTextOnTerminalFile(commandParameter, data);
					break;
				default:
					return false;
			}
			
			return true;
		}

		private bool isRequestedCopyDestination(string path)
		{
			if (path.IsEmpty() || this.m_soloCopia.IsEmpty())
			{
				return false;
			}
			
			try
			{
				return string.Equals(Path.GetFullPath(path.Trim()), Path.GetFullPath(this.m_soloCopia.Trim()), StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// A non-text clipboard gives "True" rather than null. That value matches none of the reply
		/// prefixes, so the caller keeps waiting with its timeout and sleep. Null comes only from
		/// an exception while reading.
		/// </summary>
		private static string GetClipboardData()
		{
			try
			{
				//** Null non vuol dire nulla nella clipoboard si sta scrivendo
				if (!Clipboard.ContainsText()) return Conversions.ToString(true);

				return Clipboard.GetText();
			}
			catch (Exception)
			{
				return null;
			}
		}
		
		/// <summary>
		/// Showing the form would make it visible again after Form_Load hid it, so it is hidden
		/// once more here.
		/// </summary>
		private void MainHiddenForm_Shown(object sender, EventArgs e)
		{
			this.Hide();
		}
	}
}
