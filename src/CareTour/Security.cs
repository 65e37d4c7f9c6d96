/*
 * Extracts the DNS names from an X.509 certificate's subject alternative name extension. It
 * formats the extension as readable text and picks out the matching lines with a regular
 * expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CareTour
{
    public static class Security
    {
        public static IEnumerable<String> ParseSubjectAlternativeNames(this X509Certificate2 cert)
        {
            var sanRex = new System.Text.RegularExpressions.Regex(@"^DNS Name=(.*)", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            return cert.Extensions
                       .Cast<X509Extension>()
                       .Where(ext => String.Equals(ext.Oid.Value, /*szOID_SUBJECT_ALT_NAME2*/"2.5.29.17", StringComparison.Ordinal))
                       .Select(ext => new { ext, data = new System.Security.Cryptography.AsnEncodedData(ext.Oid, ext.RawData) })
                       .Select(a => new { a, text = a.data.Format(multiLine: true) })
                       .SelectMany(a => a.text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), (a, line) => new { a, line })
                       .Select(a => new { a, match = sanRex.Match(a.line) })
                       .Where(a => a.match.Success && a.match.Groups.Count > 0 && !String.IsNullOrEmpty(a.match.Groups[1].Value))
                       .Select(a => a.match.Groups[1].Value);
        }
    }
}
