/*
 * Loads a certificate kept as a string in the assembly's resources, checks server certificates
 * against that certificate's hash, and reads a license file and a credential file from a folder
 * named in the local machine registry. RegistryHelper builds every registry path from an ERP
 * version, platform and instance. PrilicHelper and PrisecleHelper both build the same instance
 * subkey and read the same folder value from it, then add their own file name. CertificateHelper
 * feeds MyX509ServerCertificateValidator, whose constructor reads the certificate's hash once.
 * Several public entry points first pass their calling assembly to CallerAuthorizer.x.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Xml;

namespace Drarotro.Cloud.Security
{
    public static class CertificateHelper
    {
        /// <summary>
        /// Returns the resource certificate imported with MachineKeySet, so any private key goes to
        /// the machine key store rather than the current user's.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificate()
        {
            CallerAuthorizer.x(Assembly.GetCallingAssembly());
            // A new ResourceManager is built on each call over this assembly's resources; the
            // resource name and the entry key are both taken from CallerGuard.am.
            ResourceManager resources = new ResourceManager(CallerGuard.am(156460072), Assembly.GetExecutingAssembly());
            string thumbprint = resources.GetString(CallerGuard.am(156460052));
            return ImportCertificate(thumbprint, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet);
        }
        
        /// <summary>
        /// Same resource and steps as GetCertificate, but imports with UserKeySet, so any private
        /// key is kept in the current user's key store.
        /// </summary>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetCertificatePersonal()
        {
            CallerAuthorizer.x(Assembly.GetCallingAssembly());
            ResourceManager resources = new ResourceManager(CallerGuard.am(156460072), Assembly.GetExecutingAssembly());
            string thumbprint = resources.GetString(CallerGuard.am(156460052));
            return ImportCertificate(thumbprint, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet);
        }

        /// <summary>
        /// The resource text first goes through ConstantsHolder.an and must then be hex that
        /// HexToBytes turns into certificate bytes.
        /// </summary>
        private static System.Security.Cryptography.X509Certificates.X509Certificate2 ImportCertificate(string encoded, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags storageFlags)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2();
            string decoded = ConstantsHolder.an(encoded, CallerGuard.am(156460152));
            // The second argument of this Import overload is the password used to open the
            // certificate data.
            certificate.Import(HexToBytes(decoded), CallerGuard.am(156460124), storageFlags);
            return certificate;
        }

        /// <summary>
        /// Reads each two hex digits as one byte, in either letter case, so "0aFF" gives { 0x0A,
        /// 0xFF } and the result is half the input length.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int index = 0; index < hex.Length; index += 2)
            {
                bytes[index / 2] = Convert.ToByte(hex.Substring(index, 2), 16);
            }
            return bytes;
        }
    }
}
namespace Drarotro.Cloud.Security
{
    /// <summary>
    /// Accepts a certificate whose hash is in a list, and otherwise falls back to the framework's
    /// peer or chain trust checks as the two flags choose.
    /// </summary>
    public class MyX509ServerCertificateValidator : System.IdentityModel.Selectors.X509CertificateValidator
    {
        private System.Collections.Generic.List<string> m_ValidCertificatesHashString;
        private bool m_PeerTrust;
        private bool m_ChainTrust;
        /// <summary>
        /// Seeds the list with the hash of the certificate from CertificateHelper.GetCertificate
        /// and turns both trust modes on. Construction therefore fails if that certificate cannot
        /// be loaded.
        /// </summary>
        public MyX509ServerCertificateValidator()
        {
            CallerAuthorizer.x(Assembly.GetCallingAssembly());
            this.ValidCertificatesHashString = new System.Collections.Generic.List<string>();
            this.ValidCertificatesHashString.Add(CertificateHelper.GetCertificate().GetCertHashString());
            this.PeerTrust = true;
            this.ChainTrust = true;
        }
        
        public System.Collections.Generic.List<string> ValidCertificatesHashString
        {
            get
            {
                return this.m_ValidCertificatesHashString;
            }
            set
            {
                this.m_ValidCertificatesHashString = value;
            }
        }

        public bool PeerTrust
        {
            get
            {
                return this.m_PeerTrust;
            }
            set
            {
                this.m_PeerTrust = value;
            }
        }

        public bool ChainTrust
        {
            get
            {
                return this.m_ChainTrust;
            }
            set
            {
                this.m_ChainTrust = value;
            }
        }
        
        /// <summary>
        /// Returns quietly when the certificate is accepted. The built-in validators signal a
        /// rejection by throwing, and the final branch throws as well.
        /// </summary>
        public override void Validate(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(CallerGuard.am(156460183));
            }
            foreach (string certhash in this.ValidCertificatesHashString)
            {
                // GetCertHashString gives an upper-case hex string, and the comparison ignores
                // case, so list entries may be written in lower case.
                if (certificate.GetCertHashString().Equals(certhash, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            // Reached only when no hash matched. With both flags on, passing either the peer test
            // or the chain test is enough.
            if (this.PeerTrust && this.ChainTrust)
            {
                System.IdentityModel.Selectors.X509CertificateValidator.PeerOrChainTrust.Validate(certificate);
                return;
            }
            if (this.PeerTrust)
            {
                System.IdentityModel.Selectors.X509CertificateValidator.PeerTrust.Validate(certificate);
                return;
            }
            if (this.ChainTrust)
            {
                System.IdentityModel.Selectors.X509CertificateValidator.ChainTrust.Validate(certificate);
                return;
            }
            else
            {
                // With both flags off, the hash list is the only way to be accepted, so every
                // other certificate is rejected here.
                throw new System.IdentityModel.Tokens.SecurityTokenValidationException(CallerGuard.am(156460257));
            }
        }
    }
}
namespace Drarotro.Cloud.Security
{
    /// <summary>
    /// Holds a parsed license XML document and the client id taken from it.
    /// </summary>
    public class Prilic
    {
        private System.Xml.XmlDocument m_License;
        private string m_ClientId;
        public Prilic()
        {
        }
        
        public System.Xml.XmlDocument License
        {
            get
            {
                return this.m_License;
            }
            set
            {
                this.m_License = value;
            }
        }

        public string ClientId
        {
            get
            {
                return this.m_ClientId;
            }
            set
            {
                this.m_ClientId = value;
            }
        }
    }
    public static class PrilicHelper
    {
        /// <summary>
        /// Returns null when the file is missing or when any step of reading or parsing it throws,
        /// so callers must check for null.
        /// </summary>
        public static Prilic ReadPrilicFile(string erpVersion, string erpPlatform, string erpInstance)
        {
            // The instance subkey is the ERP folder name, a separator from CallerGuard.am, the
            // instance and a suffix. The same pattern appears in PrisecleHelper and in
            // ReadErpRegistryKeyValue.
            string registrySubKey = RegistryHelper.GetRegistryFolder(erpVersion, erpPlatform) + CallerGuard.am(156460231) + erpInstance + CallerGuard.am(156460255);
            // The registry value is a folder; the license file name is added to it, so the
            // variable holds a file path.
            string drarotroFolder = RegistryHelper.ReadErpRegistryValue(registrySubKey, CallerGuard.am(156460242)) + CallerGuard.am(156460351);
            char[] trimChars;
            string fileContent;
            string[] fileContentSplit;
            string licStr;
            if (File.Exists(drarotroFolder))
            {
                try
                {
                    // A one-element char array holds '\0', so only NUL characters are trimmed from
                    // both ends.
                    trimChars = new char[1];
                    fileContent = File.ReadAllText(drarotroFolder, System.Text.Encoding.UTF8).Trim(trimChars);
                    // The text is expected as "prefix-base64". For "abc-PFg+" the second piece
                    // "PFg+" is used, and text without a '-' throws and gives null.
                    fileContentSplit = fileContent.Split(new char[] { '-' });
                    licStr = fileContentSplit[1].Trim();
                    Prilic prilic = new Prilic();
                    prilic.License = new XmlDocument();
                    // With no resolver, external DTDs and entities in the license XML are not
                    // fetched.
                    prilic.License.XmlResolver = null;
                    prilic.License.LoadXml(System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(licStr)));
                    // A missing node or attribute throws a NullReferenceException, which the catch
                    // turns into null.
                    prilic.ClientId = prilic.License.SelectSingleNode(CallerGuard.am(156460297)).Attributes[CallerGuard.am(156460311)].Value;
                    return prilic;
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }
    }
}
namespace Drarotro.Cloud.Security
{
    /// <summary>
    /// Holds a server, user and password decoded from the credential file, plus a display name for
    /// the instance.
    /// </summary>
    public class Prisecle
    {
        private string m_Server;
        private string m_User;
        private string m_Password;
        private string m_Name;
        public Prisecle()
        {
        }
        
        public string Server
        {
            get
            {
                return this.m_Server;
            }
            set
            {
                this.m_Server = value;
            }
        }

        public string User
        {
            get
            {
                return this.m_User;
            }
            set
            {
                this.m_User = value;
            }
        }

        public string Password
        {
            get
            {
                return this.m_Password;
            }
            set
            {
                this.m_Password = value;
            }
        }

        public string Name
        {
            get
            {
                return this.m_Name;
            }
            set
            {
                this.m_Name = value;
            }
        }
    }
    public static class PrisecleHelper
    {
        /// <summary>
        /// Swaps each adjacent pair of characters in turn. For example "abcd" becomes "bacd" after
        /// the first pair and "badc" after the second. A trailing odd character is left where it
        /// is.
        /// </summary>
        private static string SwapPairs(string text)
        {
            {
                int position;
                string character;
                int pair = 1;
                for (; pair <= text.Length / 2; pair++)
                {
                    position = (pair - 1) * 2;
                    character = text.Substring(position + 1, 1);
                    text = text.Remove(position + 1, 1);
                    text = text.Insert(position, character);
                }
            }
            return text;
        }
        
        /// <summary>
        /// Rotates each full group of three characters one place left, so "066" becomes "660";
        /// characters after the last full triple are left alone.
        /// </summary>
        private static string RotateTriples(string text)
        {
            {
                int position;
                string triple, rotated;
                int group = 1;
                for (; group <= text.Length / 3; group++)
                {
                    position = (group - 1) * 3;
                    triple = text.Substring(position, 3);
                    text = text.Remove(position, 3);
                    rotated = triple.Substring(1, 1) + triple.Substring(2, 1) + triple.Substring(0, 1);
                    text = text.Insert(position, rotated);
                }
            }
            return text;
        }
        
        /// <summary>
        /// Keeps only the three-digit groups whose value is 523 or less and prepends each one, so
        /// the kept groups come out in reverse order. For example "100600200" becomes "200100". A
        /// group that is not a number makes int.Parse throw.
        /// </summary>
        private static string ReverseValidCodes(string text)
        {
            int position;
            string triple;
            string result = string.Empty;
            for (int group = 1; group <= text.Length / 3; group++)
            {
                position = (group - 1) * 3;
                triple = text.Substring(position, 3);
                if (int.Parse(triple, System.Globalization.CultureInfo.CurrentCulture) <= 523)
                {
                    result = triple + result;
                }
            }
            return result;
        }
        
        /// <summary>
        /// Subtracts each group's 1-based position from its three-digit value to get a character
        /// code. For example "066068" gives 66-1=65 'A' and 68-2=66 'B', so "AB".
        /// </summary>
        private static string ToCharacters(string text)
        {
            string result = string.Empty;
            {
                int position;
                string triple;
                int group = 1;
                for (; group <= text.Length / 3; group++)
                {
                    position = (group - 1) * 3;
                    triple = text.Substring(position, 3);
                    result = result + Convert.ToChar(int.Parse(triple, System.Globalization.CultureInfo.CurrentCulture) - group);
                }
            }
            return result;
        }
        
        /// <summary>
        /// The text must be exactly three characters for each character of the field, otherwise the
        /// field is empty. The four steps run in this order, and in ToCharacters the positions
        /// count only the groups that ReverseValidCodes kept. Traced example: "606601" gives
        /// "066610" after SwapPairs, "660106" after RotateTriples and "106" after
        /// ReverseValidCodes, which ToCharacters turns into code 105.
        /// </summary>
        private static string DecodeField(string text, int size)
        {
            if (size * 3 != text.Length)
            {
                return string.Empty;
            }
            text = SwapPairs(text);
            text = RotateTriples(text);
            text = ReverseValidCodes(text);
            return ToCharacters(text);
        }
        
        /// <summary>
        /// Fixed layout: characters 0–149 hold the server, 150–209 the user and 210–329 the
        /// password. Each slice has exactly three times its field size, so the length check in
        /// DecodeField always passes here. Text shorter than 330 characters makes Substring throw.
        /// </summary>
        private static Prisecle DecodePrisecle(string text, string instance)
        {
            Prisecle prisecle = new Prisecle();
            prisecle.User = DecodeField(text.Substring(150, 60), 20);
            prisecle.Password = DecodeField(text.Substring(210, 120), 40);
            prisecle.Server = DecodeField(text.Substring(0, 150), 50);
            prisecle.Name = instance;
            return prisecle;
        }
        
        /// <summary>
        /// Unlike ReadPrilicFile, nothing here is caught, so a missing credential file or an
        /// unparsable digit group throws to the caller. ExistsPrisecleFile can be called first.
        /// </summary>
        public static Prisecle ReadPrisecleFile(string erpVersion, string erpPlatform, string erpInstance)
        {
            CallerAuthorizer.x(Assembly.GetCallingAssembly());
            string registrySubKey = RegistryHelper.GetRegistryFolder(erpVersion, erpPlatform) + CallerGuard.am(156460231) + erpInstance + CallerGuard.am(156460255);
            string drarotroFolder = RegistryHelper.ReadErpRegistryValue(registrySubKey, CallerGuard.am(156460242)) + CallerGuard.am(156460392);
            string encrypted = File.ReadAllText(drarotroFolder);
            string nameFilePath = RegistryHelper.ReadErpRegistryValue(registrySubKey, CallerGuard.am(156460242)) + CallerGuard.am(156460404);
            // Default name, used when no name file is present.
            string name = CallerGuard.am(156460355);
            if (File.Exists(nameFilePath))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(nameFilePath);
                // The name is the inner text of the document's first child node.
                name = xmlDocument.ChildNodes[0].InnerText;
            }
            return DecodePrisecle(encrypted, name);
        }
        
        /// <summary>
        /// Builds the same credential-file path as ReadPrisecleFile and only checks that the file
        /// exists.
        /// </summary>
        public static bool ExistsPrisecleFile(string erpVersion, string erpPlatform, string instanceName)
        {
            CallerAuthorizer.x(Assembly.GetCallingAssembly());
            string registrySubKey = RegistryHelper.GetRegistryFolder(erpVersion, erpPlatform) + CallerGuard.am(156460231) + instanceName + CallerGuard.am(156460255);
            string drarotroFolder = RegistryHelper.ReadErpRegistryValue(registrySubKey, CallerGuard.am(156460242)) + CallerGuard.am(156460392);
            return File.Exists(drarotroFolder);
        }
    }
}
namespace Drarotro.Cloud.Security
{
    public static class RegistryHelper
    {
        public static IEnumerable<string> ListKeys(string subKey)
        {
            return ListKeys(subKey, null);
        }
        
        /// <summary>
        /// Lists subkey names under the local machine hive, using the same optional path segment as
        /// ReadErpRegistryValue. The filter is applied lazily through Where.
        /// </summary>
        public static IEnumerable<string> ListKeys(string subKey, Func<string, bool> keyFilter)
        {
            IEnumerable<string> result = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(GetLocalMachineSubKey(subKey)).GetSubKeyNames();
            
            if (keyFilter != null)
            {
                return result.Where(k => keyFilter(k));
            }
            else
            {
                return result;
            }
        }
        
        /// <summary>
        /// Builds a local machine path from a fixed prefix, an extra segment when HasNodePrefix is
        /// true, a separator and the given subkey. HasNodePrefix reads the registry again on every
        /// call.
        /// </summary>
        public static string ReadErpRegistryValue(string registrySubkey, string key)
        {
            StringBuilder registrySubKey = new StringBuilder(CallerGuard.am(156460370));
            if (HasNodePrefix())
            {
                registrySubKey.Append(CallerGuard.am(156460450));
            }
            registrySubKey.Append(CallerGuard.am(156460429) + registrySubkey);
            return ReadRegistryValue(Microsoft.Win32.Registry.LocalMachine, registrySubKey.ToString(), key);
        }
        
        public static string ReadErpRegistryKeyValue(string erpVersion, string erpPlatform, string instance, string key)
        {
            string erpPath = GetRegistryFolder(erpVersion, erpPlatform) + CallerGuard.am(156460231) + instance + CallerGuard.am(156460255);
            return ReadErpRegistryValue(erpPath, key);
        }
        
        /// <summary>
        /// Returns an empty string for null or empty arguments and for a missing subkey. A missing
        /// value makes ToString throw a NullReferenceException, which the catch also turns into an
        /// empty string. Otherwise it returns the value's ToString.
        /// </summary>
        public static string ReadRegistryValue(Microsoft.Win32.RegistryKey registryKey, string registrySubkey, string key)
        {
            if (string.IsNullOrEmpty(registrySubkey) || string.IsNullOrEmpty(key) || registryKey == null)
            {
                return string.Empty;
            }
            try
            {
                Microsoft.Win32.RegistryKey registrySubKey = registryKey.OpenSubKey(registrySubkey);
                return registrySubKey == null ? string.Empty : registrySubKey.GetValue(key).ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Adds a platform marker and then a version marker to a fixed base. A platform or version
        /// that matches no constant adds nothing for that part; for example, the first platform
        /// match adds 'E' and nothing else is added if the version is unknown.
        /// </summary>
        public static string GetRegistryFolder(string erpVersion, string erpPlatform)
        {
            StringBuilder erpFolder = new StringBuilder(CallerGuard.am(156460446));
            if (erpPlatform == CallerGuard.am(156460439))
            {
                erpFolder.Append('E');
            }
            else if (erpPlatform == CallerGuard.am(156460519))
            {
                erpFolder.Append('P');
            }
            else if (erpPlatform == CallerGuard.am(156460530))
            {
                erpFolder.Append(CallerGuard.am(156460508));
            }
            if (erpVersion == CallerGuard.am(156460501))
            {
                erpFolder.Append(CallerGuard.am(156460598));
            }
            else if (erpVersion == CallerGuard.am(156460584))
            {
                erpFolder.Append(CallerGuard.am(156460552));
            }
            else if (erpVersion == CallerGuard.am(156460579))
            {
                erpFolder.Append(CallerGuard.am(156460546));
            }
            return erpFolder.ToString();
        }
        
        /// <summary>
        /// Same composition as ReadErpRegistryValue but with no separator before the subkey.
        /// </summary>
        private static string GetLocalMachineSubKey(string registrySubKey)
        {
            StringBuilder sb = new StringBuilder(CallerGuard.am(156460370));
            if (HasNodePrefix())
            {
                sb.Append(CallerGuard.am(156460450));
            }
            sb.Append(registrySubKey);
            return sb.ToString();
        }
        
        /// <summary>
        /// True unless the value read from the local machine registry equals the compared constant
        /// from CallerGuard.am.
        /// </summary>
        private static bool HasNodePrefix()
        {
            string result = ReadRegistryValue(Microsoft.Win32.Registry.LocalMachine, CallerGuard.am(156460564), CallerGuard.am(156460631));
            return !result.Equals(CallerGuard.am(156460724));
        }
    }
}
