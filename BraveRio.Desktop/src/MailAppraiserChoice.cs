/*
 * Holds an appraiser Id together with a Caption; both are settable and start out null.
 */
namespace BraveRio.Desktop
{
    internal sealed class MailAppraiserChoice
    {
        public string Id{get;set;}
        public string Caption{get;set;}
    }
}
