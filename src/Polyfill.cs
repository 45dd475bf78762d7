/*
 * Members of newer .NET that the add-in calls and the Polyfill package does not give on .NET
 * Framework: double.IsFinite and RSA.ImportFromPem for a PEM public key (read by BouncyCastle).
 */
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

static class PolyfillExtensions
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(RSA rsa)
    {
        public void ImportFromPem(string input) =>
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaKeyParameters)new PemReader(new StringReader(input)).ReadObject()));
    }
}
