using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Common
{
    /// <summary>
    /// Version encoding and the result types shared by the updater classes. A version is one byte
    /// per field, major.minor.patch.build, and is written as text with a "v" prefix, e.g.
    /// 0x01020107 is "v1.2.1.7".
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Marks a version that is not known. It is 0, so it never counts as newer than a real
        /// version.
        /// </summary>
        public const ulong INVALID_VERSION = 0;

        private static readonly Regex versionPattern = new Regex(@"v(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})");

        /// <summary>
        /// Finds the first "v" version inside the text; a text without one gives INVALID_VERSION.
        /// </summary>
        public static ulong VersionFromString(string text)
        {
            Match match = text == null ? Match.Empty : versionPattern.Match(text);
            if (!match.Success)
            {
                return INVALID_VERSION;
            }
            ulong version = 0;
            for (int i = 1; i <= 4; i++)
            {
                ulong field = ulong.Parse(match.Groups[i].Value);
                if (field > 0xFF)
                {
                    return INVALID_VERSION;
                }
                version = (version << 8) | field;
            }
            return version;
        }

        /// <summary>
        /// Gives the "v" text of a version, or null for INVALID_VERSION.
        /// </summary>
        public static string VersionToString(ulong version)
        {
            if (version == INVALID_VERSION)
            {
                return null;
            }
            return String.Format("v{0}.{1}.{2}.{3}", (version >> 24) & 0xFF, (version >> 16) & 0xFF, (version >> 8) & 0xFF, version & 0xFF);
        }

        /// <summary>
        /// Gives the element nearest to value; on a tie the one listed first.
        /// </summary>
        public static UInt32 FindClosestElement(List<UInt32> elements, UInt32 value)
        {
            return elements.OrderBy(element => Math.Abs((long)element - value)).First();
        }

        public class Result
        {
            public bool Success { get; protected set; }
            public string Error { get; protected set; } = "";

            /// <summary>
            /// The error with a tab before each line, for printing under a heading line.
            /// </summary>
            public string TabbedError
            {
                get { return "\t" + Error.Replace("\n", "\n\t"); }
            }

            public static Result Ok()
            {
                return new Result { Success = true };
            }

            public static Result Fail(string error)
            {
                return new Result { Error = error };
            }
        }

        public class Result<T> : Result
        {
            public T Data { get; private set; }

            public static Result<T> Ok(T data)
            {
                return new Result<T> { Success = true, Data = data };
            }

            public static new Result<T> Fail(string error)
            {
                return new Result<T> { Error = error };
            }
        }
    }
}
