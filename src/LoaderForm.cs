/*
 * Brings files next to the running executable in line with a server manifest, then starts the game
 * or a newly downloaded copy of itself. When the form is first shown, OnShown loads settings and
 * the manifest off the UI thread. It keeps only entries whose local file is missing or fails the
 * size and SHA-256 check, downloads those in parallel and verifies each one before writing it. It
 * can then delete plugin files the manifest does not list. LoadManifest must run first because it
 * replaces _config, which every later step reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RustPluginUpdaterNet48
{
    internal sealed class LoaderForm : Form
    {
        private readonly string[] _args;
        /// <summary>
        /// Holds the full path of the running executable; the self-update renames this file, so
        /// both .old and .new are built from it.
        /// </summary>
        private readonly string _exePath = Application.ExecutablePath;
        private readonly string _gameDir = Path.GetDirectoryName(Application.ExecutablePath);
        private readonly Label _status = new Label { Left = 20, Top = 60, Width = 380, Height = 40 };
        private readonly ProgressBar _progress = new ProgressBar { Left = 20, Top = 105, Width = 380, Height = 16 };
        private UpdaterConfig _config = new UpdaterConfig();

        public LoaderForm(string[] args)
        {
            _args = args;
            Text = "Plugin updater";
            ClientSize = new Size(420, 140);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            _status.Font = EmbeddedFonts.Body(10f, false);
            _status.Text = "Checking for updates...";
            Controls.Add(new Label { Text = "UPDATING", Left = 20, Top = 12, Width = 380, Height = 45, Font = EmbeddedFonts.Display(20f) });
            Controls.Add(_status);
            Controls.Add(_progress);
            Shown += OnShown;
        }

        private async void OnShown(object sender, EventArgs e)
        {
            try
            {
                // Removes the copy left by an earlier self-update; it fails quietly if that copy
                // is absent or still locked.
                try { File.Delete(_exePath + ".old"); } catch { }
                var (server, manifest) = await Task.Run(() => LoadManifest());
                // Skips its own executable unless AllowSelfUpdate is set, and skips files whose
                // bytes on disk already match the manifest.
                var stale = await Task.Run(() => manifest.Where(f => (_config.AllowSelfUpdate || !IsSelf(f))
                    && !(File.Exists(Target(f)) && Matches(File.ReadAllBytes(Target(f)), f))).ToList());
                // The maximum is kept at least 1 so that with no stale files the bar can still
                // fill at the end.
                _progress.Maximum = Math.Max(1, stale.Count);
                int done = 0;
                // Downloads run at the same time, but code after each await resumes on the UI
                // thread, so done and the controls are only changed there; one failed download
                // faults WhenAll and lands in the catch below.
                await Task.WhenAll(stale.Select(async f =>
                {
                    await Task.Run(() => Download(server, f));
                    _progress.Value = ++done;
                    _status.Text = "Updated " + f.Path;
                }));
                if (_config.DeleteUnknownPlugins) await Task.Run(() => DeleteUnknownPlugins(manifest));
                if (stale.Any(IsSelf))
                {
                    // The old executable must be moved aside first, because File.Move fails when
                    // the destination exists.
                    File.Move(_exePath, _exePath + ".old");
                    File.Move(_exePath + ".new", _exePath);
                    Process.Start(_exePath, Arguments());
                    Close();
                }
                else if (_config.LaunchAfterUpdate)
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(_gameDir, _config.GameExe), Arguments()) { WorkingDirectory = _gameDir });
                    Close();
                }
                else
                {
                    _progress.Value = _progress.Maximum;
                    _status.Text = "All files are up to date.";
                }
            }
            catch (Exception ex)
            {
                _status.Text = "Update failed: " + ex.GetBaseException().Message;
            }
        }

        private (Uri, List<ManifestFile>) LoadManifest()
        {
            string settings = Path.Combine(_gameDir, "updater.json");
            // Values missing from updater.json keep their UpdaterConfig defaults.
            if (File.Exists(settings)) _config = new JavaScriptSerializer().Deserialize<UpdaterConfig>(File.ReadAllText(settings));
            string baseUrl = _config.BaseUrl;
            string json;
            try { json = Client().DownloadString(baseUrl + "manifest.json"); }
            catch (Exception) when (_config.BackupBaseUrl != "")
            {
                baseUrl = _config.BackupBaseUrl;
                json = Client().DownloadString(baseUrl + "manifest.json");
            }
            // The URL that actually served the manifest is returned, so downloads resolve against
            // the same server.
            return (new Uri(baseUrl), new JavaScriptSerializer().Deserialize<List<ManifestFile>>(json));
        }

        private WebClient Client()
        {
            var client = new WebClient();
            if (_config.ApiKey != "") client.Headers["X-Api-Key"] = _config.ApiKey;
            return client;
        }

        private void Download(Uri server, ManifestFile file)
        {
            byte[] data = Client().DownloadData(new Uri(server, file.Url));
            // The check runs before writing, so a bad download never overwrites an existing file.
            if (!Matches(data, file)) throw new InvalidDataException(file.Path + " does not match the manifest.");
            string path = IsSelf(file) ? _exePath + ".new" : Target(file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        private void DeleteUnknownPlugins(List<ManifestFile> manifest)
        {
            string folder = Path.Combine(_gameDir, _config.PluginsPath);
            if (!Directory.Exists(folder)) return;
            // Paths are compared with forward slashes and without regard to case, so separators
            // mixed by Path.Combine still match the folder listing.
            var known = new HashSet<string>(manifest.Select(f => Normalize(Target(f))), StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (!known.Contains(Normalize(file))) File.Delete(file);
            }
        }

        private static string Normalize(string path) => path.Replace('\\', '/');

        private bool IsSelf(ManifestFile file) => file.Path == Path.GetFileName(_exePath);

        private string Target(ManifestFile file)
        {
            // For example, "plugins/a/b.cs" drops its eight-character prefix and becomes a/b.cs
            // under PluginsPath; "config/" is seven characters.
            if (file.Path.StartsWith("plugins/")) return Path.Combine(_gameDir, _config.PluginsPath, file.Path.Substring(8));
            if (file.Path.StartsWith("config/")) return Path.Combine(_gameDir, _config.ConfigPath, file.Path.Substring(7));
            return Path.Combine(_gameDir, file.Path);
        }

        private static bool Matches(byte[] data, ManifestFile file)
        {
            using (var sha = SHA256.Create())
                return data.LongLength == file.Size && string.Equals(BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""), file.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each argument is wrapped in quotes, so args "-x" and "a b" become "-x" "a b".
        /// </summary>
        private string Arguments() => string.Join(" ", _args.Select(a => "\"" + a + "\""));
    }
}
