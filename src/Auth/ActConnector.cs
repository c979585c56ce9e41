/*
 * Logs users on to the framework, keeps each live framework session in a concurrent map under a
 * fresh session id, and signs and reads the JSON web tokens that carry that id. Logon opens the
 * session and returns claims, Create turns them into a token, and later Parse gives the claims
 * back so GetInstance can find the session by SessionId. Refresh removes and logs off every
 * session of one database, after which GetInstance returns null for tokens naming those sessions.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Act.Framework;
using Act.SDK.Mapping;
using act.web.api.Models;
using JWT;
using JWT.Algorithms;
using JWT.Builder;
using JWT.Serializers;
using log4net;

namespace act.web.api.Auth
{
    public interface IActAuthenticator
    {
        TokenClaims Logon(string userName, string password, string database);
    }

    public interface IActInstanceProvider
    {
        /// <summary>Null once the session is gone.</summary>
        ActFramework GetInstance(TokenClaims claims);

        /// <summary>Drops and logs off the database's sessions, and returns how many.</summary>
        int Refresh(string database);
    }

    public class ActConnector : IActInstanceProvider, IActAuthenticator
    {
        private readonly ILog log;
        /// <summary>
        /// Keyed by the SessionId carried in each token's claims; entries leave only through
        /// Refresh.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ActFramework> sessions = new ConcurrentDictionary<Guid, ActFramework>();

        public ActConnector(INeededMapProvider neededMapProvider, ILog log)
        {
            this.log = log;
        }

        public TokenClaims Logon(string userName, string password, string database)
        {
            var framework = new ActFramework();
            // Runs before anything is stored, so a logon that throws leaves no entry in the map.
            framework.LogOn(userName, password, database);

            var claims = new TokenClaims { Database = database, UserName = userName, SessionId = Guid.NewGuid() };
            sessions[claims.SessionId] = framework;
            log.Info($"'{userName}' logged on to '{database}'");

            return claims;
        }

        public ActFramework GetInstance(TokenClaims claims)
        {
            return sessions.TryGetValue(claims.SessionId, out var framework) ? framework : null;
        }

        public int Refresh(string database)
        {
            var dropped = 0;

            // Enumerating the ConcurrentDictionary while removing from it is allowed, and
            // TryRemove fails for an id another thread already took, so each session is logged off
            // and counted once.
            foreach (var id in sessions.Where(s => s.Value.DatabaseName == database).Select(s => s.Key))
            {
                if (sessions.TryRemove(id, out var framework))
                {
                    framework.LogOff();
                    dropped++;
                }
            }

            return dropped;
        }
    }

    public interface IJsonWebTokenParser
    {
        string Create(TokenClaims claims);

        /// <summary>Null when the token is malformed or its signature fails.</summary>
        TokenClaims Parse(string token);
    }

    public class JsonWebTokenParser : IJsonWebTokenParser
    {
        private readonly string key;

        public JsonWebTokenParser(string key)
        {
            this.key = key;
        }

        public string Create(TokenClaims claims)
        {
            // Stamps the time onto the caller's own claims object before signing.
            claims.IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            return new JwtEncoder(new HMACSHA256Algorithm(), new JsonNetSerializer(), new JwtBase64UrlEncoder()).Encode(claims, key);
        }

        public TokenClaims Parse(string token)
        {
            try
            {
                return JwtBuilder.Create().WithAlgorithm(new HMACSHA256Algorithm()).WithSecret(key).MustVerifySignature().Decode<TokenClaims>(token);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
