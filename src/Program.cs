/*
 * Unpacks a zip embedded as a manifest resource into a folder under local application data and
 * runs a PowerShell script from it, with one running copy per session. Main holds a named mutex
 * around Run and reports any failure in a text file and a message box. Run names the folder by the
 * payload's SHA-256 and loads every entry into memory. It reuses the folder only if each file
 * matches by hash, and otherwise rewrites it through a temporary folder. It then starts the script
 * and waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        bool createdNew;
        // The Local\ prefix scopes the mutex to the current session, and the creating instance
        // owns it from the start, which is why finally releases it.
        using (Mutex mutex = new Mutex(true, @"Local\ObleLio.Launcher", out createdNew))
        {
            // A second launch sees createdNew false and returns before reading or writing any
            // files.
            if (!createdNew)
            {
                MessageBox.Show("ObleLio ya está abierto. Revisa la barra de tareas.", "ObleLio");
                return;
            }
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                // The inner try keeps a failure while writing the log from replacing the original
                // error shown to the user.
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleLio");
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "ultimo-error-exe.txt"), ex.ToString());
                }
                catch { }
                MessageBox.Show("No se pudo abrir ObleLio. " + ex.Message + "\nEl detalle se intenta guardar en %LOCALAPPDATA%\\ObleLio\\ultimo-error-exe.txt.", "ObleLio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { mutex.ReleaseMutex(); }
        }
    }

    private static void Run()
    {
        byte[] payload;
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Elysium.Payload"))
        {
            if (input == null) throw new IOException("Faltan los archivos internos del launcher.");
            using (MemoryStream ms = new MemoryStream()) { input.CopyTo(ms); payload = ms.ToArray(); }
        }
        string versions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObleLio", "versions");
        Directory.CreateDirectory(versions);
        // The folder name is the lowercase hex SHA-256 of the whole payload, so a different
        // embedded zip gets a new folder while the same zip reuses the existing one.
        string target = Path.Combine(versions, Hash(payload));
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        using (MemoryStream zipStream = new MemoryStream(payload))
        using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // Entries ending in "/" are directory markers with no content, and folders are
                // created later when files are written.
                if (entry.FullName.EndsWith("/")) continue;
                string clean = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                string output = Path.GetFullPath(Path.Combine(target, clean));
                // GetFullPath resolves ".." segments, so an entry like "../x" lands outside target
                // and fails this check before anything is written. Appending the separator stops a
                // sibling path such as target + "x" from passing.
                if (!output.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Ruta interna inválida.");
                using (Stream entryStream = entry.Open())
                using (MemoryStream ms = new MemoryStream())
                {
                    entryStream.CopyTo(ms);
                    // Add throws on a duplicate key, so two entries that map to the same path fail
                    // the whole run.
                    files.Add(clean, ms.ToArray());
                }
            }
        }
        // Only files from the zip are compared, so extra files already in the folder do not mark
        // it invalid.
        bool valid = Directory.Exists(target);
        if (valid)
        {
            foreach (KeyValuePair<string, byte[]> pair in files)
            {
                string path = Path.Combine(target, pair.Key);
                if (!File.Exists(path) || Hash(File.ReadAllBytes(path)) != Hash(pair.Value)) { valid = false; break; }
            }
        }
        if (!valid)
        {
            // Files go into a uniquely named sibling folder first, so target is replaced only
            // after every file has been written. A failure midway leaves only the temp folder,
            // which finally removes.
            string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(temp);
            try
            {
                foreach (KeyValuePair<string, byte[]> pair in files)
                {
                    string destination = Path.Combine(temp, pair.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.WriteAllBytes(destination, pair.Value);
                }
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.Move(temp, target);
            }
            finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
        }
        string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        ProcessStartInfo info = new ProcessStartInfo(powershell, "-NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + Path.Combine(target, "ObleLio-Launcher", "Arranque.ps1") + "\"");
        info.UseShellExecute = false; info.CreateNoWindow = true; info.WindowStyle = ProcessWindowStyle.Hidden; info.WorkingDirectory = Path.Combine(target, "ObleLio-Launcher");
        using (Process child = Process.Start(info))
        {
            if (child == null) throw new IOException("Windows no pudo abrir el launcher.");
            // Waiting keeps Main, and with it the mutex, alive for the script's lifetime. A
            // nonzero exit code becomes an exception that Main reports.
            child.WaitForExit();
            if (child.ExitCode != 0) throw new IOException("El launcher terminó con un error. Revisa %APPDATA%\\ObleLio-Launcher\\ultimo-error.txt.");
        }
    }
    /// <summary>
    /// The 32-byte digest becomes 64 lowercase hex characters with the dashes from BitConverter
    /// removed.
    /// </summary>
    private static string Hash(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant(); }
}
