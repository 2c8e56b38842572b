/*
 * Gives the text of a DNS recovery message by its code, filled with the caller's values, from the
 * string resource that the constructor names and that this assembly embeds.
 */
using System.Globalization;
using System.Resources;

namespace lorrevia.com.UCS.Resource
{
    /// <summary>
    /// DNSリカバリのメッセージリソース
    /// </summary>
    public class UCSDNSRecoveryResource
    {
        private ResourceManager m_ResourceManager;

        /// <summary>
        /// 本体
        /// </summary>
        /// <param name="inResourceName">リソース名</param>
        public UCSDNSRecoveryResource(string inResourceName)
        {
            m_ResourceManager = new ResourceManager(inResourceName, typeof(UCSDNSRecoveryResource).Assembly);
        }

        /// <summary>
        /// メッセージ文字列を取得
        /// </summary>
        /// <param name="inMessageCD">メッセージCD</param>
        /// <param name="inMessageValues">メッセージに使用する値</param>
        /// <returns>メッセージ文字列</returns>
        public string GetMessage(int inMessageCD, params string[] inMessageValues)
        {
            // Each entry is named by its code, and {0}, {1}, ... take the values in the order given.
            string aFormat = m_ResourceManager.GetString(inMessageCD.ToString(CultureInfo.InvariantCulture));

            return string.Format(CultureInfo.InvariantCulture, aFormat, inMessageValues);
        }
    }
}
