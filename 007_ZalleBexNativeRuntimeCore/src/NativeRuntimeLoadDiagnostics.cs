/*
 * Turns a failed native library load into a readable multi-line report. The report gives the
 * requested name and full path, and the Win32 error code in decimal and hex with its system text.
 * It then shows whether the file exists and its size and time, process and OS bitness, where each
 * common C/C++ runtime DLL was found, and a hint chosen by error code. Each path, file and message
 * probe catches its own exceptions and writes a fallback line instead. CreateLoadLibraryException
 * wraps the same text in a Win32Exception that carries the original code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalleBex.Native.RuntimeCore
{
    public static class NativeRuntimeLoadDiagnostics
    {
        /// <summary>
        /// Probed in this order in every report; the list is fixed and is not taken from the
        /// failing DLL's actual imports.
        /// </summary>
        private static readonly string[] CommonRuntimeDependencies = new[]
        {
            "MSVCP140.dll",
            "VCRUNTIME140.dll",
            "VCRUNTIME140_1.dll",
            "api-ms-win-crt-runtime-l1-1-0.dll",
            "api-ms-win-crt-heap-l1-1-0.dll",
            "api-ms-win-crt-string-l1-1-0.dll",
            "api-ms-win-crt-stdio-l1-1-0.dll"
        };

        /// <summary>
        /// NativeErrorCode stays the raw code, while Message is the full diagnostic text instead of
        /// the system's short description.
        /// </summary>
        public static Win32Exception CreateLoadLibraryException(string libraryName, string libraryPath, int nativeErrorCode)
        {
            return new Win32Exception(
                nativeErrorCode,
                BuildLoadLibraryFailureMessage(libraryName, libraryPath, nativeErrorCode));
        }

        public static string BuildLoadLibraryFailureMessage(string libraryName, string libraryPath, int nativeErrorCode)
        {
            var fullPath = SafeFullPath(libraryPath);
            var builder = new StringBuilder();
            builder.Append("加载 ")
                .Append(string.IsNullOrWhiteSpace(libraryName) ? "native runtime DLL" : libraryName)
                .Append(" 失败: ")
                .AppendLine(fullPath);
            builder.Append("Win32错误码: ")
                .Append(nativeErrorCode.ToString(CultureInfo.InvariantCulture))
                .Append(" (0x")
                .Append(nativeErrorCode.ToString("X8", CultureInfo.InvariantCulture))
                .AppendLine(")");
            builder.AppendLine("系统错误: " + ResolveSystemMessage(nativeErrorCode));

            AppendFileProbe(builder, fullPath);
            builder.AppendLine("进程架构: " + (Environment.Is64BitProcess ? "x64" : "x86"));
            builder.AppendLine("系统架构: " + (Environment.Is64BitOperatingSystem ? "x64" : "x86"));
            AppendDependencyProbe(builder, fullPath);
            builder.AppendLine("诊断建议: " + BuildDiagnosisHint(nativeErrorCode));
            // TrimEnd removes the newline left by the final AppendLine.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Falls back to the input unchanged when GetFullPath throws, for example on an empty or
        /// malformed path, so the report still shows what was requested.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            try
            {
                return Path.GetFullPath(path ?? string.Empty);
            }
            catch
            {
                return path ?? string.Empty;
            }
        }

        private static string ResolveSystemMessage(int nativeErrorCode)
        {
            try
            {
                // Win32Exception(int) looks up the system message for the code; the catch supplies
                // fixed text if that lookup itself fails.
                return new Win32Exception(nativeErrorCode).Message;
            }
            catch
            {
                return "无法解析系统错误文本。";
            }
        }

        private static void AppendFileProbe(StringBuilder builder, string fullPath)
        {
            try
            {
                // A missing file is reported and returns early, which skips the size and timestamp
                // lines; the timestamp uses the round-trip format "O".
                if (!File.Exists(fullPath))
                {
                    builder.AppendLine("文件存在: 否");
                    return;
                }

                var fileInfo = new FileInfo(fullPath);
                builder.AppendLine("文件存在: 是");
                builder.AppendLine("文件大小: " + fileInfo.Length.ToString(CultureInfo.InvariantCulture) + " bytes");
                builder.AppendLine("文件修改时间UTC: " + fileInfo.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                builder.AppendLine("文件检查失败: " + ex.Message);
            }
        }

        private static void AppendDependencyProbe(StringBuilder builder, string fullPath)
        {
            builder.AppendLine("常见依赖检查:");
            var searchDirectories = BuildDependencySearchDirectories(fullPath);
            foreach (var dependency in CommonRuntimeDependencies)
            {
                var found = FindFirstExistingDependency(dependency, searchDirectories);
                builder.Append("- ")
                    .Append(dependency)
                    .Append(": ")
                    .AppendLine(string.IsNullOrWhiteSpace(found) ? "未找到" : found);
            }
        }

        /// <summary>
        /// Search order is the DLL's own folder, the system directory, WINDIR\System32, and
        /// SysWOW64 only for a 32-bit process on 64-bit Windows, where that folder holds the 32-bit
        /// system DLLs.
        /// </summary>
        private static List<string> BuildDependencySearchDirectories(string fullPath)
        {
            var directories = new List<string>();
            AddDirectory(directories, Path.GetDirectoryName(fullPath));
            AddDirectory(directories, Environment.SystemDirectory);

            var windowsDirectory = Environment.GetEnvironmentVariable("WINDIR");
            if (!string.IsNullOrWhiteSpace(windowsDirectory))
            {
                AddDirectory(directories, Path.Combine(windowsDirectory, "System32"));
                if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
                {
                    AddDirectory(directories, Path.Combine(windowsDirectory, "SysWOW64"));
                }
            }

            return directories;
        }

        /// <summary>
        /// Skips blank entries and entries already present ignoring case, so a WINDIR\System32 path
        /// equal to Environment.SystemDirectory is searched once.
        /// </summary>
        private static void AddDirectory(List<string> directories, string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            foreach (var existing in directories)
            {
                if (string.Equals(existing, directory, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            directories.Add(directory);
        }

        /// <summary>
        /// Returns the path in the first directory that has the file, or an empty string, which the
        /// report prints as not found; a directory that makes Path.Combine throw is skipped.
        /// </summary>
        private static string FindFirstExistingDependency(string dependency, IEnumerable<string> directories)
        {
            foreach (var directory in directories)
            {
                try
                {
                    var candidate = Path.Combine(directory, dependency);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                    // Continue probing remaining directories.
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gives tailored advice for a few Win32 error codes, with two codes sharing one hint; any
        /// other code gets generic advice to check the code, message, dependency list and security
        /// logs.
        /// </summary>
        private static string BuildDiagnosisHint(int nativeErrorCode)
        {
            switch (nativeErrorCode)
            {
                case 2:
                    return "目标 DLL 文件不存在或路径不可访问。请删除本地鸣叶月游戏助手缓存后重新启动软件，让安装缓存重新生成。";
                case 5:
                    return "Windows 拒绝加载 DLL。优先检查杀毒软件、受控文件夹访问、文件权限或企业安全策略。";
                case 126:
                    return "Windows 找不到目标 DLL 或它依赖的 DLL。优先安装/修复 Microsoft Visual C++ Redistributable x64，并检查安全软件是否隔离 RuntimeKit 文件。";
                case 193:
                case 216:
                    return "DLL 架构不匹配或文件已损坏。确认产品包、Host 和 RuntimeKit 都是 x64，并删除本地缓存后重试。";
                case 577:
                    return "系统签名或安全策略阻止加载 DLL。检查 Windows Defender、Smart App Control、企业策略或第三方杀毒隔离记录。";
                case 1114:
                    return "DLL 初始化失败。常见原因是依赖库损坏、安全软件拦截或系统组件异常。";
                default:
                    return "请根据 Win32 错误码、系统错误文本、依赖检查和安全软件记录继续定位。";
            }
        }
    }
}
