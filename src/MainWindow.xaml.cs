/*
 * Installs the application by downloading a zip package into a user-chosen folder, extracting it
 * there, and optionally launching the installed program. Clicking the setup button runs the steps
 * strictly in order: make sure the folder exists, call DownloadFile, then ExportFiles, then
 * ExecApp. Each step runs only if the previous one returned true. The properties that wrap
 * controls marshal every read and write through the dispatcher, so the background tasks can read
 * the install path and options safely. Progress and errors go to the log box through AppendLog,
 * and the window refuses to close while the buttons are disabled during setup.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using System.Net;
using System.Security.Policy;
using Path = System.IO.Path;

namespace EVTATRA.Project.Setup
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// DownloadFile and ExportFiles both take the package file name from the last segment of
        /// this URL's path, so both always look for the same zip inside SetupPath.
        /// </summary>
        private const string FileUrl = "https://downloads.example/package/Install_newest.zip";
        /// <summary>
        /// 启动主程序的名字
        /// </summary>
        private const string AppName = "EVTATRA.Project.DTT.MainForm.exe";
        public MainWindow()
        {
            InitializeComponent();
        }
        #region 属性SetupPath
        /// <summary>
        /// 安装路径
        /// </summary>
        public string SetupPath
        {
            // Dispatcher.Invoke runs the read on the UI thread and waits for it, so this property
            // gives the current text box value to both UI code and the Task.Run bodies.
            get
            {
                string res = "";
                Application.Current.Dispatcher.Invoke(() => { res = txtPath.Text; });
                return res;
            }
            set
            {
                Application.Current.Dispatcher.Invoke(() => { txtPath.Text = value; });
            }
        }
        #endregion
        #region 属性BtnSetupEnabled
        /// <summary>
        /// 获取/设置 开始安装设置按钮是否可用
        /// </summary>
        public bool BtnSetupEnabled
        {
            get
            {
                bool res = true;
                Application.Current.Dispatcher.Invoke(() => { res = btnSetup.IsEnabled; });
                return res;
            }
            set
            {
                // Both buttons are switched together, so the install folder can't be changed while
                // setup runs; Window_Closing also reads this flag to detect a setup in progress.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    btnSetup.IsEnabled = value;
                    btnBrower.IsEnabled = value;
                });
            }
        }
        #endregion
        /// <summary>
        /// Creates the install folder if it is missing. If that throws, for example because access
        /// is denied, SetupPath is switched to the fallback folder so the user sees the path
        /// actually in use.
        /// </summary>
        private void EnsureSetupPathExists()
        {
            try
            {
                if (!Directory.Exists(SetupPath))
                {
                    Directory.CreateDirectory(SetupPath);
                }
            }
            catch (Exception ex)
            {
                AppendLog($"安装目录不可用: {ex.Message}");
                string fallback = GetFallbackSetupPath();
                AppendLog($"尝试使用备选安装目录: {fallback}");
                SetupPath = fallback;
                try
                {
                    // A second failure is swallowed here; the later file operations will then
                    // throw, and their catch blocks log the error.
                    if (!Directory.Exists(SetupPath)) Directory.CreateDirectory(SetupPath);
                }
                catch
                {
                    // 如果备选路径仍不可用，则由后续操作捕获并提示
                }
            }
        }
        /// <summary>
        /// 备选安装目录（本地应用数据目录下）
        /// </summary>
        /// <returns></returns>
        private string GetFallbackSetupPath()
        {
            // This resolves to EVTATRA\EvtatraProject under the current user's local application
            // data folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVTATRA", "EvtatraProject");
        }
        #region 事件btnBrower_Click
        private void btnBrower_Click(object sender, RoutedEventArgs e)
        {
            // Called before the dialog opens so SelectedPath points at an existing folder; this
            // may already replace the typed path with the fallback.
            EnsureSetupPathExists();
            using(var dia = new FolderBrowserDialog(){ SelectedPath = this.SetupPath, Description="请选择安装目录"})
            {
                if (dia.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.SetupPath = dia.SelectedPath;
                }
            }
        }
        #endregion

        #region 属性IsAutoStart
        public bool IsAutoStart
        {
            get
            {
                bool res = false;
                // An indeterminate (null) check box counts as false.
                Application.Current.Dispatcher.Invoke(() => { res = cbAutoRun.IsChecked.GetValueOrDefault(); });
                return res;
            }
            set { Application.Current.Dispatcher.Invoke(() => { cbAutoRun.IsChecked = value; }); }
        }
        #endregion
        #region 异步方法ExecApp
        /// <summary>
        /// 启动拍照主程序
        /// </summary>
        /// <returns></returns>
        private async Task<bool> ExecApp()
        {
            // Runs on a pool thread, but IsAutoStart and SetupPath go through the dispatcher, so
            // this must not be awaited in a way that blocks the UI thread.
            return await Task.Run<bool>(() =>
            {
                // Returning false when auto-run is off makes btnSetup_Click skip the shutdown, so
                // the window stays open after setup.
                if (!IsAutoStart) return false;
                string f = Path.Combine(SetupPath, AppName);
                if (!File.Exists(f))
                {
                    AppendLog($"未找到主程序，无法启动。");
                    return false;
                }
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = f,
                        WorkingDirectory = SetupPath,
                        UseShellExecute = true
                    };
                    // UseShellExecute together with WorkingDirectory starts the program from
                    // inside the install folder.
                    Process.Start(psi);
                    AppendLog($"主程序已启动。");
                    return true;
                }
                catch (Exception ex)
                {
                    AppendLog($"启动主程序失败: {ex.Message}");
                    return false;
                }
            });
        }
        #endregion
        #region 异步方法解压安装包文件
        private async Task<bool> ExportFiles()
        {
            return await Task.Run<bool>(() =>
            {
                string fileName = Path.GetFileName(new Uri(FileUrl).LocalPath);
                string zipPath = Path.Combine(SetupPath, fileName);
                try
                {
                    AppendLog($"正在解压文件...");
                    // The path is normalised and given a trailing separator, so the prefix test
                    // below can't match a sibling folder. Without the separator, a base of C:\App
                    // would wrongly accept C:\App2\x.dll.
                    string baseDir = Path.GetFullPath(Path.Combine(SetupPath, "."));
                    if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        baseDir += Path.DirectorySeparatorChar;
                    }
                    using (var archive = ZipFile.OpenRead(zipPath))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            string destPath = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
                            // An entry such as ..\x.dll under base C:\App\ resolves to C:\x.dll,
                            // which fails this test. The whole extraction then stops and returns
                            // false, and files already extracted stay in place.
                            if (!destPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidDataException($"压缩包条目路径无效: {entry.FullName}");
                            }
                            string dir = Path.GetDirectoryName(destPath);
                            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }
                            // Folder entries such as bin/ have an empty Name. Their directory was
                            // created just above, and there is nothing to extract for them.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                continue;
                            }
                            // Existing installed files are overwritten, so reinstalling updates
                            // the folder in place.
                            entry.ExtractToFile(destPath, overwrite: true);
                        }
                    }
                    AppendLog($"解压完成，正在删除安装包...");
                    // The zip is deleted only after every entry has been extracted; on failure it
                    // stays for a later attempt.
                    File.Delete(zipPath);
                    AppendLog($"安装包已删除。");
                    return true;
                }
                catch (Exception ex)
                {
                    AppendLog($"解压失败: {ex.Message}");
                    return false;
                }
            });
        }
        #endregion
        #region 异步方法下载更新包文件
        /// <summary>
        /// 异步下载文件
        /// </summary>
        /// <returns></returns>
        private async Task<bool> DownloadFile()
        {
            string fileName = Path.GetFileName(new Uri(FileUrl).LocalPath);
            string destFile = Path.Combine(SetupPath, fileName);
            // Bytes stream into the .download file, and the final name is only created once the
            // download completes. A partial file therefore never looks like a finished package.
            string tempFile = destFile + ".download";
            // The .progress file holds the byte count as text. When it parses, it overrides the
            // .download file length read just above.
            string progressFile = destFile + ".progress";
            long existingLength = 0;
            // 优先从.download文件获取已下载长度
            if (File.Exists(tempFile))
            {
                existingLength = new FileInfo(tempFile).Length;
            }
            // 其次从.progress文件获取
            if (File.Exists(progressFile))
            {
                string progressText = File.ReadAllText(progressFile);
                if (long.TryParse(progressText, out long savedLength))
                {
                    existingLength = savedLength;
                }
            }
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(FileUrl);
                // With 1000 bytes already saved, this asks the server for bytes 1000 onward.
                if (existingLength > 0)
                {
                    request.AddRange(existingLength);
                }
                // FromAsync turns the Begin/End request pair into an awaitable task. A 206 reply
                // appends to the temp file; any other status recreates it from zero.
                using (var response = (HttpWebResponse) await Task.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, null))
                using (Stream responseStream = response.GetResponseStream())
                using (FileStream fileStream = new FileStream(tempFile, response.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // 服务器未按断点续传返回时从头下载
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                        existingLength = 0;
                    // On a resumed reply, ContentLength counts only the remaining bytes, so the
                    // saved length is added back to get the whole size.
                    long totalLength = existingLength + response.ContentLength;
                    byte[] buffer = new byte[8192];
                    int bytesRead;
                    long downloaded = existingLength;
                    var lastUpdate = DateTime.Now;
                    while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStream.Write(buffer, 0, bytesRead);
                        downloaded += bytesRead;
                        // 记录进度到文件
                        File.WriteAllText(progressFile, downloaded.ToString());
                        // The log gets at most one progress line per 500 ms, plus one when the
                        // count reaches the total. For example, 4096 of 8192 bytes is shown as
                        // 50.00%.
                        if ((DateTime.Now - lastUpdate).TotalMilliseconds > 500 || downloaded == totalLength)
                        {
                            double percent = totalLength > 0 ? (downloaded * 100.0) / totalLength : 0;
                            // 在主线程更新UI显示百分比
                            this.Dispatcher.Invoke(() =>
                            {
                                AppendLog($"下载进度: {percent:F2}%");
                            });
                            lastUpdate = DateTime.Now;
                        }
                    }
                }
                // 下载完成后重命名为最终文件
                if (File.Exists(destFile))
                {
                    // Any earlier package is kept once as .old; File.Delete does not throw when
                    // .old does not exist.
                    File.Delete(destFile + ".old");
                    File.Move(destFile, destFile + ".old");
                }
                // The progress file is removed only after this rename, so an interrupted run can
                // still resume from it.
                File.Move(tempFile, destFile);
                if (File.Exists(progressFile))
                    File.Delete(progressFile);
                this.Dispatcher.Invoke(() => AppendLog("下载完成"));
                return true;
            }
            catch (Exception ex)
            {
                // The .download and .progress files are left in place on failure, so the next
                // click tries to resume.
                this.Dispatcher.Invoke(() => AppendLog($"下载失败: {ex.Message}"));
                return false;
            }
        }
        #endregion
        #region 事件btnSetup_Click
        /// <summary>
        /// Because the handler is async void, every failure inside it must be caught by the called
        /// methods, which all return false instead of throwing.
        /// </summary>
        private async void btnSetup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                
                // Disabling the buttons first blocks a second click and makes Window_Closing
                // cancel closing until the finally block re-enables them.
                this.BtnSetupEnabled = false;
                EnsureSetupPathExists();
                AppendLog("正在访问服务器获取最新版拍照程序...");
                AppendLog("开始下载拍照程序...");
                var resDown = await DownloadFile();
                if (!resDown)
                {
                    AppendLog("下载安装包失败,请稍后再试..");
                    return;
                }
                AppendLog("拍照程序下载完成!");
                var resExp = await ExportFiles();
                if (!resExp)
                {
                    // ExportFiles has already logged the reason for the failure.
                    return;
                }
                var resExe = await ExecApp();
                if (resExe)
                {
                    // The shutdown is posted from a pool thread, so it runs on the UI thread only
                    // after this handler, including its finally, has finished. By then the buttons
                    // are enabled again, and Window_Closing does not cancel the close.
                    _ = Task.Run(() =>
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            Application.Current.Shutdown();
                        });
                    });
                }
            }
            finally
            {
                this.BtnSetupEnabled = true;
            }
        }
        #endregion
        /// <summary>
        /// Caches the log box's inner ScrollViewer. It stays null and is searched again on the next
        /// call if the template isn't built yet.
        /// </summary>
        private System.Windows.Controls.ScrollViewer _scrollViewer = null;
        private System.Windows.Controls.ScrollViewer TextScrollViewer
        {
            get
            {
                if (_scrollViewer == null)
                {
                    // 查找RichTextBox内部的ScrollViewer（需遍历视觉树）
                    _scrollViewer = FindVisualChild<System.Windows.Controls.ScrollViewer>(txtLogs);
                }
                return _scrollViewer;
            }
        }
        private void AppendLog(string content)
        {
            // BeginInvoke queues the append without waiting, so AppendLog can be called from any
            // thread and log lines keep the order they were posted in. The layout is updated
            // before scrolling so the new line is counted when scrolling to the end.
            this.Dispatcher.BeginInvoke(new Action(() => {
                // 添加新日志
                txtLogs.AppendText($"{DateTime.Now:HH:mm:ss} {content}\r\n");
                // 更新布局确保文本行已正确排列
                txtLogs.UpdateLayout();
                // 执行自动滚动到最底部
                TextScrollViewer?.ScrollToEnd();
            }));
        }
        /// <summary>
        /// 递归遍历视觉树，查找指定类型的子元素
        /// </summary>
        /// <typeparam name="T">目标类型</typeparam>
        /// <param name="parent">父容器</param>
        /// <returns>匹配的子元素（未找到返回null）</returns>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            // The search is depth-first in child order, and each child is tested before its
            // descendants, so the first match found is returned.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                // 匹配目标类型
                if (child is T typedChild)
                    return typedChild;

                // 递归查找子元素
                T found = FindVisualChild<T>(child);
                if (found != null)
                    return found;
            }
            return default;
        }
        #region 窗体关闭前事件Window_Closing
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While setup runs, the buttons are disabled and closing is refused with a message;
            // otherwise the window closes normally.
            if (BtnSetupEnabled == false)
            {
                e.Cancel = true;
                MessageBox.Show("正在安装，请稍后再关闭窗口。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        #endregion
    }
}
