/*
 * Resolves a host name to one IPv4 address, retrying failed lookups after a fixed wait and, in
 * Flush mode, clearing the DNS cache with ipconfig /flushdns before a retry. GetIPAddress runs the
 * attempt loop, doFlush does a lookup and a flush inside a WaitMutex, and doTryGetHostAddresses
 * turns each lookup into a TryGetHostAddressesResult that tells the loop to return, retry or
 * throw. Settings come from the shared INIDNSRecovery instance, while the mode, the IPv4 filter
 * and all logging come from the DNSRecoveryMessageInfo passed in.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;

using lorrevia.com.Bridge.Common;

namespace lorrevia.com.UCS.Common
{
    /// <summary>
    /// DNS Resolveの再実行状況
    /// </summary>
    public class DNSRecovery
    {
        /// <summary>
        /// Outcome of one lookup as the loop in GetIPAddress uses it: OK returns the address, Retry
        /// moves on to the next attempt, and DNSError or IPv4NotFound end the loop with a
        /// DNSRecoveryException. The numeric values are only compared.
        /// </summary>
        private enum TryGetHostAddressesResult
        {
            OK = 100,
            Retry = 200,
            DNSError = 300,
            IPv4NotFound = 400
        }

        /// <summary>
        /// DNSのリカバリを実施しIPアドレスを取得
        /// </summary>
        /// <remarks>
        /// モードがOFFの場合はDNSのリカバリを行わない
        /// </remarks>
        /// <param name="inMessageInfo">メッセージ情報</param>
        /// <param name="inHostName">ホスト名</param>
        /// <returns>IPアドレス（IPv4）</returns>
        /// <exception cref="DNSRecoveryException">リカバリ結果がエラー</exception>
        public static string GetIPAddress(DNSRecoveryMessageInfo inMessageInfo, string inHostName)
        {
            // In OFF mode no lookup happens, and the caller gets the host name back in place of an
            // address.
            if (inMessageInfo.RecoveryType == DNSRecoveryTypeCode.OFF)
            {
                return inHostName;
            }

            INIDNSRecovery aINIDNSRecovery = INIDNSRecovery.GetInstance();

            // Runs MaximumRetryCount + 1 attempts, the first at once and each later one after
            // RetryIntervalMilliseconds; with the defaults of 50 and 1000 that is 51 lookups and
            // at least 50 seconds of sleeping before giving up.
            for (int aCounter = 0; aCounter < aINIDNSRecovery.MaximumRetryCount + 1; aCounter++)
            {
                if (aCounter != 0)
                {
                    //2回目以降は、指定された待ち時間が経過後に再実行する。

                    if (inMessageInfo.NTServiceBase.StopRequested)
                    {
                        // When the service is stopping, the wait is skipped and the host name is
                        // returned as is, so callers must accept a name as well as an address.
                        return inHostName;
                    }

                    System.Threading.Thread.Sleep(aINIDNSRecovery.RetryIntervalMilliseconds);

                    //DNSのRecoveryがFlushの場合は、ipconfig /flushdns を操作する。
                    if (inMessageInfo.RecoveryType == DNSRecoveryTypeCode.Flush)
                    {
                        string aIPv4Address;
                        // A Retry from doFlush means either that no flush was due on this attempt
                        // or that the flush succeeded, and in both cases the ordinary lookup below
                        // still runs in this same iteration.
                        TryGetHostAddressesResult aFlushResult = doFlush(aINIDNSRecovery, inMessageInfo, inHostName, aCounter, out aIPv4Address);

                        if (aFlushResult == TryGetHostAddressesResult.OK)
                        {
                            // The counter text carries the (Before DNS Flush) suffix here, which
                            // tells a success found inside doFlush apart from one found by the
                            // ordinary lookup.
                            inMessageInfo.WriteLogWarningMessage(1300, inHostName, aIPv4Address, doGetCounterEdit(aCounter, true));
                            return aIPv4Address;
                        }
                        else if (aFlushResult == TryGetHostAddressesResult.DNSError)
                        {
                            string aGUID = GUID.GetGUID();
                            // The same GUID goes into the warning and the exception message, so
                            // the logged entry can be matched to the error the caller sees.
                            inMessageInfo.WriteLogWarningMessage(1310, inHostName, doGetCounterEdit(aCounter, true), aGUID);
                            throw new DNSRecoveryException("Host Name Resolve Error [" + aGUID + "]");
                        }
                        else if (aFlushResult == TryGetHostAddressesResult.IPv4NotFound)
                        {
                            inMessageInfo.WriteLogWarningMessage(1330, inHostName, doGetCounterEdit(aCounter, true));
                            throw new DNSRecoveryException("An invalid IP Address was returned from DNS");
                        }
                    }
                }

                // Checked here as well because the first attempt reaches this point without
                // passing the check above.
                if (inMessageInfo.NTServiceBase.StopRequested)
                {
                    return inHostName;
                }

                //DNSのリカバリを実施（1回目は、ここが処理の中で最初）
                string aResultIPv4Address;
                TryGetHostAddressesResult aGetResult = doTryGetHostAddresses(aINIDNSRecovery, inMessageInfo, inHostName, aCounter, false, out aResultIPv4Address);

                if (aGetResult == TryGetHostAddressesResult.OK)
                {
                    // A success on the first try is not logged; only a success after one or more
                    // retries writes a warning.
                    if (aCounter != 0)
                    {
                        inMessageInfo.WriteLogWarningMessage(1300, inHostName, aResultIPv4Address, doGetCounterEdit(aCounter, false));
                    }
                    return aResultIPv4Address;
                }
                else if (aGetResult == TryGetHostAddressesResult.DNSError)
                {
                    string aGUID = GUID.GetGUID();
                    inMessageInfo.WriteLogWarningMessage(1310, inHostName, doGetCounterEdit(aCounter, false), aGUID);
                    throw new DNSRecoveryException("Host Name Resolve Error [" + aGUID + "]");
                }
                else if (aGetResult == TryGetHostAddressesResult.IPv4NotFound)
                {
                    inMessageInfo.WriteLogWarningMessage(1330, inHostName, doGetCounterEdit(aCounter, false));
                    throw new DNSRecoveryException("An invalid IP Address was returned from DNS");
                }
            }

            // Reached only when every attempt, the last included, ended in Retry; the count is
            // logged with separators, so 1000 appears as 1,000.
            string aGUID2 = GUID.GetGUID();
            inMessageInfo.WriteLogWarningMessage(1320, inHostName, aINIDNSRecovery.MaximumRetryCount.ToString("#,##0"), aGUID2);
            throw new DNSRecoveryException("Host Name Resolve Error [" + aGUID2 + "]");
        }

        /// <summary>
        /// With Flush1stOnly set, this acts only on attempt 1 and returns Retry at once otherwise.
        /// Inside the WaitMutex it first tries a lookup, so a name that already resolves, or fails
        /// in a way not to be retried, returns that result without flushing. Otherwise it runs
        /// ipconfig /flushdns: exit code 0 gives Retry so the caller looks up again, and any other
        /// code gives DNSError, which makes GetIPAddress throw.
        /// </summary>
        private static TryGetHostAddressesResult doFlush(INIDNSRecovery inINIDNSRecovery, DNSRecoveryMessageInfo inMessageInfo, string inHostName, int inCounter, out string outIPv4Address)
        {
            outIPv4Address = null;

            if (inINIDNSRecovery.Flush1stOnly)
            {
                if (inCounter != 1)
                {
                    return TryGetHostAddressesResult.Retry;
                }
            }

            using (new WaitMutex("lorrevia.com.UCS.Common.DNSRecovery"))
            {
                TryGetHostAddressesResult aGetResult = doTryGetHostAddresses(inINIDNSRecovery, inMessageInfo, inHostName, inCounter, true, out outIPv4Address);

                if (aGetResult != TryGetHostAddressesResult.Retry)
                {
                    return aGetResult;
                }

                //Flushのリカバリが有効な場合は、ipconfig /flushdnsする。
                using Process aProcess = ProcessControl.CreateProcessWithWait("cmd", "/c ipconfig /flushdns");

                if (aProcess.ExitCode != 0)
                {
                    inMessageInfo.WriteLogWarningMessage(1200, aProcess.ExitCode.ToString(), inHostName);
                    return TryGetHostAddressesResult.DNSError;
                }
                else
                {
                    inMessageInfo.WriteLogWarningMessage(1210, inHostName);
                    return TryGetHostAddressesResult.Retry;
                }
            }
        }

        /// <summary>
        /// Makes one Dns.GetHostAddresses call and classifies it. An answer with no usable IPv4
        /// address is Retry when RetryIPv4NotFound is set and IPv4NotFound otherwise.
        /// outIPv4Address is non-null only when the result is OK, and inDNSFlush changes nothing
        /// but the counter text in the logs.
        /// </summary>
        private static TryGetHostAddressesResult doTryGetHostAddresses(INIDNSRecovery inINIDNSRecovery, DNSRecoveryMessageInfo inMessageInfo, string inHostName, int inCounter, bool inDNSFlush, out string outIPv4Address)
        {
            outIPv4Address = null;

            try
            {
                IPAddress[] aIPAddresses = System.Net.Dns.GetHostAddresses(inHostName);

                outIPv4Address = doGetIPv4(inMessageInfo, inHostName, aIPAddresses);

                if (outIPv4Address == null)
                {
                    if (inINIDNSRecovery.RetryIPv4NotFound)
                    {
                        inMessageInfo.WriteLogWarningMessage(1100, inHostName, doGetCounterEdit(inCounter, inDNSFlush));
                        return TryGetHostAddressesResult.Retry;
                    }
                    else
                    {
                        inMessageInfo.WriteLogWarningMessage(1110, inHostName, doGetCounterEdit(inCounter, inDNSFlush));
                        return TryGetHostAddressesResult.IPv4NotFound;
                    }
                }

                return TryGetHostAddressesResult.OK;
            }
            catch (SocketException aSocketException)
            {
                string aErrorCode = aSocketException.ErrorCode.ToString();

                // The SocketException ErrorCode is matched as decimal text; with the default
                // anchored pattern only those four exact codes retry, so 110010 would not match.
                // Every other SocketException and every other exception give DNSError, which ends
                // the retries.
                if (CheckMethod.RegularExpression(aErrorCode, inINIDNSRecovery.RetryErrorCodePattern, true))
                {
                    //SocketExceptionは、HostNotFound（IPアドレスが存在しない、自分のサーバ/ドメインでないケース）もあるが、
                    //通常は、DNSサーバへの問い合わせ不調の場合が多いため、条件に合致したケースはリトライする。
                    inMessageInfo.WriteLogWarningMessage(1000, aErrorCode, inHostName, doGetCounterEdit(inCounter, inDNSFlush), aSocketException.Message);
                    return TryGetHostAddressesResult.Retry;
                }
                else
                {
                    //このケースでは、リカバリを行わない。
                    inMessageInfo.WriteLogWarningMessage(1010, aErrorCode, inHostName, doGetCounterEdit(inCounter, inDNSFlush), aSocketException.Message);
                    return TryGetHostAddressesResult.DNSError;
                }
            }
            catch (Exception aException)
            {
                //このケースでは、リカバリを行わない。
                inMessageInfo.WriteLogWarningMessage(1020, inHostName, doGetCounterEdit(inCounter, inDNSFlush), UserException.GetExceptionMessage(aException));
                return TryGetHostAddressesResult.DNSError;
            }
        }

        /// <summary>
        /// Filters with CheckMethod.SelectIPv4Addresses using the CheckFQDNType of the message
        /// info; when several addresses survive, the first entry is used and the rest are ignored.
        /// </summary>
        private static string doGetIPv4(DNSRecoveryMessageInfo inMessageInfo, string inHostName, IPAddress[] inIPAddresses)
        {
            string[] aIPv4Addresses = CheckMethod.SelectIPv4Addresses(inIPAddresses, inMessageInfo.CheckFQDNType);

            if (aIPv4Addresses.Length == 0)
            {
                //戻す場所が無いので、NG扱いにして、NGだった場合の処理をさせる。
                return null;
            }
            else
            {
                return aIPv4Addresses[0];
            }
        }

        /// <summary>
        /// Formats the attempt number for log text: 3 gives 3, 1234 gives 1,234, and with
        /// inDNSFlush true, 1 gives 1(Before DNS Flush).
        /// </summary>
        private static string doGetCounterEdit(int inCounter, bool inDNSFlush)
        {
            if (inDNSFlush)
            {
                return inCounter.ToString("#,##0") + "(Before DNS Flush)";
            }
            else
            {
                return inCounter.ToString("#,##0");
            }
        }
    }

    /// <summary>
    /// DNSのリカバリでエラーになった場合の例外
    /// </summary>
    public class DNSRecoveryException : UserException
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="inMessage">メッセージ文字列</param>
        public DNSRecoveryException(string inMessage)
            : base(inMessage)
        {
        }
    }
}
