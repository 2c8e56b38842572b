/*
 * Carries the per-caller settings for DNS recovery (service, owner code, submodule, mode and IPv4
 * filter) and writes each message through the service's logging methods and, when a log folder is
 * set, as a CSV line in a daily text file. Message text comes from one UCSDNSRecoveryResource
 * shared by all instances and created on first use. The log folder comes from the INI settings, so
 * building an instance loads them and can throw if that folder is invalid.
 */
using System;
using System.IO;
using System.Text;

using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Resource;

namespace lorrevia.com.UCS.Common
{
    /// <summary>
    /// サービス用DNSリカバリのメッセージ情報
    /// </summary>
    public class DNSRecoveryMessageInfo
    {
        /// <summary>
        /// Static, so every instance shares one resource object, created lazily by the property
        /// below.
        /// </summary>
        private static UCSDNSRecoveryResource s_UCSDNSRecoveryResource;

        /// <summary>
        /// メッセージ情報
        /// </summary>
        public UCSDNSRecoveryResource UCSDNSRecoveryResource
        {
            get
            {
                if (s_UCSDNSRecoveryResource == null)
                {
                    s_UCSDNSRecoveryResource = new UCSDNSRecoveryResource("UCSDNSRecovery");
                }

                return s_UCSDNSRecoveryResource;
            }
        }

        /// <summary>
        /// サービス基本
        /// </summary>
        public NTServiceBase4UCSGrandService NTServiceBase { get; private set; }

        /// <summary>
        /// ログのオーナーCD
        /// </summary>
        /// <remarks>
        /// 8文字固定で、アルファベットの大文字
        /// </remarks>
        public string OwnerCD { get; private set; }

        /// <summary>
        /// サブモジュール
        /// </summary>
        public string SubModule { get; private set; }

        /// <summary>
        /// ログフォルダ
        /// </summary>
        public string LogFolderPath { get; private set; }

        /// <summary>
        /// リカバリの種類
        /// </summary>
        public DNSRecoveryTypeCode RecoveryType { get; private set; }

        /// <summary>
        /// リカバリ時のIP検証モード
        /// </summary>
        public CheckMethod.CheckFQDNTypeCode CheckFQDNType { get; private set; }

        /// <summary>
        /// 本体
        /// </summary>
        /// <param name="inNTServiceBase">サービス基本</param>
        /// <param name="inOwnerCD">HLのOwnerCD</param>
        /// <param name="inSubModule">呼び出しクラス名</param>
        /// <param name="inRecoveryType">リカバリの種類</param>
        /// <param name="inCheckFQDNType">リカバリ時のIP検証モード</param>
        public DNSRecoveryMessageInfo(NTServiceBase4UCSGrandService inNTServiceBase, string inOwnerCD, string inSubModule, DNSRecoveryTypeCode inRecoveryType, CheckMethod.CheckFQDNTypeCode inCheckFQDNType)
        {
            NTServiceBase = inNTServiceBase;

            OwnerCD = inOwnerCD;

            // The caller's name with /UCSDNSRecovery appended, so WebGet becomes
            // WebGet/UCSDNSRecovery in both the service log and the text log.
            SubModule = inSubModule + "/UCSDNSRecovery";

            RecoveryType = inRecoveryType;

            CheckFQDNType = inCheckFQDNType;

            INIDNSRecovery aINIDNSRecovery = INIDNSRecovery.GetInstance();

            LogFolderPath = aINIDNSRecovery.LogFolderPath;

            // Message 9000 with the mode name is logged when an instance is created, except in OFF
            // mode.
            if (RecoveryType != DNSRecoveryTypeCode.OFF)
            {
                WriteLogInformationMessage(9000, RecoveryType.ToString());
            }
        }

        /// <summary>
        /// NTServiceのWriteDebugのラッパー
        /// </summary>
        /// <param name="inMessage">メッセージ文字列</param>
        public void WriteLogDebugMessage(string inMessage)
        {
            // Debug messages go only to the service and never to the text log.
            NTServiceBase.WriteDebugMessage(SubModule, OwnerCD, inMessage);
        }

