/*
 * Reads UCSDNSRecovery.ini from INISystem.INIFileFolderPath once and keeps the values in one
 * shared instance, which DNSRecovery and DNSRecoveryMessageInfo reach through GetInstance. Each
 * key falls back to a default when it has no value, and a LogFolderPath that fails CheckFolderPath
 * stops loading with a UserException.
 */
using lorrevia.com.Bridge.Common;

namespace lorrevia.com.UCS.Common
{
    /// <summary>
    /// サービス用DNSリカバリのINIファイル情報
    /// </summary>
    public class INIDNSRecovery
    {
        private static INIDNSRecovery s_INIDNSRecovery;

        private const string c_FileName = "UCSDNSRecovery.ini";

        private const string c_RecoveryType = "RecoveryType";

        private const string c_RetryErrorCodePattern = "RetryErrorCodePattern";

        private const string c_RetryIPv4NotFound = "RetryIPv4NotFound";

        private const string c_Flush1stOnly = "Flush1stOnly";

        private const string c_MaximumRetryCount = "MaximumRetryCount";

        private const string c_RetryIntervalMilliseconds = "RetryIntervalMilliseconds";

        private const string c_LogFolderPath = "LogFolderPath";

        /// <summary>
        /// インスタンス取得（無い場合は初期化）
        /// </summary>
        /// <returns>INIの情報</returns>
        public static INIDNSRecovery GetInstance()
        {
            // If loading throws, the field stays null and the next call reads the file again.
            if (s_INIDNSRecovery == null)
            {
                s_INIDNSRecovery = new INIDNSRecovery();
            }

            return s_INIDNSRecovery;
        }


        /// <summary>
        /// リカバリの種類
        /// </summary>
        public DNSRecoveryTypeCode RecoveryType { get; private set; }

        /// <summary>
        /// リトライを実施するエラーコード【正規表現】
        /// </summary>
        public string RetryErrorCodePattern { get; private set; }

        /// <summary>
        /// IPアドレスが取得できない場合に、リトライするか？
        /// </summary>
        public bool RetryIPv4NotFound { get; private set; }

        /// <summary>
        /// 1回目のリトライの場合のみ、ipconfig /flushdnsを実行
        /// </summary>
        public bool Flush1stOnly { get; private set; }

        /// <summary>
        /// リトライ回数
        /// </summary>
        /// <remarks>
        /// リトライすることが確定している回数
        /// RetryErrorCodePatternとRetryIPv4NotFoundの条件に一致する場合は、
        /// MaximumRetryCount回とRetryIntervalMilliseconds時間以上はリトライする。
        /// </remarks>
        public int MaximumRetryCount { get; private set; }

        /// <summary>
        /// リトライ間隔時間
        /// </summary>
        /// <remarks>
        /// 単位はミリ秒
        /// RetryErrorCodePatternとRetryIPv4NotFoundの条件に一致する場合は、
        /// MaximumRetryCount回とRetryIntervalMilliseconds時間以上はリトライする。
        /// </remarks>
        public int RetryIntervalMilliseconds { get; private set; }

        /// <summary>
        /// ログフォルダ
        /// </summary>
        public string LogFolderPath { get; private set; }

        private INIDNSRecovery()
        {
            doLoad();
        }

        private void doLoad()
        {
            INIFile aIniFile = new INIFile(INISystem.INIFileFolderPath, c_FileName, false, false);

            // Defaults: mode OFF, retry pattern ^(11001|11002|11003|11004)$, no retry when no IPv4
            // address is found, flush only on the first retry, 50 retries 1000 ms apart, and no
            // text log.
            RecoveryType = (DNSRecoveryTypeCode)aIniFile[c_RecoveryType].GetIntSingleValue((int)DNSRecoveryTypeCode.OFF);

            RetryErrorCodePattern = aIniFile[c_RetryErrorCodePattern].GetStringSingleValue(@"^(11001|11002|11003|11004)$");

            RetryIPv4NotFound = aIniFile[c_RetryIPv4NotFound].GetBoolSingleValue(false);

            Flush1stOnly = aIniFile[c_Flush1stOnly].GetBoolSingleValue(true);

            // Counts the retries after the first attempt, so the total number of attempts is this
            // value plus one.
            MaximumRetryCount = aIniFile[c_MaximumRetryCount].GetIntSingleValue(50);

            // Milliseconds slept before each retry, passed straight to Thread.Sleep.
            RetryIntervalMilliseconds = aIniFile[c_RetryIntervalMilliseconds].GetIntSingleValue(1000);

            LogFolderPath = aIniFile[c_LogFolderPath].GetStringSingleValue(string.Empty);

            // An empty path is allowed and turns off the daily text log in DNSRecoveryMessageInfo;
            // only a non-empty path is checked.
            if (!string.IsNullOrEmpty(LogFolderPath))
            {
                CheckPathResultCode aResult = FileControl.CheckFolderPath(LogFolderPath);

                if (aResult != CheckPathResultCode.OK)
                {
                    throw new UserException("UCSDNSRecovery.ini LogFolderPath Error " + aResult.ToString());
                }
            }
        }
    }
}
