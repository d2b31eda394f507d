/*
 * Immutable mail-provider option carrying a Value, Caption, Host, Port and Security, all fixed in
 * the constructor. ToString returns Caption, so controls that display the object show that text.
 */
namespace BraveRio.Desktop
{
    internal sealed class MailProviderChoice
    {
        public MailProviderChoice(string value,string caption,string host,int port,string security)
        {
            Value=value;
            Caption=caption;
            Host=host;
            Port=port;
            Security=security;
        }

        public string Value{get;}
        public string Caption{get;}
        public string Host{get;}
        public int Port{get;}
        public string Security{get;}

        public override string ToString()
        {
            return Caption;
        }
    }
}
