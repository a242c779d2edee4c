// Replacement for Standard.Licensing.License, LicenseType and the licence builder (the
// Standard.Licensing package is not served here). A licence is a type, product features and
// additional attributes, signed with ECDSA P-256 / SHA-256 over the licence XML without its
// Signature element. ToString() gives that XML with the signature; Load(string) reads it back.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Standard.Licensing.Validation;

namespace Standard.Licensing
{
    public enum LicenseType
    {
        /// <summary>
        /// Standard is the only member here, while Standard.Licensing also has Trial, so Load
        /// throws ArgumentException on a licence whose Type is Trial.
        /// </summary>
        Standard
    }

    public class License
    {
        internal LicenseType Type = LicenseType.Standard;
        internal string Signature;

        public LicenseAttributeSet ProductFeatures { get; } = new LicenseAttributeSet("ProductFeatures", "Feature");

        public LicenseAttributeSet AdditionalAttributes { get; } = new LicenseAttributeSet("LicenseAttributes", "Attribute");

        public static LicenseBuilder New() => new LicenseBuilder();

        public static License Load(string xml)
        {
            var root = XElement.Parse(xml);
            var license = new License { Type = Enum.Parse<LicenseType>((string)root.Element("Type")) };
            license.ProductFeatures.Read(root);
            license.AdditionalAttributes.Read(root);
            license.Signature = (string)root.Element("Signature");
            return license;
        }

        public IValidationChain Validate() => new ValidationChain(this);

        public override string ToString()
        {
            var xml = ToXml();
            if (Signature != null)
                xml.Add(new XElement("Signature", Signature));
            return xml.ToString();
        }

        internal XElement ToXml() =>
            new XElement("License", new XElement("Type", Type), ProductFeatures.ToXml(), AdditionalAttributes.ToXml());

        internal byte[] SignedBytes() => Encoding.UTF8.GetBytes(ToXml().ToString(SaveOptions.DisableFormatting));

        internal bool VerifySignature(string publicKey)
        {
            if (string.IsNullOrEmpty(publicKey) || string.IsNullOrEmpty(Signature))
                return false;
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
                return ecdsa.VerifyData(SignedBytes(), Convert.FromBase64String(Signature), HashAlgorithmName.SHA256);
            }
            catch (Exception e) when (e is CryptographicException or FormatException)
            {
                return false;
            }
        }
    }

    /// <summary>Named string values of a licence (its product features or additional attributes).</summary>
    public class LicenseAttributeSet
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly string _element, _item;

        internal LicenseAttributeSet(string element, string item)
        {
            _element = element;
            _item = item;
        }

        public IDictionary<string, string> GetAll() => new Dictionary<string, string>(_values);

        public string Get(string name) => _values.TryGetValue(name, out var value) ? value : null;

        public bool Contains(string name) => _values.ContainsKey(name);

        internal void AddAll(IDictionary<string, string> values)
        {
            foreach (var pair in values)
                _values[pair.Key] = pair.Value ?? string.Empty;
        }

        internal XElement ToXml() =>
            new XElement(_element, _values.Select(x => new XElement(_item, new XAttribute("name", x.Key), x.Value)));

        internal void Read(XElement license)
        {
            foreach (var item in license.Element(_element)?.Elements(_item) ?? Enumerable.Empty<XElement>())
                _values[(string)item.Attribute("name")] = item.Value;
        }
    }

    public class LicenseBuilder
    {
        private readonly License _license = new License();

        public LicenseBuilder As(LicenseType type)
        {
            _license.Type = type;
            return this;
        }

        public LicenseBuilder WithProductFeatures(IDictionary<string, string> features)
        {
            _license.ProductFeatures.AddAll(features);
            return this;
        }

        public LicenseBuilder WithAdditionalAttributes(IDictionary<string, string> attributes)
        {
            _license.AdditionalAttributes.AddAll(attributes);
            return this;
        }

        /// <summary>
        /// Signs with a private key made by KeyPair.ToEncryptedPrivateKeyString(passPhrase); a wrong
        /// pass phrase throws CryptographicException.
        /// </summary>
        public License CreateAndSignWithPrivateKey(string privateKey, string passPhrase)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportEncryptedPkcs8PrivateKey(passPhrase, Convert.FromBase64String(privateKey), out _);
            _license.Signature = Convert.ToBase64String(ecdsa.SignData(_license.SignedBytes(), HashAlgorithmName.SHA256));
            return _license;
        }
    }
}
