/*
 * Claims signed into each token; SessionId picks the live framework session.
 */
using System;

namespace act.web.api.Models
{
    public class TokenClaims
    {
        public string Database { get; set; }

        public string UserName { get; set; }

        public Guid SessionId { get; set; }

        /// <summary>Unix seconds.</summary>
        public long IssuedAt { get; set; }
    }
}
