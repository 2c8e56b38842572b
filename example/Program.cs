/*
 * Example program doing the hosting service's part for the DNS recovery library: it resolves each
 * host name, IP address or URL on the command line with the settings from the UCSDNSRecovery.ini
 * beside the program and prints what it got. Ctrl+C asks the service to stop.
 */
using System;

using lorrevia.com.Bridge.Common;
using lorrevia.com.UCS.Common;

namespace lorrevia.com.UCS.Example
{
    /// <summary>
    /// DNSリカバリのサンプル
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// 本体
        /// </summary>
        /// <param name="inArgs">IP検証モード名、ホスト名・IPアドレス・URL</param>
        /// <returns>終了コード</returns>
        public static int Main(string[] inArgs)
        {
            CheckMethod.CheckFQDNTypeCode aCheckFQDNType;

            if (inArgs.Length < 2 || !Enum.TryParse(inArgs[0], out aCheckFQDNType) || !Enum.IsDefined(aCheckFQDNType))
            {
                Console.WriteLine("Usage: DNSRecoveryExample <" + string.Join("|", Enum.GetNames<CheckMethod.CheckFQDNTypeCode>()) + "> <host name, IP address or URL> ...");
                return 2;
            }

            NTServiceBase4UCSGrandService aService = new NTServiceBase4UCSGrandService();

            Console.CancelKeyPress += (inSender, inEventArgs) =>
            {
                inEventArgs.Cancel = true;

                aService.StopRequested = true;
            };

            DNSRecoveryMessageInfo aMessageInfo = new DNSRecoveryMessageInfo(aService, "DNSCHECK", "DNSRecoveryExample", INIDNSRecovery.GetInstance().RecoveryType, aCheckFQDNType);

            int aExitCode = 0;

            for (int aIndex = 1; aIndex < inArgs.Length; aIndex++)
            {
                try
                {
                    if (inArgs[aIndex].Contains("://"))
                    {
                        DNSRecoveryURL aURL = new DNSRecoveryURL(aMessageInfo, inArgs[aIndex]);

                        aURL.ResolveURL();

                        Console.WriteLine("URL: {0}  HostName: {1}  IPAddress: {2}", aURL.URL, aURL.HostName, aURL.IPAddress);
                    }
                    else
                    {
                        DNSRecoveryFQDN aFQDN = new DNSRecoveryFQDN(aMessageInfo, inArgs[aIndex]);

                        aFQDN.ResolveFQDN();

                        Console.WriteLine("FQDN: {0}  IPAddress: {1}", aFQDN.FQDN, aFQDN.IPAddress);
                    }
                }
                catch (UserException aException)
                {
                    // DNSRecoveryException is a UserException too; the run goes on with the next item.
                    Console.WriteLine("{0}: {1}", inArgs[aIndex], aException.Message);

                    aExitCode = 1;
                }
            }

            return aExitCode;
        }
    }
}
