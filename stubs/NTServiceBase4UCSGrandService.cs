/*
 * Stand-in for the Windows service that hosts the DNS recovery library, which is not rebuilt
 * here: it holds the stop request and writes each message it is given as one tab-separated line
 * (level, submodule, owner code, message code, text) to the console.
 */
using System;

using lorrevia.com.UCS.Resource;

namespace lorrevia.com.Bridge.Common
{
    /// <summary>
    /// サービス基本（代替）
    /// </summary>
    public class NTServiceBase4UCSGrandService
    {
        /// <summary>
        /// サービスの停止要求
        /// </summary>
        public bool StopRequested { get; set; }

        /// <summary>
        /// デバッグメッセージ
        /// </summary>
        public void WriteDebugMessage(string inSubModule, string inOwnerCD, string inMessage)
        {
            doWrite("Debug", inSubModule, inOwnerCD, string.Empty, inMessage);
        }

        /// <summary>
        /// 情報メッセージ
        /// </summary>
        public void WriteInformationMessage(string inSubModule, string inOwnerCD, UCSDNSRecoveryResource inResource, int inMessageCD, params string[] inMessageValues)
        {
            doWrite("Information", inSubModule, inOwnerCD, inMessageCD.ToString(), inResource.GetMessage(inMessageCD, inMessageValues));
        }

        /// <summary>
        /// 警告メッセージ
        /// </summary>
        public void WriteWarningMessage(string inSubModule, string inOwnerCD, UCSDNSRecoveryResource inResource, int inMessageCD, params string[] inMessageValues)
        {
            doWrite("Warning", inSubModule, inOwnerCD, inMessageCD.ToString(), inResource.GetMessage(inMessageCD, inMessageValues));
        }

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public void WriteErrorMessage(string inSubModule, string inOwnerCD, UCSDNSRecoveryResource inResource, int inMessageCD, params string[] inMessageValues)
        {
            doWrite("Error", inSubModule, inOwnerCD, inMessageCD.ToString(), inResource.GetMessage(inMessageCD, inMessageValues));
        }

        private static void doWrite(string inLevel, string inSubModule, string inOwnerCD, string inMessageCD, string inMessage)
        {
            Console.WriteLine(string.Join("\t", inLevel, inSubModule, inOwnerCD, inMessageCD, inMessage));
        }
    }
}
