/*
 * The DNS recovery modes. UCSDNSRecovery.ini stores the number, and OFF (0) is its default.
 */
namespace lorrevia.com.UCS.Common
{
    /// <summary>
    /// DNSリカバリの種類
    /// </summary>
    public enum DNSRecoveryTypeCode
    {
        /// <summary>
        /// リカバリしない
        /// </summary>
        OFF = 0,

        /// <summary>
        /// 待ち時間の後にリトライ
        /// </summary>
        Retry = 1,

        /// <summary>
        /// リトライ前にipconfig /flushdnsを実行
        /// </summary>
        Flush = 2
    }
}
