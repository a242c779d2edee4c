/*
 * Summarizes a server certificate: subject and issuer names, a UTC validity window, and
 * thumbprints kept as string key/value pairs.
 */
using System;
using System.Collections.Generic;

namespace Vallalin.Common.ApiModels.ServerCertificate
{
    public class Certificate
    {
        public DistinguishedName Subject { get; set; }

        public DistinguishedName Issuer { get; set; }

        public DateTime IssueDateUtc { get; set; }

        public DateTime ExpirationDateUtc { get; set; }

        public Dictionary<string, string> Thumbprints { get; set; }
    }
}
