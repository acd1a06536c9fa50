/*
 * Dispatches on command-line flags: a game child mode, two test hooks that write their arguments
 * or process id to a file, a self-test, a diagnose mode that writes a requirements and game-file
 * report, and otherwise the WPF launcher window. The data folder defaults to CallaviaLauncher
 * under LocalApplicationData, and a named mutex built from it allows one window per data folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Web.Script.Serialization;
namespace Callavia
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--callavia-game-child") return GameSession.Child(args);
            // Serializes every argument after the output path as a JSON array, so a caller can
            // check how arguments arrive.
            if (args.Length >= 2 && args[0] == "--test-args") { File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(args.Skip(2).ToArray()), Encoding.UTF8); return 0; }
            // Writes the process id and then sleeps 30 seconds, giving a caller time to observe or
            // end a running process.
            if (args.Length >= 2 && args[0] == "--test-delay") { File.WriteAllText(args[1], Process.GetCurrentProcess().Id.ToString()); Thread.Sleep(30000); return 0; }
            var data = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CallaviaLauncher");
            // The data folder is resolved before the self-test and diagnose checks, so both use
            // any override; a trailing flag with no value is ignored.
            var argsList = args.ToList(); var i = argsList.IndexOf("--data-dir"); if (i >= 0 && i + 1 < argsList.Count) data = argsList[i + 1];
            if (args.Contains("--self-test")) return Tests.Run(data);
            try
            {
                var store = new Store(data);
                if (args.Contains("--diagnose"))
                {
                    var lines = new List<string>(); var req = new Requirements(new Runner(s => lines.Add(s)), store); req.Scan(CancellationToken.None).GetAwaiter().GetResult();
                    lines.AddRange(req.Items.Select(d => d.Name + ": " + d.Ready + " | " + d.Version));
                    var options = store.Read(store.PathOf("settings.json"), () => new Options());
                    lines.Add("Game EXE x64: " + Tools.Pe64(options.GameExe));
                    lines.AddRange(Tools.GameFiles(options.GameExe));
                    File.WriteAllLines(store.PathOf("diagnostic.txt"), lines, Encoding.UTF8); return 0;
                }
                // Hashing the lowercased full path gives different spellings of one folder the
                // same mutex name and keeps path characters out of it.
                var hash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(data).ToLowerInvariant()))).Replace("-", "");
                using (var m = new Mutex(true, "Local\\CallaviaLauncher-" + hash, out bool own))
                {
                    if (!own) { MessageBox.Show("LIMOFU ya está abierto para esta carpeta de datos.", "LIMOFU"); return 0; }
                    // Unhandled UI exceptions are shown and marked handled, so the window keeps
                    // running.
                    var app = new Application(); app.DispatcherUnhandledException += (s, e) => { MessageBox.Show(e.Exception.Message, "LIMOFU · Error"); e.Handled = true; };
                    app.Run(new MainWindow(store));
                }
                return 0;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "No se pudo abrir LIMOFU"); return 1; }
        }
    }
}
