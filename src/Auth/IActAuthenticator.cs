using act.web.api.Models;

namespace act.web.api.Auth
{
    public interface IActAuthenticator
    {
        /// <summary>Logs on in a new session; the framework's exception passes on when it refuses.</summary>
        TokenClaims Logon(string userName, string password, string database);
    }
}
