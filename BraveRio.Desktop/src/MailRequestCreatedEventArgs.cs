/*
 * Event arguments carrying a MailCreateRequestResult, set once in the constructor and read-only
 * after that.
 */
using System;

namespace BraveRio.Desktop
{
    internal sealed class MailRequestCreatedEventArgs:EventArgs
    {
        public MailRequestCreatedEventArgs(MailCreateRequestResult result)
        {
            Result=result;
        }

        public MailCreateRequestResult Result{get;}
    }
}
