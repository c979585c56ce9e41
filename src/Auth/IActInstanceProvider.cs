using act.web.api.Models;
using Act.Framework;

namespace act.web.api.Auth
{
    public interface IActInstanceProvider
    {
        /// <summary>The framework instance of the claims' session, or null once it is gone.</summary>
        ActFramework GetInstance(TokenClaims claims);

        /// <summary>Drops and logs off every session held for the database, and returns how many.</summary>
        int Refresh(string database);
    }
}
