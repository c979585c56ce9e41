using System;

namespace act.web.api.Models
{
    public class TokenClaims
    {
        public string Database { get; set; }

        public string UserName { get; set; }

        public Guid SessionId { get; set; }

        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public long IssuedAt { get; set; }
    }
}
