/*
 * Opens Windows registry keys under a chosen hive and hands each one to a callback. All the hive-
 * and mode-specific overloads end in AccessRegistryNode. That method picks the root key, opens the
 * subkey read-only or writable, and runs the supplied action on it. When no key is available it
 * runs the optional not-found action instead. The key passed to the action is disposed as soon as
 * the action returns, so the action must not keep it. CombinePath builds the backslash-separated
 * subkey paths for these calls.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace Calmezo.Connector
{
    public abstract class RegistryHelper
    {
        /// <summary>
        /// The Run key, whose values Windows starts at logon for the current user or for the
        /// machine, depending on the hive it is opened under.
        /// </summary>
        public const string RegistryPathRun = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        public static void AccessCurrentUserNode(string path, Action<RegistryKey> registryNodeAction)
        {
            AccessCurrentUserNode(path, registryNodeAction, null);
        }

        public static void AccessCurrentUserNode(string path, Action<RegistryKey> registryNodeAction, Action registryNodeNotFoundAction)
        {
            AccessRegistryNodeForRead(RegistryHive.CurrentUser, path, registryNodeAction, registryNodeNotFoundAction);
        }

        public static void AccessCurrentUserNodeForWrite(string path, Action<RegistryKey> registryNodeAction)
        {
            AccessCurrentUserNodeForWrite(path, registryNodeAction, null);
        }

        public static void AccessCurrentUserNodeForWrite(string path, Action<RegistryKey> registryNodeAction, Action registryNodeNotFoundAction)
        {
            AccessRegistryNodeForWrite(RegistryHive.CurrentUser, path, registryNodeAction, registryNodeNotFoundAction);
        }

        public static void AccessLocalMachineNode(string path, Action<RegistryKey> registryNodeAction)
        {
            AccessLocalMachineNode(path, registryNodeAction, null);
        }

        public static void AccessLocalMachineNode(string path, Action<RegistryKey> registryNodeAction, Action registryNodeNotFoundAction)
        {
            AccessRegistryNodeForRead(RegistryHive.LocalMachine, path, registryNodeAction, registryNodeNotFoundAction);
        }

        public static void AccessRegistryNode(RegistryHive hive, string path, bool writable,
            Action<RegistryKey> registryNodeAction)
        {
            AccessRegistryNode(hive, path, writable, registryNodeAction, null);
        }

        public static void AccessRegistryNode(RegistryHive hive, string path, bool writable, Action<RegistryKey> registryNodeAction,
            Action registryNodeNotFoundAction)
        {
            // Checked first, so a null action fails even when the key does not exist.
            if (registryNodeAction == null) { throw new ArgumentNullException("registryNodeAction"); }
            // A missing not-found callback becomes a no-op, so the later branches can call it
            // without null checks.
            var registryNodeNotFoundActionOrNoop = registryNodeNotFoundAction ?? (() => { });

            var root = GetRegistryHiveRoot(hive);
            // GetRegistryHiveRoot returns null for hive values it does not map, and that case is
            // handled like a missing key.
            if (root == null) { registryNodeNotFoundActionOrNoop(); return; }

            RegistryKey node = null;
            try
            {
                node = root.OpenSubKey(path, writable);
                // For write access a missing key is created first. The handle returned by
                // CreateSubKey is disposed at once and the key is reopened with the writable flag;
                // read access never creates keys.
                if (node == null && writable)
                {
                    root.CreateSubKey(path)?.Dispose();
                    node = root.OpenSubKey(path, writable);
                }
                if (node != null)
                {
                    registryNodeAction(node);
                }
                else
                {
                    registryNodeNotFoundActionOrNoop();
                }
            }
            finally
            {
                // Disposes the key even when the action throws, so the exception propagates
                // without leaving the handle open.
                if (node != null) { node.Dispose(); }
            }
        }

        public static void AccessRegistryNodeForRead(RegistryHive hive, string path, Action<RegistryKey> registryNodeAction)
        {
            AccessRegistryNodeForRead(hive, path, registryNodeAction, null);
        }

        public static void AccessRegistryNodeForRead(RegistryHive hive, string path, Action<RegistryKey> registryNodeAction,
            Action registryNodeNotFoundAction)
        {
            AccessRegistryNode(hive, path, false, registryNodeAction, registryNodeNotFoundAction);
        }

        public static void AccessRegistryNodeForWrite(RegistryHive hive, string path, Action<RegistryKey> registryNodeAction)
        {
            AccessRegistryNodeForWrite(hive, path, registryNodeAction, null);
        }

        public static void AccessRegistryNodeForWrite(RegistryHive hive, string path, Action<RegistryKey> registryNodeAction,
            Action registryNodeNotFoundAction)
        {
            AccessRegistryNode(hive, path, true, registryNodeAction, registryNodeNotFoundAction);
        }

        public static string CombinePath(params string[] paths)
        {
            // A null or empty array returns null, whereas segments that are all empty or made only
            // of backslashes give an empty string.
            if (paths == null || paths.Length < 1) { return null; }
            var result = new StringBuilder();
            foreach (var path in paths)
            {
                if (string.IsNullOrEmpty(path)) { continue; }
                var pathReduced = path;
                // Each segment loses all leading and trailing backslashes before being joined with
                // exactly one, so \SOFTWARE\ and App\ combine to SOFTWARE\App; inner backslashes
                // stay.
                while (pathReduced.StartsWith("\\")) { pathReduced = pathReduced.Substring(1); }
                while (pathReduced.EndsWith("\\")) { pathReduced = pathReduced.Substring(0, pathReduced.Length - 1); }
                if (string.IsNullOrEmpty(pathReduced)) { continue; }
                if (result.Length > 0)
                {
                    result.Append("\\");
                }
                result.Append(pathReduced);
            }
            return result.ToString();
        }

        public static RegistryKey GetRegistryHiveRoot(RegistryHive hive)
        {
            // Maps each listed hive to the matching static root key in Registry; any other enum
            // value returns null.
            if (hive == RegistryHive.ClassesRoot)
            {
                return Registry.ClassesRoot;
            }
            else if (hive == RegistryHive.CurrentConfig)
            {
                return Registry.CurrentConfig;
            }
            else if (hive == RegistryHive.CurrentUser)
            {
                return Registry.CurrentUser;
            }
            else if (hive == RegistryHive.LocalMachine)
            {
                return Registry.LocalMachine;
            }
            else if (hive == RegistryHive.PerformanceData)
            {
                return Registry.PerformanceData;
            }
            else if (hive == RegistryHive.Users)
            {
                return Registry.Users;
            }
            else
            {
                return null;
            }
        }
    }
}
