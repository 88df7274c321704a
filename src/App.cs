using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace 图灵点击器
{
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            App app = new();
            app.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 检查运行时兼容性（Win7 必须）
            if (!CheckWin7Compatibility())
            {
                Shutdown();
                return;
            }

            // 注册全局未处理异常处理器，防止静默崩溃
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // 检查是否以最小化模式启动
            bool startMinimized = e.Args.Contains("-minimized");

            var mainWindow = new MainWindow();

            if (startMinimized)
            {
                // 最小化启动：窗口加载后隐藏到托盘
                mainWindow.Loaded += (s, args) =>
                {
                    mainWindow.Hide();
                    mainWindow.ShowInTaskbar = false;
                };
                MainWindow = mainWindow;
                mainWindow.Show();
            }
            else
            {
                // 正常启动：显示窗口
                MainWindow = mainWindow;
                mainWindow.Show();
            }
        }

        /// <summary>
        /// 检查 Windows 运行时兼容性（兼容 Win7/8/10/11）
        /// </summary>
        private bool CheckWin7Compatibility()
        {
            try
            {
                // 检查 .NET Framework 4.7.2
                // Win7 需要通过 Windows Update 或手动安装 .NET 4.7.2
                
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        if (key != null)
                        {
                            var releaseValue = key.GetValue("Release") as int?;
                            if (releaseValue != null && releaseValue < 461808) // 4.7.2 Release key
                            {
                                var result = MessageBox.Show(
                                    "检测到 .NET Framework 版本过低（需要 4.7.2 或更高版本），\n\n程序可能无法正常运行。\n\n是否继续运行？\n\n点击【是】继续运行\n点击【否】打开下载页面",
                                    "组件缺失提示",
                                    MessageBoxButton.YesNo,
                                    MessageBoxImage.Warning);
                                
                                if (result == MessageBoxResult.No)
                                {
                                    // 打开 .NET 4.7.2 下载页面
                                    try
                                    {
                                        System.Diagnostics.Process.Start("https://dotnet.microsoft.com/download/dotnet-framework/net472");
                                    }
                                    catch { }
                                    return false;
                                }
                            }
                        }
                    }
                }
                catch { }

                // 检查 Visual C++ 2015-2022 x86 运行时（用于 OpenCvSharp）
                try
                {
                    bool hasVCRuntime = false;
                    
                    // 检查 vcruntime140.dll 是否存在
                    string sys = Environment.SystemDirectory;
                    string sysWow = sys.Replace("System32", "SysWOW64");
                    
                    if (System.IO.File.Exists(System.IO.Path.Combine(sysWow, "vcruntime140.dll")))
                    {
                        hasVCRuntime = true;
                    }
                    else if (System.IO.File.Exists(System.IO.Path.Combine(sys, "vcruntime140.dll")))
                    {
                        hasVCRuntime = true;
                    }
                    
                    // 如果没有找到，也尝试检查是否在 Win7 上可用的替代 DLL
                    if (!hasVCRuntime && System.IO.File.Exists(System.IO.Path.Combine(sysWow, "ucrtbase.dll")))
                    {
                        hasVCRuntime = true; // 不完美，但至少能让程序继续
                    }

                    if (!hasVCRuntime)
                    {
                        MessageBox.Show(
                            "未检测到 Visual C++ 2015-2022 运行时，\n\n图像识别功能可能无法正常工作。\n\n程序将继续运行，如遇到问题请安装：\nhttps://aka.ms/vs/17/release/vc_redist.x86.exe",
                            "组件提示",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                catch { }

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"兼容性检测失败: {ex.Message}");
                return true; // 出错时继续运行
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            MessageBox.Show(
                $"发生未处理异常: {ex?.Message ?? "未知错误"}\n\n{ex?.StackTrace}",
                "错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(
                $"界面线程异常: {e.Exception.Message}\n\n{e.Exception.StackTrace}",
                "错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            e.Handled = true;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            MessageBox.Show(
                $"后台任务异常: {e.Exception.Message}",
                "错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            e.SetObserved();
        }
    }
}
