/*
 * Keeps a set of local files in step with a remote manifest, makes sure Steam is installed,
 * running and signed in, then starts AntiCheat.exe from the working directory and shuts down.
 * BeginInit starts Handle once on a background task. Handle kills other copies of this process and
 * any AntiCheat process, then repeats Start until it succeeds, logging and counting down after
 * each failure. Start runs TryUpdate, the Steam checks and the launch in that order. Background
 * steps reach the window through the static _MainWindow_Ins via Dispatcher.Invoke, and downloads
 * share one HttpClient and resume with Range requests.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace Updater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One manifest entry: a local file resolved under the working directory, the MD5 hex it
        /// should have, and the URL to fetch it from.
        /// </summary>
        public class NeedFiles
        {
            public string Path;
            public string Hash;
            public string DownloadUrl;
            public NeedFiles(string path, string hash, string download)
            {
                // The base always ends with a separator, so the prefix test below cannot accept a
                // sibling folder such as gameX when the base is game.
                string baseDir = System.IO.Path.GetFullPath(Environment.CurrentDirectory);
                if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += System.IO.Path.DirectorySeparatorChar;
                }
                // Forward slashes become backslashes and the result is made absolute. With base
                // C:\game\ the entry data/a.dll becomes C:\game\data\a.dll, while ../a.dll
                // resolves to C:\a.dll.
                Path = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, path.Replace('/', '\\')));
                // Rejects any entry that resolves outside the working directory; the InfoException
                // leaves TryUpdate and reaches the retry loop in Handle.
                if (!Path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InfoException("Invalid file path");
                }
                Hash = hash;
                DownloadUrl = download;
            }
        }
        static bool IsKoksLox = true;
        /// <summary>
        /// Shared by every download; its ten-second Timeout applies to each request sent through
        /// it.
        /// </summary>
        static HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Set in the constructor and used by every static method to reach the UI, so the window
        /// must exist before Handle runs.
        /// </summary>
        static MainWindow _MainWindow_Ins;
        public MainWindow()
        {
            // Assigned before InitializeComponent so the instance is already available while the
            // XAML loads.
            _MainWindow_Ins = this;
            InitializeComponent();
        }
        static bool IsStart = false;
        public override void BeginInit()
        {
            base.BeginInit();
            // IsStart makes only the first BeginInit call start the background work.
            if (IsStart)
            {
                return;
            }
            IsStart = true;
            Activate();
            // Handle runs on a thread-pool thread, which is why every UI update here goes through
            // Dispatcher.Invoke.
            Task.Run(Handle);
        }
        public void UpdateLabelStatus(string status)
        {
            // Invoke blocks the background thread until the UI thread has applied the text.
            LabelStatus.Dispatcher.Invoke(new Action(() => { LabelStatus.Text = status; }));
        }
        #region ProgressDownload
        public void HideDownloadBar()
        {
            ProgressDownload_Panel.Dispatcher.Invoke(new Action(() =>
            {
                ProgressDownload_Panel.Visibility = Visibility.Hidden;
            }));

        }
        /// <summary>
        /// Resets the bar to zero and shows the label; called at the start of each download, before
        /// any bytes arrive.
        /// </summary>
        public void ShowDownloadBar(string Text)
        {
            ProgressDownload_Panel.Dispatcher.Invoke(new Action(() =>
            {
                ProgressDownload_Panel.Visibility = Visibility.Visible;
            }));
            ProgressDownload_Text.Dispatcher.Invoke(new Action(() =>
            {
                ProgressDownload_Text.Text = Text;
            }));
            ProgressDownload.Dispatcher.Invoke(new Action(() =>
            {
                ProgressDownload.Value = 0;
            }));
        }
        /// <summary>
        /// Called for every chunk read, and shows the panel again in case it was hidden.
        /// </summary>
        public void UpdateDownloadBar(string Text, int val)
        {
            ProgressDownload_Panel.Dispatcher.Invoke(new Action(() =>
            {
                ProgressDownload_Panel.Visibility = Visibility.Visible;
            }));
            ProgressDownload_Text.Dispatcher.Invoke(new Action(() =>
            {
                ProgressDownload_Text.Text = Text;
            }));
            ProgressDownload.Dispatcher.Invoke(new Action(() =>
            {
                ProgressDownload.Value = val;
            }));
        }
        #endregion
        public static async Task Handle()
        {
            // When the flag is false, shows an error for one second and sets it back to true
            // before continuing.
            if (!IsKoksLox)
            {
                _MainWindow_Ins.UpdateLabelStatus("Error");
                await Task.Delay(1000);
                IsKoksLox = true;
            }
            var MyProcess = Process.GetCurrentProcess();
            #region Закрытие задублированного процесса (если найдет)
            try
            {
                // Kills every other process with this executable's name so only one updater
                // proceeds; a failure on any single process is ignored.
                foreach (var item in Process.GetProcessesByName(MyProcess.ProcessName))
                {
                    try
                    {
                        if (item.Id != MyProcess.Id)
                        {
                            item.Kill();
                        }
                    }
                    catch { }
                }
            }
            catch { }
            try
            {
                // Ends any running AntiCheat process before TryUpdate checks and may overwrite its
                // files.
                foreach (var item in Process.GetProcessesByName("AntiCheat"))
                {
                    try
                    {
                        if (item.Id != MyProcess.Id)
                        {
                            item.Kill();
                        }
                    }
                    catch { }
                }
            }
            catch { }
            #endregion
            // Start is retried without limit. Any exception is written to log_updater.txt in the
            // working directory, replacing the previous log, and then the sequence restarts.
            while (true)
            {
                try
                {
                    await Start();
                }
                catch (Exception ex)
                {
                    try
                    {
                        File.WriteAllText("log_updater.txt", ex.Message + "\n" + ex.ToString());
                    }
                    catch { }
                    // Shows 10 through 1 for one second each, then waits one more second: about 11
                    // seconds before the next attempt.
                    int times = 10;
                    for (; times > 0; times--)
                    {
                        _MainWindow_Ins.UpdateLabelStatus($"Error, retry after {times} sec.");
                        await Task.Delay(1000);
                    }
                    await Task.Delay(1000);
                    _MainWindow_Ins.UpdateLabelStatus("Checking for updates...");
                }
            }
        }
        public static async Task Start()
        {
            await Task.Delay(1000);
            await TryUpdate();
            _MainWindow_Ins.UpdateLabelStatus("Check Steam...");
            await Task.Delay(500);
            // Loops until a process named Steam runs. If the registry has no SteamExe path, the
            // installer is downloaded and run; otherwise that executable is started and
            // WaitStartSteam waits for sign-in.
            while (!HasSteam())
            {
                string steamExe = TryFindSteam();
                if (steamExe == null)
                {
                    await DownloadSteam();
                    await Task.Delay(2000);
                }
                else
                {
                    await WaitStartSteam(steamExe);
                    await Task.Delay(1000);
                }
            }
            // Reached also when Steam was already running; waits for a signed-in user before
            // launching.
            if (!IsSteamAuth())
            {
                await WaitAuthSteam();
            }
            _MainWindow_Ins.UpdateLabelStatus("Starting...");
            await Task.Delay(1000);
            StartAntiCheat();
            // Shutdown must run on the UI thread, so it is invoked through the application's
            // dispatcher.
            Application.Current.Dispatcher.Invoke(Application.Current.Shutdown);
        }
        /// <summary>
        /// Downloads the manifest, queues each entry whose file is missing or whose MD5 differs,
        /// downloads the queue, and fails if AntiCheat.exe is still absent.
        /// </summary>
        public static async Task TryUpdate()
        {
            string need = await GetGHData("NeedDownloadAntiCheatv3");
            // Each non-blank line must hold path, hash and URL separated by the <---|---> token. A
            // line with fewer parts throws IndexOutOfRangeException, which also ends in Handle's
            // retry loop.
            var nNeed = need.Split('\n');
            List<NeedFiles> needFiles = new List<NeedFiles>();
            foreach (var item in nNeed)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    var pars = item.Split(new[] { "<---|--->" }, StringSplitOptions.None);
                    NeedFiles nF = new NeedFiles(pars[0], pars[1], pars[2]);
                    if (!File.Exists(nF.Path))
                    {
                        needFiles.Add(nF);
                    }
                    else
                    {
                        // Compared ordinally and case-sensitively after trimming; CalculateMD5
                        // yields lowercase hex, so manifest hashes must be lowercase to match.
                        if (CalculateMD5(nF.Path).Trim() != nF.Hash.Trim())
                        {
                            needFiles.Add(nF);
                        }
                    }
                }
            }
            await DownloadAllFiles(needFiles);
            // This plain Exception is caught by Handle, which logs it and retries the whole
            // update.
            if (!File.Exists($"{Environment.CurrentDirectory}{Path.DirectorySeparatorChar}AntiCheat.exe"))
            {
                throw new Exception();
            }
        }
        public static bool HasSteam()
        {
            return Process.GetProcessesByName("Steam").Length != 0;
        }
        public static string TryFindSteam()
        {
            try
            {
                // A missing key or value throws inside the chain and is reported as null, which
                // Start treats as Steam not installed.
                return Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valve\Steam").GetValue("SteamExe").ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
        public static async Task DownloadSteam()
        {
            _MainWindow_Ins.UpdateLabelStatus("Downloading Steam");
            // The installer URL is itself read from the remote config; the download is then
            // retried every five seconds until it succeeds.
            string url = await GetGHData("NeedDownloadSteam");
            while (true)
            {
                _MainWindow_Ins.UpdateLabelStatus("Downloading Steam");
                string FileName = "SteamSetup.exe";
                try
                {
                    // SteamSetup.exe is both the relative target path and the display name, so it
                    // lands in the working directory.
                    await DownloadFileWithRange(httpClient, url, FileName, FileName);
                    break;
                }
                catch (InfoException ex)
                {
                    _MainWindow_Ins.UpdateLabelStatus("Downloading error (" + ex.Message + ") with file - " + FileName);
                }
                catch
                {
                    _MainWindow_Ins.UpdateLabelStatus("Downloading error with file - " + FileName);
                }
                await Task.Delay(5000);
            }
            _MainWindow_Ins.UpdateLabelStatus("Instaling Steam");
            await Task.Delay(1000);
            // Blocks until the installer exits, then removes it.
            Process.Start("SteamSetup.exe").WaitForExit();
            File.Delete("SteamSetup.exe");
        }
        /// <summary>
        /// Returns false only if starting Steam throws; otherwise it returns after WaitAuthSteam
        /// sees a signed-in user. Start ignores the result.
        /// </summary>
        public static async Task<bool> WaitStartSteam(string steam_path)
        {
            try
            {
                _MainWindow_Ins.UpdateLabelStatus("Starting Steam...");
                await Task.Delay(1000);
                Process.Start(steam_path);
                await WaitAuthSteam();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Polls once a second with no time limit.
        /// </summary>
        public static async Task WaitAuthSteam()
        {
            while (true)
            {
                _MainWindow_Ins.UpdateLabelStatus("Wait Auth Steam...");
                if (IsSteamAuth())
                {
                    break;
                }
                await Task.Delay(1000);
            }
        }
        public static bool IsSteamAuth()
        {
            try
            {
                // Signed in means ActiveProcess\ActiveUser parses as a nonzero integer; a missing
                // key throws and is reported as not signed in.
                if (int.TryParse(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valve\Steam\ActiveProcess").GetValue("ActiveUser").ToString(), out int SteamID) && SteamID != 0)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Each file is retried every five seconds until its download completes and its MD5
        /// matches. A mismatched file is deleted so the next try starts clean.
        /// </summary>
        public static async Task DownloadAllFiles(List<NeedFiles> files)
        {
            for (int i = 0; i < files.Count; i++)
            {
                var item = files[i];
                while (true)
                {
                    _MainWindow_Ins.UpdateLabelStatus("Downloading...");
                    // Only the display name for status and progress; the data goes to the full
                    // item.Path.
                    string FileName = Path.GetFileName(item.Path);
                    try
                    {
                        await DownloadFileWithRange(httpClient, item.DownloadUrl, item.Path, FileName);
                        if (CalculateMD5(item.Path).Trim() != item.Hash.Trim())
                        {
                            File.Delete(item.Path);
                            throw new InfoException("hash mismatch");
                        }
                        break;
                    }
                    catch (InfoException ex)
                    {
                        _MainWindow_Ins.UpdateLabelStatus("Downloading error (" + ex.Message + ") with file - " + FileName);
                    }
                    catch
                    {
                        _MainWindow_Ins.UpdateLabelStatus("Downloading error with file - " + FileName);
                    }
                    await Task.Delay(5000);
                }
            }
        }
        public static void StartAntiCheat()
        {
            Process.Start($"{Environment.CurrentDirectory}{Path.DirectorySeparatorChar}AntiCheat.exe");
        }

        /// <summary>
        /// Returns the MD5 of the file's bytes as 32 lowercase hex digits without separators.
        /// </summary>
        private static string CalculateMD5(string path)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(path))
                {
                    var hash = md5.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        /// <summary>
        /// Reads the text file path plus .txt from a fixed remote base address and retries every
        /// five seconds until a download succeeds. It never gives up, so callers wait as long as
        /// the network is down.
        /// </summary>
        public static async Task<string> GetGHData(string path)
        {
            string res;
            while (true)
            {
                 _MainWindow_Ins.UpdateLabelStatus("Downloading info...");
                string FileName = "info";
                try
                {
                    res = await DownloadFileWithRange_GetResponse(httpClient, "https://raw.githubusercontent.com/BraroNix/WardenWise/main/" + path + ".txt", FileName);
                    break;
                }
                catch (InfoException ex)
                {
                    _MainWindow_Ins.UpdateLabelStatus("Downloading error (" + ex.Message + ") with file - " + FileName);
                }
                catch
                {
                    _MainWindow_Ins.UpdateLabelStatus("Downloading error with file - " + FileName);
                }
                await Task.Delay(5000);
            }
            return res;
        }
        /// <summary>
        /// Writes Url to FilePath in append mode over one or more requests. The first request
        /// learns the total size from Content-Length; each later one asks for a Range starting at
        /// the bytes already written, until that total is reached.
        /// </summary>
        public static async Task DownloadFileWithRange(HttpClient client, string Url, string FilePath, string FileName)
        {
            // An old file is removed first because the stream below appends.
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
            // Only a backslash counts as a separator here, which matches the paths NeedFiles
            // produces; a bare name such as SteamSetup.exe needs no folder.
            int lastIndexOf = FilePath.LastIndexOf('\\');
            if (lastIndexOf != -1)
            {
                string Dir = FilePath.Remove(lastIndexOf);
                if (!Directory.Exists(Dir))
                {
                    Directory.CreateDirectory(Dir);
                }
            }
            _MainWindow_Ins.ShowDownloadBar(FileName + " - 0.00 B");
            long totalBytesRead = 0L;
            long MaxContentLength = 0L;
            byte[] buffer = new byte[1024];
            try
            {
                // MaxContentLength stays 0 until the first response. If that response reports
                // Content-Length 0, the check after the body ends the loop at once.
                while (MaxContentLength == 0L || totalBytesRead < MaxContentLength)
                {
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Get, Url))
                        {
                            if (totalBytesRead > 0L)
                            {
                                request.Headers.Range = new RangeHeaderValue(totalBytesRead, MaxContentLength);
                            }
                            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                            {
                                response.EnsureSuccessStatusCode();
                                // A length is required because it sets both the resume range and
                                // the end of the loop.
                                if (response.Content.Headers.ContentLength == null)
                                {
                                    throw new InfoException("ContentLength == null");
                                }

                                if (MaxContentLength == 0L)
                                {
                                    MaxContentLength = response.Content.Headers.ContentLength.Value;
                                }
                                else if (response.Content.Headers.ContentLength > MaxContentLength)
                                {
                                    throw new InfoException("New file size");
                                }
                                try
                                {
                                    using (var stream = await response.Content.ReadAsStreamAsync())
                                    {
                                        // Append mode lets a resumed request continue the partial
                                        // file left by an earlier one.
                                        using (var fs = new FileStream(FilePath, FileMode.Append))
                                        {
                                            int bytesRead;
                                            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                                            {
                                                // 获取已下载文件的长度
                                                totalBytesRead += bytesRead;
                                                // 写入到文件流中
                                                fs.Write(buffer, 0, bytesRead);

                                                _MainWindow_Ins.UpdateDownloadBar(FileName + " - " + GetSize(totalBytesRead), GetPercent(MaxContentLength, totalBytesRead));


                                            }
                                        }
                                    }
                                }
                                catch (IOException)
                                {
                                    throw new InfoException("no access to file");
                                }
                                catch (NotSupportedException)
                                {
                                    throw new InfoException("no access to file");
                                }
                                catch { }
                            }
                            // Other errors while reading are swallowed above. If fewer than
                            // MaxContentLength bytes arrived, the loop sends a new ranged request
                            // from totalBytesRead.
                            if (totalBytesRead >= MaxContentLength)
                            {
                                break;
                            }
                        }
                    }
                    catch (InfoException)
                    {
                        throw;
                    }
                }
            }
            finally
            {
                // The bar is hidden whether the download finishes or throws.
                _MainWindow_Ins.HideDownloadBar();
            }
        }
        /// <summary>
        /// Uses the same resumable download as DownloadFileWithRange but decodes the bytes as UTF-8
        /// into a string instead of writing a file.
        /// </summary>
        public static async Task<string> DownloadFileWithRange_GetResponse(HttpClient client, string Url, string FileName)
        {
            StringBuilder builder = new StringBuilder();
            _MainWindow_Ins.ShowDownloadBar(FileName + " - 0.00 B");
            long totalBytesRead = 0L;
            long MaxContentLength = 0L;
            byte[] buffer = new byte[1024];
            // One Decoder is kept across all chunks and requests, so a multi-byte character split
            // between two 1024-byte reads still decodes. chars is sized for the worst case of one
            // full buffer.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            try
            {
                while (MaxContentLength == 0L || totalBytesRead < MaxContentLength)
                {
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Get, Url))
                        {
                            if (totalBytesRead > 0L)
                            {
                                request.Headers.Range = new RangeHeaderValue(totalBytesRead, MaxContentLength);
                            }
                            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                            {
                                response.EnsureSuccessStatusCode();
                                if (response.Content.Headers.ContentLength == null)
                                {
                                    throw new InfoException("ContentLength == null");
                                }

                                if (MaxContentLength == 0L)
                                {
                                    MaxContentLength = response.Content.Headers.ContentLength.Value;
                                }
                                else if (response.Content.Headers.ContentLength > MaxContentLength)
                                {
                                    throw new InfoException("New file size");
                                }
                                try
                                {
                                    using (var stream = await response.Content.ReadAsStreamAsync())
                                    {

                                        int bytesRead;
                                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                                        {
                                            // 获取已下载文件的长度
                                            totalBytesRead += bytesRead;
                                            // GetChars returns how many characters were produced;
                                            // only those are appended, and bytes of an incomplete
                                            // character stay in the decoder for the next chunk.
                                            builder.Append(chars, 0, decoder.GetChars(buffer, 0, bytesRead, chars, 0));
                                            // 更新进度
                                            _MainWindow_Ins.UpdateDownloadBar(FileName + " - " + GetSize(totalBytesRead), GetPercent(MaxContentLength, totalBytesRead));


                                        }

                                    }
                                }
                                catch (IOException)
                                {
                                    throw new InfoException("no access to file");
                                }
                                catch (NotSupportedException)
                                {
                                    throw new InfoException("no access to file");
                                }
                                catch { }
                            }
                            if (totalBytesRead >= MaxContentLength)
                            {
                                break;
                            }
                        }
                    }
                    catch (InfoException)
                    {
                        throw;
                    }
                }
            }
            finally
            {
                _MainWindow_Ins.HideDownloadBar();
            }
            return builder.ToString();
        }
        /// <summary>
        /// Gives a truncated whole-number percentage: total 2048 and current 512 give 512 / 20.48 =
        /// 25. A zero total returns 0 instead of dividing by zero.
        /// </summary>
        private static int GetPercent(long total, long current)
        {
            if (total == 0)
            {
                return 0;
            }
            return (int)(current / ((decimal)total / 100));
        }
        /// <summary>
        /// Divides by 1024 until the value is below 1024 or reaches TB, then prints up to two
        /// decimals: 1536 becomes 1.5 KB and 5,000,000 becomes 4.77 MB.
        /// </summary>
        private static string GetSize(double len)
        {
            string[] sizes = new[] { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }

            // Adjust the format string to your preferences. For example "{0:0.#}{1}" would
            // show a single decimal place, and no space.
            return string.Format("{0:0.##} {1}", len, sizes[order]);
        }

        /// <summary>
        /// Lets the window be dragged with the left mouse button; DragMove needs that button to be
        /// pressed when it is called.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
    /// <summary>
    /// The retry loops show its Message in the status text, while any other exception gets only a
    /// generic error text.
    /// </summary>
    public class InfoException : Exception
    {
        public readonly string ForUser;
        public InfoException(string message) : base(message)
        {

        }
    }
}
