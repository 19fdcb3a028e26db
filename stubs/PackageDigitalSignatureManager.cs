// Stand-in for .NET Framework's System.IO.Packaging.PackageDigitalSignatureManager and
// CertificateEmbeddingOption, which .NET's System.IO.Packaging lacks. Only what PackageHelper.Sign
// calls: it signs the given parts and selected relationships with the certificate's RSA key into
// an XML-signature part (OPC digital signature layout: origin part, package object with a manifest,
// relationship transform) and embeds the certificate in that part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace Templating
{
    internal enum CertificateEmbeddingOption
    {
        InSignaturePart
    }

    internal sealed class PackageDigitalSignatureManager
    {
        const string Opc = "http://schemas.openxmlformats.org/package/2006/";
        const string SignatureNs = Opc + "digital-signature";
        const string OriginType = Opc + "relationships/digital-signature/origin";
        const string SignatureType = Opc + "relationships/digital-signature/signature";
        const string RelationshipTransform = Opc + "RelationshipTransform";
        const string RelationshipsContentType = "application/vnd.openxmlformats-package.relationships+xml";
        const string PackageObjectId = "idPackageObject";
        readonly Package package;

        public PackageDigitalSignatureManager(Package package)
        {
            this.package = package;
        }

        /// <summary>
        /// Defaults to InSignaturePart, since it is this enum's only and zero value, so Sign embeds
        /// the certificate in the signature part unless told otherwise; in .NET Framework the
        /// default is InCertificatePart, which stores the certificate in a package part of its own.
        /// </summary>
        public CertificateEmbeddingOption CertificateOption { get; set; }

        /// <summary>
        /// Returns nothing in this stub, whereas .NET Framework's Sign returns the
        /// PackageDigitalSignature it has just created.
        /// </summary>
        public void Sign(IEnumerable<Uri> parts, X509Certificate2 certificate, IEnumerable<PackageRelationshipSelector> relationshipSelectors, string signatureId, IEnumerable<DataObject> signatureObjects, IEnumerable<Reference> objectReferences)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            XmlElement manifest = document.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl);
            foreach (Uri uri in parts)
            {
                PackagePart part = package.GetPart(uri);
                using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
                {
                    manifest.AppendChild(ManifestReference(document, uri, part.ContentType, Digest(stream), null));
                }
            }
            // Relationships are signed per source part, through the relationship transform that keeps
            // only the selected entries in Id order.
            foreach (IGrouping<Uri, PackageRelationshipSelector> group in relationshipSelectors.GroupBy(selector => selector.SourceUri))
            {
                var selected = group.SelectMany(selector => selector.Select(package)).GroupBy(r => r.Id).Select(g => g.First()).OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
                XNamespace ns = Opc + "relationships";
                XElement relationships = new XElement(ns + "Relationships", selected.Select(r => new XElement(ns + "Relationship",
                    new XAttribute("Id", r.Id), new XAttribute("Target", r.TargetUri.OriginalString), new XAttribute("TargetMode", r.TargetMode.ToString()), new XAttribute("Type", r.RelationshipType))));
                XmlDocument transformed = new XmlDocument();
                transformed.LoadXml(relationships.ToString(SaveOptions.DisableFormatting));
                XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
                c14n.LoadInput(transformed);
                XmlElement transform = document.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl);
                transform.SetAttribute("Algorithm", RelationshipTransform);
                foreach (PackageRelationshipSelector selector in group)
                {
                    XmlElement reference = document.CreateElement("mdssi", selector.SelectorType == PackageRelationshipSelectorType.Id ? "RelationshipReference" : "RelationshipsGroupReference", SignatureNs);
                    reference.SetAttribute(selector.SelectorType == PackageRelationshipSelectorType.Id ? "SourceId" : "SourceType", selector.SelectionCriteria);
                    transform.AppendChild(reference);
                }
                manifest.AppendChild(ManifestReference(document, PackUriHelper.GetRelationshipPartUri(group.Key), RelationshipsContentType, Digest((Stream)c14n.GetOutput(typeof(Stream))), transform));
            }
            XmlElement packageObject = document.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
            packageObject.SetAttribute("Id", PackageObjectId);
            packageObject.AppendChild(manifest);
            packageObject.AppendChild(SignatureTime(document, signatureId));

            SignedXml signed = new SignedXml { SigningKey = certificate.GetRSAPrivateKey() };
            signed.Signature.Id = signatureId;
            signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signed.AddObject(new DataObject { Data = packageObject.ChildNodes, Id = PackageObjectId });
            signed.AddReference(new Reference("#" + PackageObjectId) { Type = SignedXml.XmlDsigNamespaceUrl + "Object" });
            foreach (DataObject item in signatureObjects)
            {
                signed.AddObject(item);
            }
            foreach (Reference item in objectReferences)
            {
                signed.AddReference(item);
            }
            if (CertificateOption == CertificateEmbeddingOption.InSignaturePart)
            {
                signed.KeyInfo = new KeyInfo();
                signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            }
            signed.ComputeSignature();

            PackagePart origin = package.GetRelationshipsByType(OriginType).Select(r => package.GetPart(PackUriHelper.ResolvePartUri(r.SourceUri, r.TargetUri))).FirstOrDefault();
            if (origin == null)
            {
                origin = package.CreatePart(new Uri("/package/services/digital-signature/origin.psdsor", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-origin");
                package.CreateRelationship(origin.Uri, TargetMode.Internal, OriginType);
            }
            Uri signatureUri = new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative);
            PackagePart signaturePart = package.CreatePart(signatureUri, "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
            using (Stream stream = signaturePart.GetStream(FileMode.Create, FileAccess.Write))
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = false }))
            {
                signed.GetXml().WriteTo(writer);
            }
            origin.CreateRelationship(signatureUri, TargetMode.Internal, SignatureType);
        }

        /// <summary>
        /// Every digest here is SHA-256, and no HashAlgorithm property exists to change it; .NET
        /// Framework's manager uses its HashAlgorithm setting, which defaults to SHA-1.
        /// </summary>
        static string Digest(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(stream));
            }
        }

        static XmlElement ManifestReference(XmlDocument document, Uri partUri, string contentType, string digest, XmlElement transform)
        {
            XmlElement reference = document.CreateElement("Reference", SignedXml.XmlDsigNamespaceUrl);
            reference.SetAttribute("URI", partUri.OriginalString + "?ContentType=" + contentType);
            if (transform != null)
            {
                XmlElement transforms = document.CreateElement("Transforms", SignedXml.XmlDsigNamespaceUrl);
                transforms.AppendChild(transform);
                XmlElement c14n = document.CreateElement("Transform", SignedXml.XmlDsigNamespaceUrl);
                c14n.SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
                transforms.AppendChild(c14n);
                reference.AppendChild(transforms);
            }
            XmlElement method = document.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl);
            method.SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
            reference.AppendChild(method);
            XmlElement value = document.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl);
            value.InnerText = digest;
            reference.AppendChild(value);
            return reference;
        }

        static XmlElement SignatureTime(XmlDocument document, string signatureId)
        {
            XmlElement properties = document.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl);
            XmlElement property = document.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl);
            property.SetAttribute("Id", "idSignatureTime");
            property.SetAttribute("Target", "#" + signatureId);
            XmlElement time = document.CreateElement("mdssi", "SignatureTime", SignatureNs);
            XmlElement format = document.CreateElement("mdssi", "Format", SignatureNs);
            format.InnerText = "YYYY-MM-DDThh:mm:ssTZD";
            XmlElement value = document.CreateElement("mdssi", "Value", SignatureNs);
            value.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            time.AppendChild(format);
            time.AppendChild(value);
            property.AppendChild(time);
            properties.AppendChild(property);
            return properties;
        }
    }
}
