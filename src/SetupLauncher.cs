/*
 * Extracts an embedded zip payload into a temporary folder while a small progress window is shown,
 * then runs the extracted program and deletes the folder afterwards. A worker thread, started once
 * the window appears, extracts the files, reports progress and closes the window through
 * BeginInvoke. It leaves its outcome in the shared error variable. After the message loop ends,
 * Main reads that variable and either shows an error box and returns 1 or launches the setup.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class SetupLauncher
{
    public const string Version = "0.4.4";

    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();

        string launcherDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // The folder name depends only on Version, so a later run of the same version reuses this
        // folder and first wipes whatever is left in it.
        string temp = Path.Combine(Path.GetTempPath(), "RenreliaComptaSetup-" + Version);
        Form form = new Form
        {
            Text = "Installation de Renrelia Compta",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(440, 120),
            BackColor = Color.FromArgb(7, 10, 14),
            ForeColor = Color.White,
            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location)
        };
        Label title = new Label
        {
            Text = "Préparation de l'installation de Renrelia Compta " + Version + "…",
            AutoSize = false,
            Bounds = new Rectangle(20, 22, 400, 24),
            Font = new Font("Segoe UI", 10)
        };
        ProgressBar bar = new ProgressBar
        {
            Bounds = new Rectangle(20, 62, 400, 18),
            Minimum = 0,
            Maximum = 100
        };
        form.Controls.Add(title);
        form.Controls.Add(bar);

        // Starts non-null so that closing the window before the worker finishes counts as an
        // interruption; only a completed extraction sets it to null.
        string error = "L'installation a été interrompue.";
        // Starting the worker on Shown means the form's handle exists before the thread calls
        // BeginInvoke on it.
        form.Shown += delegate
        {
            Thread worker = new Thread(delegate()
            {
                try
                {
                    if (Directory.Exists(temp))
                        Directory.Delete(temp, true);
                    Directory.CreateDirectory(temp);
                    using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
                    using (ZipArchive archive = new ZipArchive(resource, ZipArchiveMode.Read))
                    {
                        int count = archive.Entries.Count;
                        int done = 0;
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // GetFullPath resolves segments such as "..", so the prefix check
                            // below compares the resolved target path.
                            string destination = Path.GetFullPath(Path.Combine(temp, entry.FullName));
                            if (!destination.StartsWith(temp, StringComparison.OrdinalIgnoreCase))
                                throw new Exception("Archive invalide.");
                            // Zip directory entries have names ending in a slash and hold no data
                            // to extract.
                            if (entry.FullName.EndsWith("/"))
                                Directory.CreateDirectory(destination);
                            else
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                entry.ExtractToFile(destination, true);
                            }
                            done++;
                            // The bar is refreshed every 20 entries and at the last one; with 50
                            // entries it shows 40, 80, then 100.
                            if (done % 20 == 0 || done == count)
                            {
                                try
                                {
                                    // BeginInvoke throws InvalidOperationException once the form's
                                    // handle is gone, and that exception is ignored.
                                    form.BeginInvoke(new Action(delegate
                                    {
                                        bar.Value = done * bar.Maximum / count;
                                    }));
                                }
                                catch (InvalidOperationException) { }
                            }
                        }
                    }
                    error = null;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                try { form.BeginInvoke(new Action(delegate { form.Close(); })); }
                catch (InvalidOperationException) { }
            });
            // A background thread does not keep the process alive after Main returns.
            worker.IsBackground = true;
            worker.Start();
        };
        Application.Run(form);

        if (error != null)
        {
            MessageBox.Show("Impossible de préparer l'installation :\n" + error,
                "Renrelia Compta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(temp, "Renrelia Compta.exe"));
        // EnvironmentVariables is applied only when UseShellExecute is false.
        info.UseShellExecute = false;
        info.WorkingDirectory = temp;
        // Passes the launcher's own folder to the extracted program.
        info.EnvironmentVariables["PORTABLE_EXECUTABLE_DIR"] = launcherDirectory;
        Process setup = Process.Start(info);
        setup.WaitForExit();
        // Deletion is retried once a second, up to 20 times, because it can fail while files are
        // still in use; any error is swallowed, and Main returns 0 whatever the setup's exit code
        // was.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            Thread.Sleep(1000);
            try { Directory.Delete(temp, true); break; }
            catch { }
        }
        return 0;
    }
}
