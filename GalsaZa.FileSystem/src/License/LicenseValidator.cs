using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.ComponentModel;

namespace GalsaZa.FileSystem.License
{
    /// <summary>
    /// Checks a license string and keeps the outcome in static fields, so every caller in the
    /// process shares one result. A full check runs at most once an hour per license string. It
    /// verifies the RSA signature and product, consults a lease service for leased licenses, and
    /// compares expiry dates against the build date. An empty license instead asks a trial service,
    /// keyed by a MAC address. CheckLicenseModule answers from the cached module list without
    /// re-checking.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class LicenseValidator
    {
        /// <summary>
        /// One product entry read by ReadProductsAsync. It lets a single signed license cover
        /// several products, each with its own modules.
        /// </summary>
        private class LicenseData
        {
            public string ProductName { get; set; }

            public LicenseModule[] LicenseModules { get; set; }
        }

        /// <summary>
        /// Filled from the top-level modules element in IsSignatureValidAsync. It stays null until
        /// a license carrying that element has been read, which makes CheckLicenseModule reject
        /// every module unless licenseType still equals al.ar.D().
        /// </summary>
        internal static LicenseModule[] Modules { get; private set; }

        /// <summary>
        /// MinValue plus one hour is always earlier than now, so the first call to
        /// CheckLicenseIsValidAsync always runs the full check.
        /// </summary>
        private static DateTimeOffset lastCheckDate = DateTimeOffset.MinValue;
        private static string lastCheckedLicense = null;
        private static bool isTrialValid = false;
        private static bool isLicenseValid = false;
        private static bool isLeaseExpired = true;
        private static bool isLicenseExpired = true;
        /// <summary>
        /// MinValue means unset. CheckLicenseIsValidAsync tests subscriptionExpirationDate against
        /// MinValue to decide which of these two dates to show in the expiry message.
        /// </summary>
        private static DateTimeOffset updatesExpirationDate = DateTimeOffset.MinValue;
        private static DateTimeOffset subscriptionExpirationDate = DateTimeOffset.MinValue;
        private static string productName = null;
        /// <summary>
        /// CheckLicenseModule skips module checks while this still equals al.ar.D(), ignoring case.
        /// IsSignatureValidAsync overwrites it from the license.
        /// </summary>
        private static string licenseType = al.ar.D();
        private static string licenseDateText = null;
        private static string subscriptionExpirationDateText = null;

        /// <summary>
        /// Builds a public-only key from the base64 exponent and modulus, so it can verify
        /// signatures but not create them. Each call returns a new instance.
        /// </summary>
        private static RSA GetRSA()
        {
            RSA rsa = RSA.Create();
            RSAParameters parameters = new RSAParameters();
            parameters.Exponent = Convert.FromBase64String(al.ar.a());
            parameters.Modulus = Convert.FromBase64String(al.ar.B());
            rsa.ImportParameters(parameters);
            return rsa;
        }

        /// <summary>
        /// Works in two passes. The first scans the whole license for the signature element; the
        /// second scans only the signed fragment for product, licensee, type, modules and nested
        /// products. Every read or parse failure is reported as one InvalidLicenseException that
        /// quotes the license text. The method then matches products and finally verifies the RSA
        /// signature, returning false rather than throwing on a bad signature. As a side effect it
        /// sets productName, licenseType and Modules.
        /// </summary>
        private static async Task<bool> IsSignatureValidAsync(string license, string[] productNames)
        {
            string signedData = null;
            string signature = null;
            string licensee = null;
            string modules = null;
            bool read = false;
            List<LicenseData> products = new List<LicenseData>();
            try
            {
                // If the signed element is absent this is null, and the StringReader below throws
                // ArgumentNullException, which the catch turns into InvalidLicenseException.
                signedData = await ReadSignedDataAsync(license);

                using (StringReader stringReader = new StringReader(license))
                using (XmlReader reader = XmlReader.Create(stringReader, new XmlReaderSettings { Async = true }))
                {
                    await reader.MoveToContentAsync();
                    read = await reader.ReadAsync();
                    while (read)
                    {
                        // ReadElementContentAsStringAsync already moves the reader past the
                        // element it read. Setting read to true skips the extra ReadAsync, which
                        // would otherwise step over the following sibling.
                        read = false;
                        // LocalName is lowercased before comparison, so element names match
                        // regardless of their case in the license.
                        if (reader.NodeType == XmlNodeType.Element && reader.LocalName.ToLower() == al.ar.aB())
                        {
                            signature = await reader.ReadElementContentAsStringAsync();
                            read = true;
                        }

                        if (!read)
                        {
                            read = await reader.ReadAsync();
                        }
                    }
                }

                using (StringReader stringReader = new StringReader(signedData))
                using (XmlReader reader = XmlReader.Create(stringReader, new XmlReaderSettings { Async = true }))
                {
                    await reader.MoveToContentAsync();
                    read = await reader.ReadAsync();
                    while (read)
                    {
                        read = false;
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            string name = reader.LocalName.ToLower();
                            if (name == al.ar.ab())
                            {
                                productName = (await reader.ReadElementContentAsStringAsync()).Trim();
                                read = true;
                            }
                            else if (name == al.ar.aC())
                            {
                                licensee = (await reader.ReadElementContentAsStringAsync()).Trim();
                                read = true;
                            }
                            else if (name == al.ar.ac())
                            {
                                licenseType = (await reader.ReadElementContentAsStringAsync()).Trim();
                                read = true;
                            }
                            else if (name == al.ar.aD())
                            {
                                modules = (await reader.ReadElementContentAsStringAsync()).Trim();
                                if (!string.IsNullOrEmpty(modules))
                                {
                                    // Enum.Parse is case-sensitive and throws on an unknown or
                                    // empty name, for example a segment left by "A,,B". The catch
                                    // below turns that into an invalid-license error, so one bad
                                    // module rejects the whole license.
                                    Modules = modules.Split(',')
                                        .Select(module => (LicenseModule)Enum.Parse(typeof(LicenseModule), module.Trim()))
                                        .ToArray();
                                }
                                else
                                {
                                    Modules = new LicenseModule[0];
                                }
                                read = true;
                            }
                            else if (name == al.ar.ad())
                            {
                                products = await ReadProductsAsync(reader);
                                read = true;
                            }
                        }

                        if (!read)
                        {
                            read = await reader.ReadAsync();
                        }
                    }
                }

                // licenseType starts non-null and keeps its previous value when the license has no
                // type element, so in practice only the four other values decide this test.
                if (!(signedData != null && signature != null && productName != null && licensee != null) || licenseType == null)
                {
                    throw new InvalidLicenseException(al.ar.aE());
                }
            }
            catch
            {
                // This catch also catches the exception thrown just above, so that message is
                // replaced by this one.
                throw new InvalidLicenseException(al.ar.ae() + license + al.ar.aF());
            }

            // The license passes when any requested name equals, case-sensitively, either the
            // top-level product name or any nested product name.
            bool productFound = false;
            foreach (string name in productNames)
            {
                if (productName == name || products.Any(product => product.ProductName == name))
                {
                    productFound = true;
                    break;
                }
            }

            if (!productFound)
            {
                throw new InvalidLicenseException(al.ar.af() + productName + al.ar.aG());
            }

            bool isValid = true;
            RSA rsa = GetRSA();
            try
            {
                // The signed bytes are the UTF-16 little-endian encoding of the fragment as
                // ReadOuterXmlAsync rebuilds it, verified with SHA-1 and PKCS#1 v1.5 padding.
                // Malformed base64 or any crypto error counts as invalid instead of throwing.
                isValid = rsa.VerifyData(Encoding.Unicode.GetBytes(signedData), Convert.FromBase64String(signature), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                isValid = false;
            }
            return isValid;
        }

        /// <summary>
        /// Reads the expiration date, client id and leasing flag from the signed fragment. For
        /// leased licenses the service answer decides. A rejection throws, an acceptance returns
        /// false, and a network or parse failure falls back to the local date, or rethrows when
        /// there is none. A license that is not leased and has no date is never expired.
        /// </summary>
        private static async Task<bool> IsLeaseExpiredAsync(string license, string[] productNames)
        {
            string expirationDate = null;
            string clientId = null;
            bool read = false;
            bool isLeasing = false;
            string signedData = await ReadSignedDataAsync(license);

            if (signedData != null)
            {
                using (StringReader stringReader = new StringReader(signedData))
                using (XmlReader reader = XmlReader.Create(stringReader, new XmlReaderSettings { Async = true }))
                {
                    await reader.MoveToContentAsync();
                    read = await reader.ReadAsync();
                    while (read)
                    {
                        read = false;
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            string name = reader.LocalName.ToLower();
                            if (name == al.ar.m())
                            {
                                expirationDate = (await reader.ReadElementContentAsStringAsync()).Trim();
                                read = true;
                            }
                            else if (name == al.ar.N())
                            {
                                clientId = (await reader.ReadElementContentAsStringAsync()).Trim();
                                read = true;
                            }
                            else if (name == al.ar.n())
                            {
                                // bool.Parse throws on anything other than true or false. This
                                // call sits outside the try below, so the error propagates out of
                                // CheckLicenseIsValidAsync.
                                isLeasing = bool.Parse((await reader.ReadElementContentAsStringAsync()).Trim().ToLower());
                                read = true;
                            }
                        }

                        if (!read)
                        {
                            read = await reader.ReadAsync();
                        }
                    }
                }
            }

            if (isLeasing)
            {
                try
                {
                    using (HttpClient client = new HttpClient())
                    {
                        HttpResponseMessage response = await client.PostAsync(
                            al.ar.O(),
                            new StringContent(
                                al.ar.o() + clientId + al.ar.P() + string.Join(al.ar.p(), productNames.Select(name => string.Format(al.ar.L(), name))) + al.ar.Q(),
                                Encoding.UTF8,
                                al.ar.q()));
                        string content = await response.Content.ReadAsStringAsync();
                        // The JSON-like reply is split by hand. Braces are trimmed, items are
                        // split on al.ar.R(), and each item is split on al.ar.l(). The key is
                        // trimmed of whitespace and double quotes, but the value only of
                        // whitespace. An item with no separator or a duplicate key throws, which
                        // the general catch treats as a service failure.
                        Dictionary<string, string> result = content.TrimStart('{').TrimEnd('}')
                            .Split(new string[] { al.ar.R() }, StringSplitOptions.RemoveEmptyEntries)
                            .ToDictionary(
                                item => item.Split(new string[] { al.ar.l() }, StringSplitOptions.RemoveEmptyEntries)[0].Trim().Trim('"'),
                                item => item.Split(new string[] { al.ar.l() }, StringSplitOptions.RemoveEmptyEntries)[1].Trim());

                        // A missing key throws KeyNotFoundException, which also falls through to
                        // the local-date fallback. Convert.ToBoolean accepts "True" or "false" in
                        // any case.
                        if (!Convert.ToBoolean(result[al.ar.r()]) || Convert.ToBoolean(result[al.ar.S()]))
                        {
                            throw new InvalidLicenseException(result[al.ar.s()]);
                        }
                        return false;
                    }
                }
                catch (InvalidLicenseException)
                {
                    throw;
                }
                catch (Exception)
                {
                    if (expirationDate != null)
                    {
                        return IsExpired(expirationDate);
                    }
                    throw;
                }
            }

            if (expirationDate != null)
            {
                return IsExpired(expirationDate);
            }
            return false;
        }

