/*
 * Holds one host name and, after ResolveFQDN, the IPv4 address for it, passing text that is
 * already an IP address, or any name in OFF mode, through unchanged.
 */
using System.Net;

namespace lorrevia.com.UCS.Common
{
    /// <summary>
    /// DNSのリカバリを実施するときの結果保持（FQDNベース）
    /// </summary>
    public class DNSRecoveryFQDN
    {
        /// <summary>
        /// メッセージ情報
        /// </summary>
        public DNSRecoveryMessageInfo MessageInfo { get; private set; }

        /// <summary>
        /// ホスト名
        /// </summary>
        public string FQDN { get; private set; }

        /// <summary>
        /// IPアドレス（IPv4）
        /// </summary>
        public string IPAddress { get; private set; }


        /// <summary>
        /// 本体
        /// </summary>
        /// <param name="inMessageInfo">メッセージ情報</param>
        /// <param name="inFQDN">処理対象のFQDN</param>
        public DNSRecoveryFQDN(DNSRecoveryMessageInfo inMessageInfo, string inFQDN)
        {
            MessageInfo = inMessageInfo;

            FQDN = inFQDN;
        }

        /// <summary>
        /// URLのホスト部分をDNSリカバリしてIPアドレス（IPv4）を取得
        /// </summary>
        public void ResolveFQDN()
        {
            // IPAddress stays null until ResolveFQDN runs, and it also stays null when
            // GetIPAddress throws a DNSRecoveryException.
            if (MessageInfo.RecoveryType == DNSRecoveryTypeCode.OFF)
            {
                //モードがOFFの場合は、条件判断なしで、そのまま。
                IPAddress = FQDN;
                return;
            }

            System.Net.IPAddress aIPAddress;

            // IPAddress.TryParse accepts both IPv4 and IPv6 literals, so either form is kept
            // without a lookup.
            if (System.Net.IPAddress.TryParse(FQDN, out aIPAddress))
            {
                //ホスト部が既にIPアドレスの場合は、DNSリカバリしない。
                IPAddress = FQDN;
                return;
            }

            //リモートアクセス混雑等で、名前解決に失敗することがあるので、リカバリする。
            IPAddress = DNSRecovery.GetIPAddress(MessageInfo, FQDN);
        }
    }
}
