/*
 * Stand-in for the maker's common library (namespace lorrevia.com.Bridge.Common), which cannot be
 * had here: only the members the DNS recovery library calls, each doing its work with .NET alone.
 * It goes once the real library is referenced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace lorrevia.com.Bridge.Common
{
    /// <summary>
    /// GUID
    /// </summary>
    public static class GUID
    {
        /// <summary>
        /// 新しいGUIDを文字列で取得
        /// </summary>
        public static string GetGUID()
        {
            return Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// 名前付きMutexで待ち合わせ（Disposeまで保持）
    /// </summary>
    public class WaitMutex : IDisposable
    {
        private Mutex m_Mutex;

        /// <summary>
        /// 本体
        /// </summary>
        /// <param name="inName">Mutex名</param>
        public WaitMutex(string inName)
        {
            m_Mutex = new Mutex(false, inName);

            m_Mutex.WaitOne();
        }

        /// <summary>
        /// Mutexを解放
        /// </summary>
        public void Dispose()
        {
            m_Mutex.ReleaseMutex();

            m_Mutex.Dispose();
        }
    }

    /// <summary>
    /// プロセス制御
    /// </summary>
    public static class ProcessControl
    {
        /// <summary>
        /// プロセスを起動して終了を待つ
        /// </summary>
        public static Process CreateProcessWithWait(string inFileName, string inArguments)
        {
            Process aProcess = Process.Start(inFileName, inArguments);

            aProcess.WaitForExit();

            return aProcess;
        }
    }

    /// <summary>
    /// 値のチェック
    /// </summary>
    public static class CheckMethod
    {
        /// <summary>
        /// IPアドレスの検証モード
        /// </summary>
        public enum CheckFQDNTypeCode
        {
            /// <summary>
            /// すべてのIPv4アドレス
            /// </summary>
            All,

            /// <summary>
            /// リモートから接続できるIPv4アドレスのみ
            /// </summary>
            Remote
        }

        /// <summary>
        /// 正規表現に一致するか？
        /// </summary>
        public static bool RegularExpression(string inValue, string inPattern, bool inIgnoreCase)
        {
            return Regex.IsMatch(inValue, inPattern, inIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        /// <summary>
        /// 検証モードに合うIPv4アドレスを順に取得
        /// </summary>
        public static string[] SelectIPv4Addresses(IPAddress[] inIPAddresses, CheckFQDNTypeCode inCheckFQDNType)
        {
            List<string> aIPv4Addresses = new List<string>();

            foreach (IPAddress aIPAddress in inIPAddresses)
            {
                if (aIPAddress.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                // No remote host answers on this network (0/8), loopback (127/8), multicast
                // (224/4) or the reserved and broadcast addresses above it.
                byte aFirstByte = aIPAddress.GetAddressBytes()[0];

                if (inCheckFQDNType == CheckFQDNTypeCode.Remote && (aFirstByte == 0 || aFirstByte == 127 || aFirstByte >= 224))
                {
                    continue;
                }

                aIPv4Addresses.Add(aIPAddress.ToString());
            }

            return aIPv4Addresses.ToArray();
        }
    }

    /// <summary>
    /// 利用者向けの例外
    /// </summary>
    public class UserException : Exception
    {
        /// <summary>
        /// 本体
        /// </summary>
        public UserException(string inMessage)
            : base(inMessage)
        {
        }

        /// <summary>
        /// 例外と内部例外のメッセージを取得
        /// </summary>
        public static string GetExceptionMessage(Exception inException)
        {
            List<string> aMessages = new List<string>();

            for (Exception aException = inException; aException != null; aException = aException.InnerException)
            {
                aMessages.Add(aException.GetType().Name + ": " + aException.Message);
            }

            return string.Join(" / ", aMessages);
        }
    }

    /// <summary>
    /// UTC日時
    /// </summary>
    public class UTCDateTime
    {
        private DateTime m_UTCDateTime;

        private UTCDateTime(DateTime inUTCDateTime)
        {
            m_UTCDateTime = inUTCDateTime;
        }

        /// <summary>
        /// 現在日時
        /// </summary>
        public static UTCDateTime NowDateTime
        {
            get
            {
                return new UTCDateTime(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// 記録用のローカル日時
        /// </summary>
        public string SaveLocalDateTime
        {
            get
            {
                return m_UTCDateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// ファイル名用のローカル日付
        /// </summary>
        public string SaveDate
        {
            get
            {
                return m_UTCDateTime.ToLocalTime().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// CSVの1レコード
    /// </summary>
    public class CSV
    {
        private string[] m_Fields;

        /// <summary>
        /// 本体
        /// </summary>
        /// <param name="inFieldCount">項目数</param>
        public CSV(int inFieldCount)
        {
            m_Fields = new string[inFieldCount];
        }

        /// <summary>
        /// 項目
        /// </summary>
        public string this[int inIndex]
        {
            set
            {
                m_Fields[inIndex] = value;
            }
        }

        /// <summary>
        /// ファイルに書く1行（改行付き）
        /// </summary>
        public string Plain
        {
            get
            {
                string[] aFields = new string[m_Fields.Length];

                for (int aIndex = 0; aIndex < m_Fields.Length; aIndex++)
                {
                    string aField = m_Fields[aIndex] ?? string.Empty;

                    // A field holding a comma, a quote or a line break is quoted, its quotes doubled.
                    if (aField.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
                    {
                        aField = "\"" + aField.Replace("\"", "\"\"") + "\"";
                    }

                    aFields[aIndex] = aField;
                }

                return string.Join(",", aFields) + Environment.NewLine;
            }
        }
    }

    /// <summary>
    /// テキストファイルの書き込み
    /// </summary>
    public class TextWriter : IDisposable
    {
        private StreamWriter m_StreamWriter;

        /// <summary>
        /// 本体
        /// </summary>
        public TextWriter(string inFilePath, FileShare inFileShare, FileMode inFileMode, Encoding inEncoding)
        {
            m_StreamWriter = new StreamWriter(new FileStream(inFilePath, inFileMode, FileAccess.Write, inFileShare), inEncoding);
        }

        /// <summary>
        /// 文字列を書き込む
        /// </summary>
        public void Write(string inText)
        {
            m_StreamWriter.Write(inText);
        }

        /// <summary>
        /// ファイルを閉じる
        /// </summary>
        public void Dispose()
        {
            m_StreamWriter.Dispose();
        }
    }

    /// <summary>
    /// INIファイル（key=valueの行）
    /// </summary>
    public class INIFile
    {
        private Dictionary<string, INIEntry> m_Entries;

        /// <summary>
        /// 本体
        /// </summary>
        /// <param name="inFolderPath">フォルダ</param>
        /// <param name="inFileName">ファイル名</param>
        /// <param name="inMustExist">ファイルが無い場合は例外</param>
        /// <param name="inCaseSensitive">キーの大文字小文字を区別</param>
        public INIFile(string inFolderPath, string inFileName, bool inMustExist, bool inCaseSensitive)
        {
            string aFilePath = Path.Combine(inFolderPath, inFileName);

            m_Entries = new Dictionary<string, INIEntry>(inCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

            if (!inMustExist && !File.Exists(aFilePath))
            {
                return;
            }

            foreach (string aLine in File.ReadAllLines(aFilePath))
            {
                string aText = aLine.Trim();

                int aIndex = aText.IndexOf('=');

                // Comments (; or #), [section] lines and lines with no key are passed over.
                if (aIndex <= 0 || aText.StartsWith(";") || aText.StartsWith("#"))
                {
                    continue;
                }

                m_Entries[aText.Substring(0, aIndex).Trim()] = new INIEntry(aText.Substring(aIndex + 1).Trim());
            }
        }

        /// <summary>
        /// キーの値（無い場合は空）
        /// </summary>
        public INIEntry this[string inKey]
        {
            get
            {
                INIEntry aEntry;

                return m_Entries.TryGetValue(inKey, out aEntry) ? aEntry : new INIEntry(string.Empty);
            }
        }
    }

    /// <summary>
    /// INIファイルの1つのキーの値
    /// </summary>
    public class INIEntry
    {
        private string m_Value;

        internal INIEntry(string inValue)
        {
            m_Value = inValue;
        }

        /// <summary>
        /// 数値で取得（空の場合は既定値）
        /// </summary>
        public int GetIntSingleValue(int inDefault)
        {
            return m_Value.Length == 0 ? inDefault : int.Parse(m_Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 文字列で取得（空の場合は既定値）
        /// </summary>
        public string GetStringSingleValue(string inDefault)
        {
            return m_Value.Length == 0 ? inDefault : m_Value;
        }

        /// <summary>
        /// true/falseで取得（空の場合は既定値）
        /// </summary>
        public bool GetBoolSingleValue(bool inDefault)
        {
            return m_Value.Length == 0 ? inDefault : bool.Parse(m_Value);
        }
    }

    /// <summary>
    /// INIファイルのシステム設定
    /// </summary>
    public static class INISystem
    {
        /// <summary>
        /// INIファイルのフォルダ（実行中のプログラムのフォルダ）
        /// </summary>
        public static string INIFileFolderPath
        {
            get
            {
                return AppContext.BaseDirectory;
            }
        }
    }

    /// <summary>
    /// パスのチェック結果
    /// </summary>
    public enum CheckPathResultCode
    {
        OK,
        NotFound,
        NotFolder
    }

    /// <summary>
    /// ファイル操作
    /// </summary>
    public static class FileControl
    {
        /// <summary>
        /// フォルダが存在するか？
        /// </summary>
        public static CheckPathResultCode CheckFolderPath(string inFolderPath)
        {
            if (Directory.Exists(inFolderPath))
            {
                return CheckPathResultCode.OK;
            }

            return File.Exists(inFolderPath) ? CheckPathResultCode.NotFolder : CheckPathResultCode.NotFound;
        }
    }
}
