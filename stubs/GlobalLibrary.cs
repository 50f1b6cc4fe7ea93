// Stand-in for the maker's Box.GlobalLibrary: logging to the console, registry reads and the file
// system helpers that the metrics library calls. Mono has no ACLs, so the file system helpers
// create and check files but set no permissions.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace Box.GlobalLibrary
{
    /// <summary>
    /// Writes one line to the console for each message.
    /// </summary>
    public static class Logging
    {
        public enum LogLevel
        {
            Debug,
            Info,
            Error
        }

        public static void Log(string message, LogLevel level)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
        }

        public static void LogInfo(string message)
        {
            Log(message, LogLevel.Info);
        }

        public static void LogDebug(string message)
        {
            Log(message, LogLevel.Debug);
        }

        public static void LogError(string message)
        {
            Log(message, LogLevel.Error);
        }

        public static void LogException(Exception exception, string where)
        {
            Log($"{where}: {exception}", LogLevel.Error);
        }

        /// <summary>
        /// Names the method that is the given number of frames above the caller, with its module.
        /// </summary>
        public static string GetModuleAndMethodName(int frames)
        {
            var method = new StackFrame(frames + 1).GetMethod();
            return method == null ? "unknown" : $"{method.Module.Name} {method.DeclaringType?.Name}.{method.Name}";
        }
    }

    public class RegistryUtilities
    {
        /// <summary>
        /// Mono's registry can miss a value when several threads open the same key at once.
        /// </summary>
        private static readonly object registryLock = new object();

        /// <summary>
        /// Reads a value given as hive, view, key path and value name. False when the key or the
        /// value is absent.
        /// </summary>
        public bool GetValue(Tuple<RegistryHive, RegistryView, string, string> location, out string value)
        {
            lock (registryLock)
            {
                using (var baseKey = RegistryKey.OpenBaseKey(location.Item1, location.Item2))
                using (var key = baseKey.OpenSubKey(location.Item3))
                {
                    value = key?.GetValue(location.Item4)?.ToString();
                    return value != null;
                }
            }
        }
    }

    public static class FileSystemUtils
    {
        public static void CreateFolderWithInheritPermissions(string folder, WellKnownSidType scope, FileSystemRights rights)
        {
            Directory.CreateDirectory(folder);
        }

        public static void AddPermissionsToFile(string file, WellKnownSidType scope, FileSystemRights rights)
        {
            if (!File.Exists(file))
            {
                throw new FileNotFoundException("Cannot set permissions on a missing file.", file);
            }
        }
    }
}
