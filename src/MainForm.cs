/*
 * Archives one document into a password-protected zip, driven by the command line and a parameter
 * text file of lines with an "@" prefix. Form_Load parses both, then takes the content to archive
 * from the clipboard manager's dropped bytes, from Windows clipboard text or image, from text
 * embedded after @TESTO, or from an @AUTO= path, and zips it into the folder built from @PERC= and
 * @DATA=. The shared fields nomeFile, destFile, password and originalFileName are written both by
 * Form_Load and by clipManager_DroppedByteArrayAvailable, which is attached through the
 * clipManager setter. When the command line is a single token, only CopiaFile runs and the process
 * exits.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Aves.Net.Tools.SDK.Core;
using Aves.Net.Tools.SDK.Core.ExtensionMethods;
using BraraNex.Aves.AvesClipboard;
using BraraNex.Aves.ArchiviaDoc.My;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace BraraNex.Aves.ArchiviaDoc
{

    public partial class MainForm
    {
        /// <summary>
        /// Caption passed to every message box this form shows.
        /// </summary>
        private string m_titoloFinestre;
        private string nomeFile = "";
        private string password = "";
        private bool flagLocale = false;
        private string destFile = "";
        /// <summary>
        /// Name reported with the first dropped byte array; once it is set, the drop handler
        /// ignores later drops.
        /// </summary>
        private string originalFileName = "";
        private string m_soloCopia = "";

        private AvesClipboard.Manager _clipManager;
        /// <summary>
        /// Assigning a new manager moves the DroppedByteArrayAvailable subscription from the old
        /// instance to the new one, so only the current manager reaches the handler.
        /// </summary>
        private AvesClipboard.Manager clipManager
        {
            get { return _clipManager; }
            // Synchronized makes the setter lock on the form, so two assignments cannot interleave
            // between unsubscribing and subscribing.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // A fresh delegate over the same instance method compares equal to the one added
                // earlier, so -= removes the earlier subscription.
                var handler = new DroppedByteArrayAvailableHandler(clipManager_DroppedByteArrayAvailable);
                if (_clipManager != null)
                    _clipManager.DroppedByteArrayAvailable -= handler;
                _clipManager = value;
                if (_clipManager != null)
                    _clipManager.DroppedByteArrayAvailable += handler;
            }
        }

        #region "Form_Load"

        /// <summary>
        /// Runs the whole archiving job inside the Load event, so the form does its work before it
        /// is shown and closes itself on the normal paths.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private void Form_Load(object sender, EventArgs e)
        {
            // flagAuto skips clipboard polling, the final popup and deletion of destFile.
            // flagTesto turns later lines into text to archive. flagImporta runs importaXLS. The
            // three "received" flags only choose the wording of the final message.
            bool flagRichiestaTerminal = false;
            bool flagAuto = false;
            bool flagTesto = false;
            bool flagImporta = false;
            bool flagFileRicevuto = false;
            bool flagTestoRicevuto = false;
            bool flagImmagineRicevuta = false;

            // variabili 
            string percorsoFile;
            // Destination folder, always ending in a backslash. @PERC= assigns it and @DATA=
            // appends to it, so @PERC= must come first or the @DATA= part is lost.
            string Percorso = "";
            // Collects every unmatched line after @TESTO, each one followed by "\n".
            string strTesto = "";

            int i;
            string strParametriPassati = "";
            string lineaDaLeggere = "";

            try
            {
                Text = MyApp.FullAppTitle;

                // The raw command line is split on spaces. A single element, including the one
                // from an empty command line, takes the copy-only branch. An empty token exits
                // without copying.
                var arrCmds = Strings.Split(Interaction.Command(), " ");

                // controllo se devo solo copiare dato in arrivo
                if (Information.UBound(arrCmds) == 0)
                {
                    if (arrCmds[0] != "")
                        CopiaFile(arrCmds[0]);

                    // Exiting the process here means the rest of Load and the form itself never
                    // run.
                    Environment.Exit(0);
                    return;
                }

                // ***********************
                // *** RACCOLTA DATI IN INGRESSO

                // Valori ricevuti dalla riga di comando
                for (i = 1; i <= Environment.GetCommandLineArgs().Length - 1; i++)
                    strParametriPassati += Environment.GetCommandLineArgs()[i] + " ";

                // The joined arguments are trimmed and uppercased, so every later match such as
                // ".AVE" or "@LOCALE" ignores input case, and nomeFile becomes an uppercase path.
                strParametriPassati = strParametriPassati.Trim();
                strParametriPassati = strParametriPassati.ToUpper();

                // Zero-based index of ".AVE" if present, otherwise of ".TMP", or -1 if neither is
                // found. An index of 0 or -1 falls through to the final else.
                int posizioneEstensione = Strings.InStr(strParametriPassati, ".AVE") != 0
                    ? strParametriPassati.IndexOf(".AVE")
                    : strParametriPassati.IndexOf(".TMP");

                // "@LOCALE" must appear after position zero. Mid takes everything up to two
                // characters before the 1-based InStr position, dropping the separating space. For
                // "C:\P.TXT @LOCALE", '@' is at 10, so Mid(1, 8) gives "C:\P.TXT".
                if (strParametriPassati.IndexOf("@LOCALE") > 0)
                {
                    flagLocale = false;
                    nomeFile = Strings.Mid(strParametriPassati, 1, Strings.InStr(strParametriPassati, "@LOCALE", CompareMethod.Binary) - 2);

                    // Looks for a line equal to @TESTO, in any case, or starting with @AUTO, in
                    // exact case; either one means the content is described by the file itself.
                    using (var sr = MyProject.Computer.FileSystem.OpenTextFileReader(nomeFile))
                    {
                        while (!sr.EndOfStream) 
                        {
                            lineaDaLeggere = sr.ReadLine();

                            if (lineaDaLeggere.ToUpper() == "@TESTO" | lineaDaLeggere.StartsWith("@AUTO"))
                            {
                                flagLocale = true;
                                break;
                            }
                        }
                    }

                    // When neither line was found, the clipboard is emptied and the user is asked
                    // to copy the document, which the long polling loop below then waits for.
                    if (flagLocale == false)
                    {
                        lineaDaLeggere = "";
                        Clipboard.Clear();
                        MessageBox.Show("Copia il file che vuoi archiviare", m_titoloFinestre, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    flagLocale = true;
                }
                else if (posizioneEstensione > 0)
                {
                    // Example: for "C:\A.AVE XYZ" the index is 4. The password is taken from
                    // 1-based position 10, giving "XYZ", and nomeFile is the first 8 characters,
                    // "C:\A.AVE".
                    password = Strings.Mid(strParametriPassati, posizioneEstensione + 6);
                    nomeFile = Strings.Mid(strParametriPassati, 1, posizioneEstensione + 4);
                }
                else
                {
                    // No recognised form of input was given, so nomeFile stays empty, every
                    // parsing block below is skipped, and the form just closes.
                    flagLocale = true;
                }

                // ***********************
                if (nomeFile != "")
                using (var sr = MyProject.Computer.FileSystem.OpenTextFileReader(nomeFile))
                {
                    while (!sr.EndOfStream) 
                    {
                        lineaDaLeggere = sr.ReadLine();
                        // A line must equal "@AVES=LOCALE" or "@AVES=LOCALENC" exactly. Both
                        // comparisons are evaluated because of the non-short-circuit &.
                        if (lineaDaLeggere != "@AVES=LOCALE" & lineaDaLeggere != "@AVES=LOCALENC")
                            continue;
                        flagRichiestaTerminal = true;
                        break;
                    }
                }

                if (flagRichiestaTerminal)
                {
                    // ShowDialog blocks, so the second parsing pass below starts only after
                    // ProgressForm has closed.
                    using (var frm = new ProgressForm()
                        {
                            NomeFile = nomeFile
                        })
                        frm.ShowDialog();
                }

                // ***********************
                lineaDaLeggere = "";
                if (nomeFile != "")
                {
                    // Second pass over the parameter file: each line is dispatched on its first
                    // six characters.
                    using (var sr = MyProject.Computer.FileSystem.OpenTextFileReader(nomeFile))
                    while (!sr.EndOfStream) 
                    {
                        lineaDaLeggere = sr.ReadLine();
                        // Lines shorter than six characters are compared whole, so they match no
                        // key and fall into the default branch.
                        var lineaPlaceholder = lineaDaLeggere.Length >= 6 ? lineaDaLeggere.Substring(0, 6) : lineaDaLeggere;

                        switch (lineaPlaceholder)
                        {
                            // PATH
                            case "@PERC=":
                                // Everything after the key is the folder, normalised with a
                                // trailing backslash and created if it is missing.
                                Percorso = lineaDaLeggere.Substring(6);
                                if (!Percorso.EndsWith(@"\")) 
                                    Percorso += @"\";

                                // Controllo che la cartella di destinazione esista
                                if (!Directory.Exists(Percorso))
                                    Directory.CreateDirectory(Percorso);
                                break;

                            // NOME=
                            case "@NOMD=":
                            case "@NOME=":
                                // Replaces the parameter-file path with the given name and derives
                                // the zip password from it, overriding any password from the
                                // command line.
                                nomeFile = lineaDaLeggere.Substring(6);
                                password = passwordKEY(nomeFile);
                                break;

                            // AUTO=
                            case "@AUTO=":
                                // The named file is zipped as it is. The clipboard is cleared and
                                // flagAuto skips polling, so nothing on the clipboard can replace
                                // it.
                                destFile = lineaDaLeggere.Substring(6);
                                Clipboard.Clear();
                                flagAuto = true;
                                break;

                            // TESTO
                            case "@TESTO":
                                // From here on, every line that matches no other key is collected
                                // into strTesto.
                                flagTesto = true;
                                break;

                            // DATA
                            case "@DATA=":
                                // controllo path data
                                Percorso += lineaDaLeggere.Substring(6) + @"\";

                                // Controllo che la cartella di data esista
                                if (Directory.Exists(Percorso)) break;

                                // A failure to create the dated folder is logged and shown to the
                                // user, but parsing goes on.
                                try
                                {
                                    Directory.CreateDirectory(Percorso);
                                }
                                catch (Exception ex)
                                {
                                    // popup utente
                                    MessageBox.Show("Errore in creazione cartella:" + Environment.NewLine + Percorso + Environment.NewLine + Environment.NewLine + ex.Message,
                                        m_titoloFinestre, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    MyApp.Logs.AppendError("Errore nella creazione della cartella: " + Percorso, ex, true);

                                }
                                break;

                            // IMPORTA XLS
                            case "@IMPOR":
                                // Asks for the archived file to be opened in Excel by importaXLS
                                // after zipping.
                                flagImporta = true;
                                break;

                            // eventuale testo da archiviare è dopo la linea @TESTO
                            default:
                                // Lines without a key that come before @TESTO are ignored.
                                if (flagTesto) 
                                    strTesto += lineaDaLeggere + "\n";
                                break;
                        }
                    }

                    // archivia testo
                    if (flagTesto)
                    {
                        // Writes the collected text to "<nomeFile>.TXT" in the temp folder and
                        // makes it the file to zip. Unless flagAuto is set, polling still runs and
                        // clipboard content or a drop can replace destFile.
                        destFile = PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, $"{nomeFile}.TXT");
                        using (var sw = MyProject.Computer.FileSystem.OpenTextFileWriter(destFile, false))
                            sw.Write(strTesto);
                    }

                    // Without a destination folder or a name, the application ends here before the
                    // clipboard is touched.
                    if (Percorso == "" | nomeFile == "")
                        Microsoft.VisualBasic.CompilerServices.ProjectData.EndApp();

                    lineaDaLeggere = "";
                    // Example: in local mode, 60000 polls with a 50 ms sleep each wait about 50
                    // minutes at most; otherwise the clipboard is checked once.
                    int wNvolte = flagLocale ? 60000 : 1;

                    // controllo caricamento dati in clipboard
                    if (!flagAuto)
                    {
                        // Each pass first asks the clipboard manager. When it returns 0 or throws,
                        // the pass falls back to Windows clipboard text and then to an image, and
                        // stops at the first content found.
                        for (i = 1; i <= wNvolte; i++)
                        {
                            var dataAvailable = 0;
                            try
                            {
                                // A return value of 1 counts as a received file; in that case
                                // destFile is expected to have been filled by the drop handler.
                                dataAvailable = clipManager.GetClipboard();
                                if (dataAvailable == 1)
                                {
                                    // controllo attività
                                    flagFileRicevuto = true;
                                    // The pause and DoEvents let pending window messages run
                                    // before the loop ends.
                                    Thread.Sleep(200);
                                    Application.DoEvents();
                                    break; // ok, ricevuti dati da browser
                                }
                            }
                            catch (Exception ex)
                            {
                                // The error is only logged; the same pass still checks the Windows
                                // clipboard.
                                MyApp.Logs.AppendError(ex, true);

                                dataAvailable = 0;
                                flagFileRicevuto = false;
                            }

                            if (dataAvailable == 0)
                            {
                                if (Clipboard.ContainsText())
                                {
                                    lineaDaLeggere = Clipboard.GetText();
                                    // Text starting with "@AVES=" is treated as a control marker,
                                    // the same prefix this form writes after archiving, so it is
                                    // cleared and polling goes on.
                                    if (lineaDaLeggere.StartsWith("@AVES="))
                                    {
                                        // pulisco il contenuto
                                        MyProject.Computer.Clipboard.Clear();
                                    }
                                    else
                                    {
                                        // salvo il testo come TXT
                                        destFile = PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, $"{nomeFile}.TXT");

                                        // Any earlier temp copy with the same name is removed
                                        // before the clipboard text is saved.
                                        if (File.Exists(destFile))
                                            File.Delete(destFile);

                                        using (var sw = MyProject.Computer.FileSystem.OpenTextFileWriter(destFile, false))
                                            sw.Write(lineaDaLeggere);

                                        flagTestoRicevuto = true;
                                        break; // ok, ricevuto testo in clip
                                    }
                                }

                                // An image is checked only when no usable text was found in this
                                // pass.
                                if (Clipboard.ContainsImage())
                                {
                                    // salvo l’immagine come bitmap
                                    var Immagine = Clipboard.GetImage();
                                    percorsoFile = PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, $"{nomeFile}.BMP");

                                    // elimino l’esistente
                                    if (File.Exists(percorsoFile))
                                        File.Delete(percorsoFile);

                                    Immagine.Save(percorsoFile);
                                    flagImmagineRicevuta = true;
                                    destFile = percorsoFile;
                                    break; // ok, ricevuta immagine in clip
                                }
                            }

                            // The 50 ms pause plus DoEvents keeps the UI responsive between polls.
                            Thread.Sleep(50);
                            Application.DoEvents();
                        }
                    }

                    // Controllo se file da archiviare c’era se si lo creo in quel dir separato
                    if (destFile != "")
                    {
                        // salva copia file in @PERC+@DATA
                        percorsoFile = Percorso + Path.GetFileNameWithoutExtension(nomeFile) + ".zip";

                        // elimino esistente?
                        if (File.Exists(percorsoFile))
                        {
                            // An old zip that cannot be deleted is only reported; the compression
                            // below is attempted anyway.
                            try
                            {
                                File.Delete(percorsoFile);
                            }
                            catch (Exception ex)
                            {
                                // popup utente
                                MyApp.Logs.AppendError($"Errore cancellazione file: '{percorsoFile}'", ex, true);
                                MessageBox.Show("Errore cancellazione file:" + Environment.NewLine + percorsoFile + Environment.NewLine + Environment.NewLine + ex.Message,
                                    m_titoloFinestre, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }

                        // Cerco il file e lo criptofrafo sulla cartella di destinazione
                        try
                        {
                            // The password is trimmed, so spaces around it from the command line
                            // do not count.
                            ZipManager.ZipFile(destFile, percorsoFile, password.Trim());
                        }
                        catch (Exception ex)
                        {
                            // popup utente
                            MyApp.Logs.AppendError($"Errore compressione file: '{destFile}' => '{percorsoFile}'", ex, true);
                            // On failure the form closes at once, skipping the summary, the
                            // clipboard marker, the Excel import and temp cleanup.
                            MessageBox.Show("Errore compressione file:" + Environment.NewLine + destFile + Environment.NewLine + "in" + Environment.NewLine + percorsoFile + Environment.NewLine + Environment.NewLine + ex.Message,
                                m_titoloFinestre, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            Close();
                            return;
                        }

                        // popup utente
                        lineaDaLeggere = "Documento archiviato:\r\n";

                        // With @AUTO= or @TESTO none of these flags is set, so the message holds
                        // only the heading and the folder. Example: a dropped "a.pdf" gives
                        // "Documento archiviato:\r\nFILE: a.pdf\r\nin " followed by Percorso.
                        if (flagFileRicevuto) lineaDaLeggere += "FILE: " + originalFileName;
                        if (flagImmagineRicevuta) lineaDaLeggere += "IMMAGINE";
                        if (flagTestoRicevuto) lineaDaLeggere += "TESTO";
                        lineaDaLeggere += ("\r\nin " + Percorso);

                        // No popup is shown in auto mode.
                        if (!flagAuto)
                            MessageBox.Show(lineaDaLeggere, m_titoloFinestre, MessageBoxButtons.OK, MessageBoxIcon.Information);

                        // The clipboard is emptied, and in local mode it is left holding
                        // "@AVES=ARCHIVIA", a marker the polling loop above skips rather than
                        // archives.
                        Clipboard.Clear();
                        if (flagLocale)
                            Clipboard.SetText("@AVES=ARCHIVIA");

                        // The import runs on destFile before the line below may delete it.
                        if (flagImporta) // file excel
                            importaXLS(destFile);

                        // In auto mode destFile is a file the caller supplied, so it is kept;
                        // otherwise the temp copy is removed.
                        if (!flagAuto & File.Exists(destFile))
                            File.Delete(destFile);
                    }
                }

                // Closing from Load ends the single-form run once the job is done.
                Close();
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged and shown with their stack trace when one is
                // available; this path does not close the form.
                MyApp.Logs.AppendError(ex, true);
                var msgErrore = "Errore non specificato durante l'operazione di copia:" + Environment.NewLine + ex.Message;
                if (ex.StackTrace != null) msgErrore += (Environment.NewLine + ex.StackTrace);
                MessageBox.Show(msgErrore, m_titoloFinestre, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }
        #endregion

        #region "CopiaFile"
        
        /// <summary>
        /// Copy-only mode: finds the target path, then asks the clipboard manager for data, which
        /// the drop handler writes to m_soloCopia.
        /// </summary>
        private void CopiaFile(string NameFileToRead)
        {
            string riga = "";
            using (var sr = new StreamReader(NameFileToRead))
                while (!sr.EndOfStream)
                {
                    riga = sr.ReadLine();
                    // The last line starting with "@COPI" wins. Its value is the text from the
                    // seventh character on, trimmed, so the sixth character is skipped as a
                    // separator.
                    if (Strings.Mid(riga, 1, 5) == "@COPI")
                        m_soloCopia = Strings.Trim(Strings.Mid(riga, 7));
                }

            // An empty target only produces a warning. The manager is still queried, and the drop
            // handler then falls back to the temp folder.
            if (m_soloCopia == "")
                MessageBox.Show("Nessun file da copiare.", m_titoloFinestre);

            try
            {
                // A return value of 1 means data arrived; the pause and DoEvents give pending
                // messages time to run before returning.
                var clipboardRetCode = clipManager.GetClipboard();
                if (clipboardRetCode == 1)
                {
                    // controllo attività
                    Thread.Sleep(200);
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                // popup utente
                MyApp.Logs.AppendError(ex, true);
                MessageBox.Show("Si è verificato un errore durante la copia del file '" + m_soloCopia + "'." + Environment.NewLine + ex.Message,
                    m_titoloFinestre, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Any error during the copy ends the process after it has been logged and shown.
                Environment.Exit(0);
            }
        }
        #endregion

        #region "Events from clipManager"
        /// <summary>
        /// Saves the first dropped byte array to a file and records its name and path in
        /// originalFileName and destFile, which Form_Load reads later.
        /// </summary>
        private void clipManager_DroppedByteArrayAvailable(object sender, string filename, byte[] bytes)
        {
            try
            {
                // GetNotNull lets a null file name be logged without failing.
                MyApp.Logs.AppendDebug("Dati disponibili in clipboard, nomefile: " + filename.GetNotNull());
                // Only the first drop is handled; later drops return at once.
                if (!originalFileName.IsNullOrWhitespaces())
                    return;
                originalFileName = filename;
                // Strips the folder and extension from nomeFile, so later temp names and the zip
                // name are built from the bare name.
                nomeFile = Path.GetFileNameWithoutExtension(nomeFile);

                // GESTIONE CAMBIO PATH
                if (!m_soloCopia.IsNullOrWhitespaces())
                {
                    // In copy-only mode the bytes go straight to the target read from the @COPI
                    // line.
                    destFile = m_soloCopia;
                }
                else
                {
                    if (!Directory.Exists(MyApp.AvesTempDirPath))
                        Directory.CreateDirectory(MyApp.AvesTempDirPath);
                    // Otherwise the temp folder is created if needed, and the dropped file keeps
                    // its own name there.
                    destFile = PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, Path.GetFileName(originalFileName));
                }

                // ELIMINAZIONE FILE PRECEDENTE
                var fileInfo = new FileInfo(destFile);
                // If the old file exists and cannot be deleted, a name that does not exist yet is
                // chosen in the same folder, made distinct by an index.
                if (fileInfo.Exists && FilesUtils.TryToDelete(fileInfo.FullName, true) == false)
                {
                    // se non riesco a cancellarlo perchè in uso lo rinomino
                    destFile = FilesUtils.GetNotExistentFileName(fileInfo.DirectoryName, Path.GetFileName(destFile), "", fileInfo.Extension, FilesUtils.NotExistentFileNameIdentifiers.ByIndex);
                }

                // SALVATAGGIO DATI IN FILE TEMPORANEO
                MyProject.Computer.FileSystem.WriteAllBytes(destFile, bytes, false);
            }
            catch (Exception ex)
            {
                MyApp.Logs.AppendError(ex, true);

                var strMessage = new StringBuilder();
                strMessage.AppendFormat("Errore durante il salvataggio del file temporaneo:").AppendLine();
                strMessage.AppendFormat("'{0}'", destFile).AppendLine();
                strMessage.AppendFormat("Impossibile proseguire con l'operazione di copia").AppendLine();

                MessageBox.Show(strMessage.ToString(), m_titoloFinestre, MessageBoxButtons.OK, MessageBoxIcon.Error);
              
                // An empty destFile makes Form_Load skip the zip step when it reaches it after
                // this.
                destFile = ""; 
            }
        }
        #endregion

        #region "TROVA NOME IN STRINGA"

        private string TrovaNome(string Nome)
        {
            var retNome = "";

            for (var I = Strings.Len(Nome); I >= 1; I--)
            {
                var caratt = Strings.Mid(Nome, I, 1);

                if (caratt == "/" | caratt == @"\") 
                    I = 0;
                else 
                    retNome = caratt + retNome;
            }

            return retNome;
        }
        #endregion

        /// <summary>
        /// Starts Excel through late binding, opens the file, saves the active workbook as a .TXT
        /// file in the temp folder, then closes it and quits Excel.
        /// </summary>
        private void importaXLS(string FileXLS)
        {
            object XLS = null;
            try
            {
                XLS = Interaction.CreateObject("Excel.Application", "");
                {
                    var workbooks = NewLateBinding.LateGet(XLS, null, "Workbooks", new object[0], null, null, null);

                    bool[] passByRefFlag1 = { true };
                    object[] args = {FileXLS};

                    NewLateBinding.LateCall(workbooks, null, "Open", args, null, null, passByRefFlag1, true);

                    // The argument is passed by reference, so any value Open writes back replaces
                    // FileXLS.
                    if (passByRefFlag1[0])
                    {
                        FileXLS = Conversions.ToString(args[0]);
                    }

                    // Example: "C:\T\list.xls" becomes "list.TXT", which is saved in
                    // AvesTempDirPath.
                    FileXLS = TrovaNome(FileXLS); // tolgo il percorso
                    FileXLS = Path.GetFileNameWithoutExtension(FileXLS) + ".TXT";

                    var activeWorkbook = NewLateBinding.LateGet(XLS, null, "ActiveWorkbook", new object[0], null, null, null);
                    object[] saveParams = { PathsUtils.CombineWinPath(MyApp.AvesTempDirPath, FileXLS), 20 };
                    NewLateBinding.LateCall(activeWorkbook, null, "SaveAs", saveParams, null, null, null, true);
                }
            }
            catch (Exception ex)
            {
                // Import errors are logged and shown but not rethrown, so archiving still counts
                // as done.
                MyApp.Logs.AppendError(ex, true);

                // popup utente
                MessageBox.Show("Errore " + ex.ToString() + "\r\nImpossibile importare i dati.", m_titoloFinestre, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The instance created here is told to close its workbook without saving and to
                // quit, on both the success and the error path.
                if (!(XLS == null))
                {
                    var activeWorkbook = NewLateBinding.LateGet(XLS, null, "ActiveWorkbook", new object[0], null, null, null);
                    object[] objCommParams = {false};
                    NewLateBinding.LateCall(activeWorkbook, null, "Close", objCommParams, null, null, null, true);
                    NewLateBinding.LateCall(XLS, null, "Quit", new object[0], null, null, null, true);
                }

                XLS = null;
            }
        }

        #region "Password segreta"

        /// <summary>
        /// Builds the zip password from at most the first 15 characters of the name. Each character
        /// is uppercased and its code is shifted by an offset chosen from its position; whitespace
        /// is skipped but still uses up a position. Example: "AB1" gives 65+34 'c', 66+15 'Q' and
        /// 49-4 '-', so "cQ-".
        /// </summary>
        private string passwordKEY(string file)
        {
            string retSTR = "";
            for (int cntChar = 1; cntChar <= 15; cntChar++)
            {
                int wPos = 5;    // pos. 5 = num. x passw.
                if (cntChar == 3 || cntChar == 4 || cntChar == 8 || cntChar == 11)
                {
                    wPos = -4;
                }
                else if (cntChar == 2 || cntChar == 5 || cntChar == 10 || cntChar == 12 || cntChar == 13)
                {
                    wPos = 15;
                }
                else if (cntChar == 1 || cntChar == 6 || cntChar == 7 || cntChar == 9 || cntChar == 14 || cntChar == 15)
                {
                    wPos = 34;
                }

                // Names shorter than 15 characters stop early, and an empty name gives an empty
                // password.
                if (cntChar > file.Length)
                {
                    break;
                }

                var tkStr = file.Substring(cntChar - 1, 1);
                if (!string.IsNullOrEmpty(tkStr.Trim()))
                    retSTR += Conversions.ToString(Strings.Chr(Strings.Asc(tkStr.ToUpper()) + wPos)); // aggiungo pos. + w Num  
            }

            return retSTR;
        }

        #endregion
    }
}
