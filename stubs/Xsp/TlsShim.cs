// Stand-in for the five Mono.Security.Protocol.Tls types that Debian's xsp4 4.2 references and
// Mono 6.8's Mono.Security no longer has. HTTPS is not supported: SslServerStream throws.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Mono.Security.Protocol.Tls
{
    public enum SecurityProtocolType { Default = -1073741824, Ssl2 = 12, Ssl3 = 48, Tls = 192 }

    public delegate AsymmetricAlgorithm PrivateKeySelectionCallback(X509Certificate certificate, string targetHost);

    public delegate bool CertificateValidationCallback(X509Certificate certificate, int[] certificateErrors);

    public abstract class SslStreamBase : MemoryStream
    {
        /// <summary>
        /// Fixed at 0 here; Mono.Security reports the negotiated cipher and key-exchange strengths.
        /// </summary>
        public int CipherStrength { get { return 0; } }
        public int KeyExchangeStrength { get { return 0; } }
    }

    public class SslServerStream : SslStreamBase
    {
        public SslServerStream(Stream stream, X509Certificate serverCertificate, bool clientCertificateRequired, bool ownsStream)
        {
            throw new NotSupportedException("HTTPS is not supported by this xsp4 build.");
        }
        public PrivateKeySelectionCallback PrivateKeyCertSelectionDelegate { get; set; }
        public CertificateValidationCallback ClientCertValidationDelegate { get; set; }
    }
}
