using System;
using act.web.api.Models;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;

namespace act.web.api.Auth
{
    public interface IJsonWebTokenParser
    {
        /// <summary>A signed token of the claims, issued now.</summary>
        string Create(TokenClaims claims);

        /// <summary>The token's claims, or null when it is malformed or its signature fails.</summary>
        TokenClaims Parse(string token);
    }

    /// <summary>Signs and checks bearer tokens with HS256 and the bearer key.</summary>
    public class JsonWebTokenParser : IJsonWebTokenParser
    {
        private readonly string key;
        private readonly IJsonSerializer serializer = new JsonNetSerializer();

        public JsonWebTokenParser(string key)
        {
            this.key = key;
        }

        public string Create(TokenClaims claims)
        {
            claims.IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            return new JwtEncoder(new HMACSHA256Algorithm(), serializer, new JwtBase64UrlEncoder()).Encode(claims, key);
        }

        public TokenClaims Parse(string token)
        {
            try
            {
                return new JwtDecoder(serializer, new JwtValidator(serializer, new UtcDateTimeProvider()), new JwtBase64UrlEncoder(), new HMACSHA256Algorithm())
                    .DecodeToObject<TokenClaims>(token, key, true);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
