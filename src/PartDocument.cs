/*
 * Pairs a package part with the XML document loaded from it when constructed.
 */
using System.IO.Packaging;
using System.Xml.Linq;

namespace Templating {
	internal sealed class PartDocument {
		public readonly XDocument Document;
		public readonly PackagePart Part;

		public PartDocument (PackagePart part) {
			Part = part;
			Document = PackageHelper.LoadDocument(part);
		}
	}
}
