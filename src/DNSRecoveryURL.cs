/*
 * Holds a URL as a string and as a Uri, each built lazily from the other, and ResolveURL rewrites
 * the string form so that its host is the IPv4 address from DNSRecovery.GetIPAddress. The Uri
 * keeps the original host once it is built, while URL returns the rewritten text, so the two
 * differ after a lookup. HostName is set only when a DNS lookup was made; IPAddress is set on
 * every ResolveURL call.
 */
using System;
using System.Net;

namespace lorrevia.com.UCS.Common
{
    /// <summary>
    /// DNSのリカバリを実施するときの結果保持（URLベース）
    /// </summary>
    public class DNSRecoveryURL
    {
        /// <summary>
        /// メッセージ情報
        /// </summary>
        public DNSRecoveryMessageInfo MessageInfo { get; private set; }


        ///
        /// メソッドが使用するフィールド
        /// 
        private string m_URL;

        private Uri m_Uri;

        private string m_HostName;

        private string m_IPAddress;

        /// <summary>
        /// URL
        /// </summary>
        public string URL
        {
            get
            {
                if (m_URL == null)
                {
                    m_URL = Uri.ToString();
                }

                return m_URL;
            }
        }

        /// <summary>
        /// Uri型
        /// </summary>
        public Uri Uri
        {
            get
            {
                if (m_Uri == null)
                {
                    m_Uri = new Uri(URL);
                }

                return m_Uri;
            }
        }

        /// <summary>
        /// ResolveURLでホスト名を分離し、DNSに問い合わせない場合はnull
        /// </summary>
        public string HostName
        {
            get
            {
                return m_HostName;
            }
        }

        /// <summary>
        /// ResolveURLでホスト名を分離し、IPアドレスに変換
        /// </summary>
        /// <remarks>
        /// URLでホスト名を指定していない場合（IPアドレスを含む場合）でも、
        /// このプロパティは、値をセットする。URLでなくIPアドレスで比較しやすくする配慮として。
        /// </remarks>
        public string IPAddress
        {
            get
            {
                return m_IPAddress;
            }
        }


        /// <summary>
        /// 本体
        /// </summary>
        /// <param name="inMessageInfo">メッセージ情報</param>
        /// <param name="inURL">WebGetのURL</param>
        public DNSRecoveryURL(DNSRecoveryMessageInfo inMessageInfo, string inURL)
        {
            MessageInfo = inMessageInfo;
            m_URL = inURL;
            m_Uri = null;
            m_HostName = null;
            m_IPAddress = null;
        }

        /// <summary>
        /// 本体
        /// </summary>
        /// <param name="inMessageInfo">メッセージ情報</param>
        /// <param name="inUri">Uri型</param>
        public DNSRecoveryURL(DNSRecoveryMessageInfo inMessageInfo, Uri inUri)
        {
            MessageInfo = inMessageInfo;
            m_Uri = inUri;
            m_URL = null;
            m_HostName = null;
            m_IPAddress = null;
        }

        /// <summary>
        /// URLのホスト部分をDNSリカバリしてIPアドレスに置き換えたURLに変更
        /// </summary>
        public void ResolveURL()
        {
            // Builds and caches Uri before m_URL is replaced below, so the cached Uri keeps the
            // original host, and a second call resolves that host again.
            m_IPAddress = Uri.Host;

            if (MessageInfo.RecoveryType == DNSRecoveryTypeCode.OFF)
            {
                //モードがOFFの場合は、条件判断なしで、そのまま。
                return;
            }

            // IPv4, IPv6 and other non-DNS host types need no lookup, and HostName stays null for
            // them.
            if (Uri.HostNameType != UriHostNameType.Dns)
            {
                //ホスト部が全角などのケースやホスト部がIPアドレスのケースはDNSに問い合わせないケースになる。
                return;
            }

            //DNSに問い合わせるケースの処理
            m_HostName = Uri.Host;

            //IPアドレスにしたURL文字列を作る。
            //リモートアクセス混雑等で、名前解決に失敗することがあるので、リカバリする。
            m_IPAddress = DNSRecovery.GetIPAddress(MessageInfo, m_HostName);

            if (string.IsNullOrEmpty(Uri.UserInfo))
            {
                m_URL = string.Format("{0}://{1}:{2}{3}", Uri.Scheme, m_IPAddress, Uri.Port.ToString(), Uri.PathAndQuery);
            }
            else
            {
                m_URL = string.Format("{0}://{1}:{2}{3}", Uri.Scheme, Uri.UserInfo + "@" + m_IPAddress, Uri.Port.ToString(), Uri.PathAndQuery);
            }
        }
    }
}
