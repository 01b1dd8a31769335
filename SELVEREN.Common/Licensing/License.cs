/*
 * Holds a licensee's contact details and license terms as XML-serializable properties, each mapped
 * to a fixed element name, and leaves the XML namespaces to each subclass. Subclasses may override
 * the two sanitize hooks, which by default change nothing. They may also override
 * UpdateFromLicenseResponse, which copies the server-issued terms from a LicenseResponse onto the
 * license.
 */
using System;
using System.Xml.Serialization;

namespace SELVEREN.Common.Licensing
{
	public abstract class License
	{
		[XmlElement("address")]
		public string Address { get; set; }

		[XmlElement("city")]
		public string City { get; set; }

		[XmlElement("company")]
		public string Company { get; set; }

		[XmlElement("country")]
		public string Country { get; set; }

		[XmlElement("emailAddress")]
		public string EmailAddress { get; set; }

		/// <summary>
		/// Serialized under the short element name "expr", not "expiration"; being nullable, a
		/// license can carry no expiration at all.
		/// </summary>
		[XmlElement("expr")]
		public DateTime? Expiration { get; set; }

		[XmlElement("firstName")]
		public string FirstName { get; set; }

		[XmlElement("lastName")]
		public string LastName { get; set; }

		[XmlElement("partNumber")]
		public string PartNumber { get; set; }

		[XmlElement("serialNumber")]
		public string SerialNumber { get; set; }

		[XmlElement("state")]
		public string State { get; set; }

		[XmlElement("unlockCode")]
		public string UnlockCode { get; set; }

		[XmlElement("zipCode")]
		public string ZipCode { get; set; }

        [XmlElement("registrationNumber")]
        public string RegistrationNumber { get; set; }

        public abstract XmlSerializerNamespaces GetXmlNamespaces();

		public virtual void Sanitize(string filePath)
		{ }

		public virtual string SanitizeContents(string contents)
		{
			return contents;
		}

		/// <summary>
		/// Overwrites the four server-issued fields even when a response value is null, and leaves
		/// the contact fields as they are; response must be non-null.
		/// </summary>
		public virtual void UpdateFromLicenseResponse(LicenseResponse response)
		{
			Expiration = response.ExpirationDate;
			UnlockCode = response.UnlockCode;
			PartNumber = response.PartNumber;

            RegistrationNumber = response.RegistrationNumber;
        }
    }
}
