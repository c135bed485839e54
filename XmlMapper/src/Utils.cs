/*
 * Shared helpers: delegate types for running queries, warnings and column checks, with no-op
 * defaults. Also name and path joining, MD5 hex hashing, stream reading and debug logging. Strings
 * are truncated to a UTF-8 byte limit. BuildSet lets recursive clone calls share one visited set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using XmlMapper.Generator;
using XmlMapper.Dto;
using XmlMapper.Model;

namespace XmlMapper {
    public static class Utils {
        public delegate bool CheckExistingColumnFunction(Table tableToOperate, string columnName);
        /// <summary>
        /// Callback that runs a generated query with its name/column/value parameters for a table
        /// and returns the result.
        /// </summary>
        public delegate object ExecuteFunctionType(string query, IEnumerable<Tuple<string, ColumnRule, object>> valueTriples, Table tableToOperate, bool select = false, bool multiple = false);
        public delegate Tuple<string, object> WarningFunction(WarningType type, Table tableToOperate, IRule<object> rule, string prefix, IEnumerable<Tuple<ColumnRule, object>> keyValues);

        /// <summary>
        /// 10 × 1024 × 1024 bytes.
        /// </summary>
        public const int BigFile = 10485760; //10 MB


        /// <summary>
        /// Default check that treats every column as existing.
        /// </summary>
        public static bool NopCheckExistingColumnFunction(Table tableToOperate, string columnName) {
            return true;
        }
        
        /// <summary>
        /// Default warning handler that produces no value.
        /// </summary>
        public static Tuple<string, object> NopWarningFunction(WarningType type, Table tableToOperate, IRule<object> rule, string prefix, IEnumerable<Tuple<ColumnRule, object>> keyValues) {
            return null;
        }

        /// <summary>
        /// Formats like string.Format, with the string as the format.
        /// </summary>
        public static string FormatWith(this string format, params object[] args) {
            return string.Format(format, args);
        }

        public static string MergeNames(params string[] names) {
            return Merge("_", names);
        }

        public static string MergeSimple(params string[] names) {
            return Merge("", names);
        }

        /// <summary>
        /// Skips null and whitespace-only names and puts the separator only between the names kept.
        /// MergeNames("a", null, " ", "b") gives "a_b", and if every name is skipped the result is
        /// an empty string.
        /// </summary>
        public static string Merge(string separator, params string[] names) {
            StringBuilder builder = new StringBuilder();
            bool first = true;
            foreach (string name in names) {
                if (name != null && !string.IsNullOrWhiteSpace(name)) {
                    if (first) {
                        first = false;
                    } else {
                        builder.Append(separator);
                    }
                    builder.Append(name);
                } 
            }
            return builder.ToString();
        }

        public static string CalculateMd5Hash(string input) {
            return CalculateMd5Hash(Encoding.UTF8.GetBytes(input));
        }

        /// <summary>
        /// Returns the 16-byte hash as 32 uppercase hex digits.
        /// </summary>
        public static string CalculateMd5Hash(byte[] inputBytes) {
            MD5 md5 = MD5.Create();
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++) {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Puts the suffix before the extension and drops any directory, so "dir/data.xml" with
        /// "_1" gives "data_1.xml"; AppendPathSuffix adds the directory back.
        /// </summary>
        public static string AppendFileSuffix(string name, string suffix) {
            return Path.GetFileNameWithoutExtension(name) + suffix + Path.GetExtension(name);
        }

        public static string AppendPathSuffix(string name, string suffix) {
            return Path.Combine(Path.GetDirectoryName(name), AppendFileSuffix(name, suffix));
        }

        /// <summary>
        /// Copies from the stream's current position to the end in 16 KiB chunks, stopping when
        /// Read returns 0.
        /// </summary>
        public static byte[] ReadStream(Stream input) {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream()) {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        public static byte[] EncodeUtf8(string aString) {
            return Encoding.UTF8.GetBytes(aString);
        }

        public static readonly Encoding CurrentEncoding = Encoding.UTF8;
        /// <summary>
        /// 3 bytes in UTF-8.
        /// </summary>
        public static readonly int TripleDotsSize = CurrentEncoding.GetByteCount("...");
        /// <summary>
        /// Limits below this get no dots appended.
        /// </summary>
        public const int MinTruncTripleDotsSize = 9;

        /// <summary>
        /// Returns the given set, or a new one when it is null; callers use the returned set.
        /// </summary>
        public static ISet<IRule<object>> BuildSet(ISet<IRule<object>> set = null) {
            return set ?? new HashSet<IRule<object>>();
        }

        public static string AssemblyDirectory
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Uses the object's type name, or "NULL" for a null object; nothing is logged when running
        /// as a service.
        /// </summary>
        public static void DebugLog(object anObject, string message, bool runningAsService = false) {
            if (!runningAsService) { 
                DebugLog(anObject == null ? null : anObject.GetType(), message, runningAsService);
            }
        }

        public static void DebugLog(Type aType, string message, bool runningAsService = false) {
            if (!runningAsService) { 
                string file = aType == null ? "NULL" : aType.Name;
                // Each entry goes to the console and is appended to trace.log in the application
                // base directory.
                string logString = string.Format("[DEBUG][{0}][{1}]:\r\n{2}", file, DateTime.Now, message);
                Console.WriteLine(logString);
                File.AppendAllText(Path.Combine(AssemblyDirectory, "trace.log"), logString);
            }
        }
        
        /// <summary>
        /// Bounds the UTF-8 byte size, not the char count, and returns null or fitting input
        /// unchanged. From a limit of 9 up, room is kept for "...", so limit 10 on "abcdefghijkl"
        /// gives "abcdefg...", which is 10 bytes. Below 9 there are no dots, and limit 5 gives
        /// "abcde".
        /// </summary>
        public static string TruncateString(string input, int maxLength) {
            if (input == null || CurrentEncoding.GetByteCount(input) <= maxLength) {
                return input;
            }

            bool appendTripleDots = maxLength >= MinTruncTripleDotsSize;
            int maxLengthAdjust = (appendTripleDots) ? maxLength - TripleDotsSize : maxLength;

            StringBuilder builder = new StringBuilder();
            int sizeSum = 0;
            char[] inputChar = new char[1];
            for (int i = 0, l = input.Length; i < l; i++)
            {
                inputChar[0] = input[i];
                // Bytes are summed one char at a time, stopping before the first char that would
                // pass the limit.
                sizeSum += CurrentEncoding.GetByteCount(inputChar);
                if (sizeSum > maxLengthAdjust)
                {
                    // A cut between the two halves of a surrogate pair drops the high one too.
                    if (builder.Length > 0 && char.IsHighSurrogate(builder[builder.Length - 1]))
                        builder.Length--;
                    break;
                }
                builder.Append(input[i]);
            }
            
            if (appendTripleDots) {
                builder.Append("...");
            }
            return builder.ToString();
        }
    }
}
