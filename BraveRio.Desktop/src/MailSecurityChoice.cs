/*
 * Immutable pair of a Value and a Caption, set in the constructor; ToString returns Caption, so
 * list controls display that text.
 */
namespace BraveRio.Desktop
{
    /// <summary>
    /// Explicit transport-security policy visible to users.
    /// </summary>
    internal sealed class MailSecurityChoice
    {
        public MailSecurityChoice(string value,string caption)
        {
            Value=value;
            Caption=caption;
        }

        public string Value{get;}
        public string Caption{get;}
        public override string ToString(){return Caption;}
    }
}
