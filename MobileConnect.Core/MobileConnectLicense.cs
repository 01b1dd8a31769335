/*
 * A license type serialized as XML under a fixed default namespace. Sanitize reads a stored
 * license file, rewrites older root element names and namespaces so the file deserializes as this
 * type, and writes it back. It writes nothing back when the file is empty. Two setters mark a
 * license as the free or demo edition through its serial and part numbers.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using SELVEREN.Common.Licensing;
using System.IO;
using System.Text.RegularExpressions;

namespace MobileConnect.Core
{
	[XmlRoot(ElementName = "MobileConnectLicense", Namespace = "http://www.velvizasys.com/schema/RemoteAccess/license", IsNullable = false)]
	public class MobileConnectLicense : SELVEREN.Common.Licensing.License
	{
		/// <summary>
		/// DemoVersion equals Config.LicenseDemoPartNumber, so licenses marked here are recognised
		/// by IsLicenseDemo.
		/// </summary>
		private static readonly string FreeVersion = "111111";
		private static readonly string DemoVersion = "111112";

		private string _bingImageryKey;

		public string BingImageryKey
		{
			get { return _bingImageryKey; }
			set { _bingImageryKey = value; }
		}

		/// <summary>
		/// Matches any xmlns attribute whose value ends in license; the match ignores case where it
		/// is applied.
		/// </summary>
		private static string _rootNsRegex = "xmlns=\".*license\"";

        public override XmlSerializerNamespaces GetXmlNamespaces()
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // The empty prefix makes this the default namespace, so elements are written without a
            // prefix.
            ns.Add(string.Empty, "http://www.velvizasys.com/schema/RemoteAccess/license");

            return ns;
        }

        public override void Sanitize(string filePath)
        {
            var contents = "";
            using(var sr = new StreamReader(filePath))
            {
                contents = sr.ReadToEnd();
            }

            if (string.IsNullOrEmpty(contents))
                return;

            contents = SanitizeContents(contents);
            // Passing false overwrites the file instead of appending.
            using (var sw = new StreamWriter(filePath, false))
            {
                sw.Write(contents);
            }
        }

        public override string SanitizeContents(string contents)
        {
            var sanitizedFileContents = Regex.Replace(contents, _rootNsRegex, @"xmlns=""http://www.velvizasys.com/schema/RemoteAccess/license""", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            sanitizedFileContents = sanitizedFileContents.Replace(@"IntuiTraceActivationInfo", @"MobileConnectLicense");
            sanitizedFileContents = sanitizedFileContents.Replace(@"<License", @"<MobileConnectLicense");
            sanitizedFileContents = sanitizedFileContents.Replace(@"</License", @"</MobileConnectLicense");
            // The namespace is added only when no xmlns appears anywhere, and only to a bare
            // MobileConnectLicense start tag without attributes.
            if (sanitizedFileContents.IndexOf("xmlns") < 0)
            {
                sanitizedFileContents = Regex.Replace(sanitizedFileContents, @"<MobileConnectLicense>", @"<MobileConnectLicense xmlns=""http://www.velvizasys.com/schema/RemoteAccess/license"">");
            }
            return sanitizedFileContents;
        }

        public override void UpdateFromLicenseResponse(LicenseResponse response)
        {
            base.UpdateFromLicenseResponse(response);
            var responseXml = response.ResponseXml;
            // Don't do anything for now.
        }


		public void SetPartNumberToFreeVersion()
		{
			SerialNumber = "Free";
			PartNumber = FreeVersion;
		}
		public void SetPartNumberToDemoVersion()
		{
			SerialNumber = "Demo";
			PartNumber = DemoVersion;
		}
    }
}
