/*
 * Maps file paths between absolute form and forms relative to the application's base directory,
 * and provides the Screenshots and Lists folders under that directory. Each folder path is built,
 * created if missing and cached on first request behind a shared lock, then returned from the
 * cache. ToRelativePath strips the base-directory prefix for storage. ToAbsolutePath resolves a
 * stored path by trying several locations in turn, and ToAbsolutePathSafe substitutes a default
 * for its empty result. Failures are reported as an empty string rather than as an exception.
 */
using System;
using System.IO;

namespace 图灵点击器
{
    /// <summary>
    /// 路径辅助类 - 统一处理客户端路径和目录管理
    /// </summary>
    public static class PathHelper
    {
        // 缓存客户端基准目录
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        
        // 缓存特殊目录路径
        private static string? _screenshotsDir;
        /// <summary>
        /// Null until first requested. Once set, a cached path is never rebuilt, so a folder
        /// deleted later is not recreated by these getters.
        /// </summary>
        private static string? _listsDir;
        
        // 线程安全锁
        private static readonly object _lockObj = new object();

        /// <summary>
        /// 获取截图目录路径（自动创建）
        /// </summary>
        public static string GetScreenshotsDirectory()
        {
            // Double-checked locking: the outer test skips the lock after the first call, and the
            // inner test stops two racing threads from both building the path.
            if (_screenshotsDir == null)
            {
                lock (_lockObj)
                {
                    if (_screenshotsDir == null)
                    {
                        string screenshotsDir = Path.Combine(BaseDirectory, "Screenshots");
                        // A failure to create the folder is ignored and the path is still cached
                        // and returned, so callers may get a folder that does not exist.
                        try
                        {
                            if (!Directory.Exists(screenshotsDir))
                                Directory.CreateDirectory(screenshotsDir);
                        }
                        catch
                        {
                        }
                        _screenshotsDir = screenshotsDir;
                    }
                }
            }
            return _screenshotsDir;
        }

        /// <summary>
        /// 获取列表文件夹路径（自动创建）
        /// </summary>
        public static string GetListsDirectory()
        {
            if (_listsDir == null)
            {
                lock (_lockObj)
                {
                    // Uses the same pattern and the same lock object as the screenshots folder.
                    if (_listsDir == null)
                    {
                        string listsDir = Path.Combine(BaseDirectory, "Lists");
                        try
                        {
                            if (!Directory.Exists(listsDir))
                                Directory.CreateDirectory(listsDir);
                        }
                        catch
                        {
                        }
                        _listsDir = listsDir;
                    }
                }
            }
            return _listsDir;
        }

        /// <summary>
        /// 将绝对路径转换为客户端相对路径（用于存储）
        /// </summary>
        /// <param name="absolutePath">绝对路径或相对路径</param>
        /// <returns>如果输入为null或空，返回空字符串</returns>
        public static string ToRelativePath(string absolutePath)
        {
            // Null or empty input gives an empty string, never null.
            if (string.IsNullOrEmpty(absolutePath))
                return string.Empty;

            // Relative input is returned unchanged, a rooted path outside the base directory is
            // returned as given, and any exception gives an empty string.
            try
            {
                // 如果已经是相对路径，直接返回
                if (!Path.IsPathRooted(absolutePath))
                    return absolutePath;

                // 转换为客户端相对路径
                if (absolutePath.StartsWith(BaseDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    // Matches the prefix case-insensitively, cuts it off and trims leading
                    // separators. With base C:\App\, the path C:\App\Screenshots\a.png becomes
                    // Screenshots\a.png.
                    string relative = absolutePath.Substring(BaseDirectory.Length);
                    return relative.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }

                // 特殊处理：如果是在Screenshots目录下的路径
                string screenshotsDir = GetScreenshotsDirectory();
                if (absolutePath.StartsWith(screenshotsDir, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the file name is kept, so any subfolder below Screenshots is dropped
                    // from the stored path.
                    return @"Screenshots\" + Path.GetFileName(absolutePath);
                }

                // 无法转换，返回原始路径
                return absolutePath;
            }
            catch
            {
                // 发生异常时返回空字符串而不是null
                return string.Empty;
            }
        }

        /// <summary>
        /// 将相对路径转换为绝对路径（用于读取文件）
        /// </summary>
        /// <param name="relativePath">相对路径或绝对路径</param>
        /// <returns>如果路径无效或文件不存在，返回空字符串（客户端目录下已有的文件夹，如执行文件的工作目录，也会转换）</returns>
        public static string ToAbsolutePath(string relativePath)
        {
            // Whitespace-only input is rejected as well as null and empty input.
            if (string.IsNullOrWhiteSpace(relativePath))
                return string.Empty;

            try
            {
                // 如果已经是绝对路径，直接验证并返回
                if (Path.IsPathRooted(relativePath))
                {
                    // A rooted path is accepted only if it names an existing file, so an existing
                    // folder is rejected here; a relative path that resolves to a folder is
                    // accepted further down.
                    if (File.Exists(relativePath))
                        return relativePath;

                    System.Diagnostics.Debug.WriteLine($"文件不存在(绝对路径): {relativePath}");
                    return string.Empty;
                }

                // 转换为绝对路径
                string fullPath = Path.Combine(BaseDirectory, relativePath);

                // 验证文件（或文件夹）是否存在
                if (File.Exists(fullPath) || Directory.Exists(fullPath))
                    return fullPath;

                // 如果不在客户端目录下，尝试Screenshots目录
                string screenshotsDir = GetScreenshotsDirectory();
                // After the base directory, the lookups run in this order: Screenshots plus the
                // whole relative path, Screenshots plus the file name, then the base directory
                // plus the file name. For example, old\a.png is tried as Screenshots\old\a.png,
                // then Screenshots\a.png, then a.png in the base directory.
                fullPath = Path.Combine(screenshotsDir, relativePath);
                if (File.Exists(fullPath))
                    return fullPath;

                // 尝试直接使用文件名在Screenshots目录查找
                string fileName = Path.GetFileName(relativePath);
                fullPath = Path.Combine(screenshotsDir, fileName);
                if (File.Exists(fullPath))
                    return fullPath;

                // 最后尝试在客户端根目录下查找
                fullPath = Path.Combine(BaseDirectory, fileName);
                if (File.Exists(fullPath))
                    return fullPath;

                // 调试输出
                System.Diagnostics.Debug.WriteLine($"文件不存在(所有尝试): {relativePath}");
                
                // When no location has the file, the result is an empty string.
                return string.Empty;
            }
            catch (Exception ex)
            {
                // 记录异常但不抛出
                System.Diagnostics.Debug.WriteLine($"路径转换异常: {ex.Message}, 输入: {relativePath}");
                // Exceptions from path building or existence checks are logged and also give an
                // empty string.
                return string.Empty;
            }
        }

        /// <summary>
        /// 安全地将相对路径转换为绝对路径，如果失败返回默认值
        /// </summary>
        public static string? ToAbsolutePathSafe(string relativePath, string defaultValue = "")
        {
            // Every shown branch of ToAbsolutePath returns an empty string rather than null, so
            // defaultValue replaces exactly the not-found and error cases;
            // ToAbsolutePathSafe("missing.png", "x") returns "x".
            string? result = ToAbsolutePath(relativePath);
            return string.IsNullOrEmpty(result) ? defaultValue : result;
        }
    }
}
