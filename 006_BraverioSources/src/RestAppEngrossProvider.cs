using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using Braverio.Core;
using System.Security.Cryptography;
using System.Text.Json;
namespace Braverio.Sources
{
    /// <summary>
    /// Outcomes of a connection check, from a working connection to the different kinds of failure.
    /// </summary>
    public enum RestAppConnectionState { Connected, NotConfigured, InvalidCredentials, AccessDenied, LimitExceeded, ServiceUnavailable, NetworkError, InvalidResponse }
    /// <summary>
    /// Credential storage: load, save and delete, plus whether protected credentials are present.
    /// </summary>
    public interface IRestAppCredentialStore { RestAppCredentials Load(); void Save(RestAppCredentials credentials); void Delete(); bool HasProtectedCredentials { get; } }
}