        /// <summary>
        /// The special value al.ar.b() maps to MaxValue and so never expires. Any other text is
        /// parsed with the al.ar.C() culture. A date equal to the current instant is not yet
        /// expired because the comparison is strict.
        /// </summary>
        private static bool IsExpired(string date)
        {
            DateTimeOffset expirationDate;
            try
            {
                expirationDate = date == al.ar.b()
                    ? DateTimeOffset.MaxValue
                    : DateTimeOffset.Parse(date, new CultureInfo(al.ar.C()));
            }
            catch
            {
                throw new InvalidLicenseException(al.ar.c());
            }
            return expirationDate < DateTimeOffset.Now;
        }

        /// <summary>
        /// Compares dates against the build date rather than today. A subscription date expires the
        /// license for any build made on or after it. Failing that, license types other than
        /// al.ar.aA() get updates for one year and one day from the license date. A leased license
        /// is never expired here, because IsLeaseExpiredAsync judges it.
        /// </summary>
        private static async Task<bool> IsLicenseExpiredAsync(string license)
        {
            bool isLeasing = false;
            bool read = false;
            string signedData = await ReadSignedDataAsync(license);

            if (signedData != null)
            {
                using (StringReader stringReader = new StringReader(signedData))
                using (XmlReader reader = XmlReader.Create(stringReader, new XmlReaderSettings { Async = true }))
                {
                    await reader.MoveToContentAsync();
                    read = await reader.ReadAsync();
                    while (read)
                    {
                        read = false;
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            string name = reader.LocalName.ToLower();
                            if (name == al.ar.y())
                            {
                                // These text fields are static and are assigned only when the
                                // element is present. A license without them keeps the values read
                                // from the previously checked license.
                                licenseDateText = (await reader.ReadElementContentAsStringAsync()).Trim();
                                read = true;
                            }
                            else if (name == al.ar.Z())
                            {
                                subscriptionExpirationDateText = (await reader.ReadElementContentAsStringAsync()).Trim();
                                read = true;
                            }
                            else if (name == al.ar.n())
                            {
                                isLeasing = bool.Parse((await reader.ReadElementContentAsStringAsync()).Trim().ToLower());
                                read = true;
                            }
                        }

                        if (!read)
                        {
                            read = await reader.ReadAsync();
                        }
                    }
                }
            }

