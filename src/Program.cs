/*
 * Replaces the launcher executable with a pending update and starts the new copy. Main shows a
 * status form, then looks for Launcher.exe_u next to the updater. If it is there, Main waits until
 * the old launcher process is gone, deletes DTA_Launcher.exe and DTA.exe, renames the update to
 * DTA.exe, starts it and exits. If the update file is missing, Main shows a message and exits
 * without touching any files. Any exception along the way hides the form and reports the error
 * instead of starting anything.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace DTALauncherUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            // The main thread never runs a message loop, so the form is only painted and kept
            // responsive through the Application.DoEvents calls made between blocking steps.
            UIForm form = new UIForm();
            form.Show();
            Application.DoEvents();

            try
            {
                Console.WriteLine("The Dawn of the Tiberium Age Launcher Updater");
                Console.WriteLine("Written by ExampleAuthor" + Environment.NewLine);

                // The trailing backslash lets file names be appended directly to the path.
                string path = Application.StartupPath + "\\";
                Console.WriteLine("Current directory: " + path);
                Console.WriteLine("Checking if an updated version of the launcher exists..");

                if (File.Exists(path + "Launcher.exe_u"))
                {
                    Console.WriteLine("Waiting for the Launcher to exit..");
                    Thread.Sleep(1000);

                    // Which process to wait on depends on this check: processes named DTA_Launcher
                    // if that file exists, otherwise processes named DTA.
                    if (File.Exists(path + "DTA_Launcher.exe"))
                    {
                        while (true)
                        {
                            Process[] processes = Process.GetProcessesByName("DTA_Launcher");

                            if (processes.Length <= 0)
                                break;

                            bool found = false;

                            for (int i = 0; i < processes.Length; i++)
                            {
                                // A DTA_Launcher process only counts if its product name contains
                                // the mod title, so unrelated programs with the same process name
                                // do not hold up the update. If MainModule cannot be read, the
                                // exception goes to the outer catch and no update takes place.
                                if (processes[i].MainModule.FileVersionInfo.ProductName.Contains("The Dawn of the Tiberium Age"))
                                {
                                    found = true;
                                    break;
                                }
                            }

                            // Each poll fetches a new array, so the handles from that array are
                            // released before the next poll.
                            foreach (Process process in processes)
                                process.Dispose();

                            if (!found)
                                break;

                            Application.DoEvents();
                            Thread.Sleep(50);
                        }

                        // The updater waits a further two seconds after the process has ended,
                        // before the files it ran from are deleted.
                        Thread.Sleep(2000);

                        try
                        {
                            // The old launcher and DTA.exe make way for the update, which is moved
                            // in as DTA.exe and started.
                            File.Delete(path + "DTA_Launcher.exe");
                            File.Delete(path + "DTA.exe");
                        }
                        catch
                        {
                            // A failed delete is retried once after five seconds. A second failure
                            // reaches the outer catch, so nothing is renamed or started.
                            Thread.Sleep(5000);
                            File.Delete(path + "DTA_Launcher.exe");
                            File.Delete(path + "DTA.exe");
                        }

                        // File.Move throws if DTA.exe already exists, so both deletes must succeed
                        // before this line. File.Delete does not throw when a file is simply
                        // absent.
                        File.Move(path + "Launcher.exe_u", path + "DTA.exe");
                        Process p = new Process();
                        p.StartInfo.FileName = "DTA.exe";
                        p.StartInfo.UseShellExecute = false;
                        p.Start();
                        form.Hide();
                        // Exiting here means the shared update steps below are only reached from
                        // the DTA-process branch.
                        Environment.Exit(0);
                    }
                    else
                    {
                        // Unlike the branch above, this wait checks no product name: any process
                        // named DTA keeps it waiting.
                        while (true)
                        {
                            Process[] processes = Process.GetProcessesByName("DTA");

                            if (processes.Length == 0)
                                break;

                            foreach (Process process in processes)
                                process.Dispose();

                            Application.DoEvents();
                            Thread.Sleep(50);
                        }
                    }

                    // From here the same delete, retry, rename and start steps as above run for
                    // the DTA-process branch.
                    Thread.Sleep(2000);
                    Application.DoEvents();

                    Console.WriteLine("Updating launcher..");

                    try
                    {
                        File.Delete(path + "DTA_Launcher.exe");
                        File.Delete(path + "DTA.exe");
                    }
                    catch
                    {
                        Thread.Sleep(5000);
                        File.Delete(path + "DTA_Launcher.exe");
                        File.Delete(path + "DTA.exe");
                    }

                    File.Move(path + "Launcher.exe_u", path + "DTA.exe");
                    Console.WriteLine("Launcher succesfully updated. Starting launcher..");

                    Process p2 = new Process();
                    p2.StartInfo.FileName = "DTA.exe";
                    p2.StartInfo.UseShellExecute = false;
                    p2.Start();
                    form.Hide();
                    Environment.Exit(0);
                }
                else
                {
                    MessageBox.Show("No updated client executable found!", "No client executable");
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                // After the error is reported, Main returns normally and no launcher is started.
                form.Hide();
                MessageBox.Show("An error occured during the Launcher Updater's operation. Returned error was: "
                    + ex.Message
                    + Environment.NewLine + Environment.NewLine +
                    "If you were updating DTA, please try again. If the problem continues, "
                    + "make a screenshot of this window "+
                    "and contact us at our homepage on http://www.moddb.com/mods/the-dawn-of-the-tiberium-age. Press OK to exit.", "Client update failed");
                Console.WriteLine("An error occured during the Launcher Updater's operation.");
                Console.WriteLine("Returned error was: " + ex.Message);
                Console.WriteLine("");
                Console.WriteLine("If you were updating DTA, please try again. If the problem continues, contact us at our homepage on http://homepage.example");
            }
        }

    }
}
