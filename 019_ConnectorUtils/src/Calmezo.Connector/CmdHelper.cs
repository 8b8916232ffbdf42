/*
 * Reads and edits command-line argument arrays, where a flag is a standalone token and a value is
 * the token right after its key. Matching is case-insensitive under the invariant culture through
 * InvariantlyEquals. The editing methods build their result with private iterator methods and
 * force it with ToArray, so each call returns a new array and leaves the input untouched. The
 * overloads without an array read the process arguments after skipping the first entry, which is
 * the program name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calmezo.Connector.Linq;

namespace Calmezo.Connector
{
    public static class CmdHelper
    {
        public static bool HasFlag(string flag)
        {
            var commandLineArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
            return HasFlag(commandLineArgs, flag);
        }

        public static bool HasFlag(string[] cmdArgs, string flag)
        {
            // A null, empty or whitespace flag never matches.
            if (flag.IsEmptyOrWhitespace()) { return false; }
            return cmdArgs.ExceptNulls().Where(arg => arg.InvariantlyEquals(flag)).Any();
        }

        public static string[] RemoveFlag(string[] cmdArgs, string flag)
        {
            return RemoveFlagCore(cmdArgs, flag).ToArray();
        }

        public static string[] AddFlag(string[] cmdArgs, string flag)
        {
            return AddFlagCore(cmdArgs, flag).ToArray();
        }

        public static string GetValue(string key)
        {
            var commandLineArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
            return GetValue(commandLineArgs, key);
        }

        public static string GetValue(string[] cmdArgs, string key)
        {
            if (key.IsEmptyOrWhitespace()) { return null; }
            if (Check.IsNull(cmdArgs)) { return null; }
            // Stops one short of the end because a key in the last slot has no value after it; for
            // ["-port", "80"] and key "-port" the result is "80", while ["80", "-port"] gives
            // null.
            for (var c = 0; c < cmdArgs.Length - 1; c++)
            {
                var arg = cmdArgs[c];
                if (arg.IsEmptyOrWhitespace()) continue;
                if (arg.InvariantlyEquals(key)) return cmdArgs[c + 1];
            }
            return null;
        }

        public static string[] ReplaceOrAddValue(string[] cmdArgs, string key, string value)
        {
            if (key.IsEmptyOrWhitespace()) { throw new ArgumentException("Key must be specified.", key); }
            // A null array is treated as empty, so the result is just the key followed by the
            // value.
            var args = cmdArgs ?? new string[] { };
            return ReplaceOrAddValueCore(args, key, value).ToArray();
        }

        public static string[] RemoveValue(string[] cmdArgs, string key)
        {
            if (key.IsEmptyOrWhitespace()) { return cmdArgs; }
            if (Check.IsNull(cmdArgs) || cmdArgs.Length < 1) { return cmdArgs; }
            return RemoveValueCore(cmdArgs, key).ToArray();
        }

        public static string ToString(string[] cmdArgs)
        {
            // Wraps each argument in double quotes and joins them with spaces; quotes inside an
            // argument are left as they are.
            return string.Join(" ", cmdArgs.Select(s => "\"" + s + "\""));
        }

        private static IEnumerable<string> ReplaceOrAddValueCore(string[] cmdArgs, string key, string value)
        {
            // Only the first occurrence of the key is replaced and later ones pass through;
            // ["-a","1","-b","2"] with key "-b" and value "3" gives ["-a","1","-b","3"]. The
            // increment skips the old value, and if the key was last it just ends the loop.
            var wasReplaced = false;
            for (int i = 0; i < cmdArgs.Length; i++)
            {
                var arg = cmdArgs[i];
                yield return arg;
                if (wasReplaced) { continue; }
                if (arg.InvariantlyEquals(key))
                {
                    yield return value;
                    wasReplaced = true;
                    i++;
                    continue;
                }
            }
            if (!wasReplaced)
            {
                yield return key;
                yield return value;
            }
        }

        private static IEnumerable<string> RemoveFlagCore(string[] cmdArgs, string flag)
        {
            foreach (var arg in cmdArgs.ExceptNulls())
            {
                if (arg.InvariantlyEquals(flag)) { continue; }
                yield return arg;
            }
        }

        private static IEnumerable<string> AddFlagCore(string[] cmdArgs, string flag)
        {
            foreach (var arg in cmdArgs.ExceptNulls())
            {
                yield return arg;
            }
            yield return flag;
        }

        private static IEnumerable<string> RemoveValueCore(string[] cmdArgs, string key)
        {
            for (int i = 0; i < cmdArgs.Length; i++)
            {
                var arg = cmdArgs[i];
                if (arg.InvariantlyEquals(key))
                {
                    // Every occurrence of the key is removed together with the token after it,
                    // whatever that token is.
                    i++;
                    continue;
                }
                yield return arg;
            }
        }
    }
}