            if (isLeasing)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(subscriptionExpirationDateText))
            {
                try
                {
                    subscriptionExpirationDate = DateTimeOffset.Parse(subscriptionExpirationDateText, new CultureInfo(al.ar.C()));
                }
                catch
                {
                    throw new InvalidLicenseException(al.ar.z());
                }
                // Uses less-than-or-equal, so a build dated exactly on the subscription end counts
                // as expired, unlike the strict comparison in IsExpired.
                return subscriptionExpirationDate <= GetBuildDate();
            }

            if (licenseType.ToLower() != al.ar.aA())
            {
                DateTimeOffset licenseDate;
                try
                {
                    // A null licenseDateText makes Parse throw ArgumentNullException, which
                    // becomes the al.ar.aa() error.
                    licenseDate = licenseDateText == al.ar.b()
                        ? DateTimeOffset.MaxValue
                        : DateTimeOffset.Parse(licenseDateText, new CultureInfo(al.ar.C()));
                }
                catch
                {
                    throw new InvalidLicenseException(al.ar.aa());
                }
                // MaxValue is special-cased because AddYears on MaxValue would throw
                // ArgumentOutOfRangeException. Otherwise a license date D gives D plus one year
                // plus one day.
                updatesExpirationDate = licenseDate == DateTimeOffset.MaxValue
                    ? DateTimeOffset.MaxValue
                    : licenseDate.AddYears(1).AddDays(1);
                return updatesExpirationDate <= GetBuildDate();
            }

            return false;
        }

        /// <summary>
        /// Returns the whole signed element with its markup, or null when it is absent.
        /// ReadToFollowing matches the element name exactly, unlike the lowercased comparisons
        /// elsewhere. Each of the three checks calls this separately.
        /// </summary>
        private static async Task<string> ReadSignedDataAsync(string license)
        {
            using (StringReader stringReader = new StringReader(license))
            using (XmlReader reader = XmlReader.Create(stringReader, new XmlReaderSettings { Async = true }))
            {
                if (reader.ReadToFollowing(al.ar.Y()))
                {
                    return await reader.ReadOuterXmlAsync();
                }
            }
            return null;
        }

        /// <summary>
        /// There is no catch here, so a malformed global::A.A.au value surfaces as FormatException
        /// from both expiry comparisons.
        /// </summary>
        private static DateTimeOffset GetBuildDate()
        {
            return DateTimeOffset.Parse(global::A.A.au, new CultureInfo(al.ar.C()));
        }

        /// <summary>
        /// Checks against the single product name from al.ar.T().
        /// </summary>
        public static async Task CheckLicenseIsValidAsync(string license)
        {
            await CheckLicenseIsValidAsync(license, new string[] { al.ar.T() });
        }

        /// <summary>
        /// Reads only cached state and never triggers a check. Before any license has been checked,
        /// licenseType still equals al.ar.D() and every module passes.
        /// </summary>
        public static void CheckLicenseModule(LicenseModule module)
        {
            if (!licenseType.Equals(al.ar.D(), StringComparison.OrdinalIgnoreCase))
            {
                if (Modules == null || !Modules.Contains(module))
                {
                    throw new InvalidLicenseException(string.Format(al.ar.d(), module));
                }
            }
        }

        public static async Task CheckLicenseIsValidAsync(string license, string[] productNames)
        {
            // With a check at time T and the same license, a call at T plus 30 minutes reuses the
            // cached flags and a call at T plus 61 minutes re-checks. Any change to the license
            // string re-checks at once.
            if (lastCheckDate.AddHours(1) < DateTimeOffset.Now || license != lastCheckedLicense)
            {
                if (!string.IsNullOrEmpty(license))
                {
                    // Order matters, because IsSignatureValidAsync sets the licenseType that
                    // IsLicenseExpiredAsync reads. An exception thrown here leaves lastCheckDate
                    // unchanged, so the next call runs the check again.
                    isLicenseValid = await IsSignatureValidAsync(license, productNames);
                    isLeaseExpired = await IsLeaseExpiredAsync(license, productNames);
                    isLicenseExpired = await IsLicenseExpiredAsync(license);
                }
                else
                {
                    try
                    {
                        // Sends only productNames[0] with the MAC address. An empty array, no
                        // usable adapter, a network error or a reply that is not a boolean all
                        // leave the trial invalid.
                        string macAddress = GetMacAddress();
                        if (!string.IsNullOrEmpty(macAddress))
                        {
                            using (HttpClient client = new HttpClient())
                            {
                                HttpResponseMessage response = await client.PostAsync(
                                    al.ar.t(),
                                    new StringContent(
                                        al.ar.U() + productNames[0] + al.ar.u() + macAddress + al.ar.V(),
                                        Encoding.UTF8,
                                        al.ar.q()));
                                string content = await response.Content.ReadAsStringAsync();
                                isTrialValid = Convert.ToBoolean(content);
                            }
                        }
                        else
                        {
                            isTrialValid = false;
                        }
                    }
                    catch
                    {
                        isTrialValid = false;
                    }
                }

                // Runs after both branches, so a trial answer is cached for an hour just as a
                // license result is.
                lastCheckedLicense = license;
                lastCheckDate = DateTimeOffset.Now;
            }

            if (!string.IsNullOrEmpty(license))
            {
                if (!isLicenseValid)
                {
                    throw new InvalidLicenseException(al.ar.v());
                }
                if (isLeaseExpired)
                {
                    throw new InvalidLicenseException(al.ar.W());
                }
                if (isLicenseExpired)
                {
                    // The message shows the subscription end when one was parsed, and otherwise
                    // the updates end.
                    DateTimeOffset expirationDate = subscriptionExpirationDate != DateTimeOffset.MinValue
                        ? subscriptionExpirationDate
                        : updatesExpirationDate;
                    throw new InvalidLicenseException(string.Format(al.ar.w(), expirationDate.ToString(al.ar.X())));
                }
            }
            else if (!isTrialValid)
            {
                throw new InvalidLicenseException(al.ar.x());
            }
        }

        /// <summary>
        /// Picks the first adapter that is up, whose description does not contain al.ar.M(), and
        /// that has a non-empty address. PhysicalAddress.ToString gives hex digits with no
        /// separators. Returns null when no adapter qualifies.
        /// </summary>
        private static string GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up && !networkInterface.Description.Contains(al.ar.M()))
                .Select(networkInterface => networkInterface.GetPhysicalAddress().ToString())
                .Where(address => !string.IsNullOrEmpty(address))
                .FirstOrDefault();
        }

        /// <summary>
        /// Expects the reader on the products element and reads until its end tag or the end of
        /// input. Unknown module names are dropped silently here, while the top-level list rejects
        /// them. A product is added only when its closing tag is reached.
        /// </summary>
        private static async Task<List<LicenseData>> ReadProductsAsync(XmlReader reader)
        {
            List<LicenseData> products = new List<LicenseData>();
            while (await reader.ReadAsync())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName.Equals(al.ar.ag(), StringComparison.OrdinalIgnoreCase))
                {
                    LicenseData product = new LicenseData();
                    bool read = await reader.ReadAsync();
                    while (read)
                    {
                        read = false;
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            string name = reader.LocalName.ToLower();
                            if (name == al.ar.aH())
                            {
                                product.ProductName = (await reader.ReadElementContentAsStringAsync()).Trim();
                                read = true;
                            }
                            else if (name == al.ar.aD())
                            {
                                string modules = (await reader.ReadElementContentAsStringAsync()).Trim();
                                product.LicenseModules = modules.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(module => module.Trim())
                                    .Where(module => Enum.TryParse<LicenseModule>(module, out _))
                                    .Select(module => (LicenseModule)Enum.Parse(typeof(LicenseModule), module))
                                    .ToArray();
                                read = true;
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName.Equals(al.ar.ag(), StringComparison.OrdinalIgnoreCase))
                        {
                            products.Add(product);
                            // Leaves only the inner loop; the outer ReadAsync moves on past this
                            // product's end tag.
                            break;
                        }

                        if (!read)
                        {
                            read = await reader.ReadAsync();
                        }
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName.Equals(al.ar.ad(), StringComparison.OrdinalIgnoreCase))
                {
                    // Stops with the reader on the products end tag. The caller then sets read to
                    // true, which is harmless because that node is not an element and the next
                    // pass calls ReadAsync.
                    break;
                }
            }
            return products;
        }
    }
}
