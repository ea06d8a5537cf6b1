using System.Security.Cryptography.X509Certificates;

namespace ZenviVioUi.Models
{
    public class CertificateKeyPair
    {
        public X509Certificate2 Certificate { get; set; }
        public PrivateKey PrivateKey { get; set; }
    }

    public class PrivateKey
    {
        public string Label { get; set; }
        public string Id { get; set; }
        public long RemainingUses { get; set; }
    }

    /// <summary>
    /// An element that stands for one node of the repository.
    /// </summary>
    public interface IAddressableElement
    {
        string NodePath { get; }
    }
}