        /// <summary>
        /// NTServiceのWriteInformationMessageのラッパー
        /// </summary>
        /// <param name="inMessageCD">メッセージCD</param>
        /// <param name="inMessageValues">メッセージに使用する値</param>
        public void WriteLogInformationMessage(int inMessageCD, params string[] inMessageValues)
        {
            NTServiceBase.WriteInformationMessage(SubModule, OwnerCD, UCSDNSRecoveryResource, inMessageCD, inMessageValues);

            doWriteTextLog(LogLevelCode.Information, inMessageCD, inMessageValues);
        }

        /// <summary>
        /// NTServiceのWriteWarningMessageのラッパー
        /// </summary>
        /// <param name="inMessageCD">メッセージCD</param>
        /// <param name="inMessageValues">メッセージに使用する値</param>
        public void WriteLogWarningMessage(int inMessageCD, params string[] inMessageValues)
        {
            NTServiceBase.WriteWarningMessage(SubModule, OwnerCD, UCSDNSRecoveryResource, inMessageCD, inMessageValues);

            doWriteTextLog(LogLevelCode.Warning, inMessageCD, inMessageValues);
        }

        /// <summary>
        /// NTServiceのWriteErrorMessageのラッパー
        /// </summary>
        /// <param name="inMessageCD">メッセージCD</param>
        /// <param name="inMessageValues">メッセージに使用する値</param>
        public void WriteLogErrorMessage(int inMessageCD, params string[] inMessageValues)
        {
            NTServiceBase.WriteErrorMessage(SubModule, OwnerCD, UCSDNSRecoveryResource, inMessageCD, inMessageValues);

            doWriteTextLog(LogLevelCode.Error, inMessageCD, inMessageValues);
        }

        private void doWriteTextLog(LogLevelCode inLogLevel, int inMessageCD, params string[] inMessageValues)
        {
            // With no log folder configured the text log is skipped; the public wrapper has
            // already written to the service log.
            if (string.IsNullOrEmpty(LogFolderPath))
            {
                return;
            }

            UTCDateTime aUTCDateTime = UTCDateTime.NowDateTime;

            // One record of six fields: local time, level name, submodule, owner code, message
            // code and message text.
            CSV aCSV = new CSV(6);

            aCSV[0] = aUTCDateTime.SaveLocalDateTime;

            aCSV[1] = inLogLevel.ToString();

            aCSV[2] = SubModule;

            aCSV[3] = OwnerCD;

            aCSV[4] = inMessageCD.ToString();

            // Line breaks inside the message become tabs, so each record stays on one line of the
            // file.
            aCSV[5] = UCSDNSRecoveryResource.GetMessage(inMessageCD, inMessageValues).Replace(System.Environment.NewLine, "\t");

            // One file per date, named from SaveDate plus .log.
            string aFileName = aUTCDateTime.SaveDate + ".log";

            // The WaitMutex key includes the file name, so writes to the same day's file share one
            // key and writes to different days' files use different keys.
            using (new WaitMutex("lorrevia.com.UCS.Common.DNSRecoveryMessageInfo." + aFileName))
            {
                // Opened in Append mode with FileShare.ReadWrite and UTF-8, so each call adds to
                // the end of the day's file while others may keep it open.
                using (lorrevia.com.Bridge.Common.TextWriter aTextWriter = new lorrevia.com.Bridge.Common.TextWriter(Path.Combine(LogFolderPath, aFileName), FileShare.ReadWrite, FileMode.Append, Encoding.UTF8))
                {
                    aTextWriter.Write(aCSV.Plain);
                }
            }
        }

        /// <summary>
        /// The level is written into the second CSV field by its name.
        /// </summary>
        private enum LogLevelCode
        {
            Information,
            Warning,
            Error
        }
    }
}
