/*
 * Declares the two credential dialog calls, prompting for and confirming credentials, using the
 * CREDUI types nested in CredentialsProvider.
 */
using System;
using System.Text;

namespace Peldenor.Core.Security
{
    internal interface ICredentailsProviderService
    {
        /// <summary>
        /// The user name and password go into caller-supplied StringBuilders bounded by their max
        /// sizes, and iSave is passed by reference.
        /// </summary>
        CredentialsProvider.CREDUI.ReturnCodes PromptForCredentials(
            ref CredentialsProvider.CREDUI.INFO info, 
            string targetName, 
            IntPtr reserved1, 
            int iError, 
            StringBuilder userName, 
            int maxUserName, 
            StringBuilder password, 
            int maxPassword, 
            ref int iSave, 
            CredentialsProvider.CREDUI.FLAGS flags);

        CredentialsProvider.CREDUI.ReturnCodes ConfirmCredentials(string targetName, bool confirm);
    }
}
