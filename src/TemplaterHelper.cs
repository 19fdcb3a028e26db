/*
 * Keeps the names and numeric ids used inside a package so new ones do not collide with them. It
 * also models one tag occurrence in a parsed text line, with its path and naming state.
 * NameRegistry's constructor scans two groups of parts for the highest existing ids and starts
 * counting above them; names are then issued from counters, skipping any already registered.
 * PathSegment keeps its path array copy-on-write, because it may share that array with its parent
 * or declaration. ValueFormatter turns a prefixed tag name into a composite format and applies it
 * to a value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Packaging;
using System.Xml.Linq;

namespace Templating
{
	internal sealed partial class NameRegistry
	{
		private int freeID;
		private int partID;
		private int imagesID;
		/// <summary>
		/// attributes holds names from RegisterUsedName and ReserveUniqueName; variables holds
		/// pending names and reserved part names.
		/// </summary>
		private readonly HashSet<string> attributes;
		private readonly HashSet<string> variables;

		public NameRegistry(Func<string, IEnumerable<PackagePart>> getDocumentParts)
		{
			attributes = new HashSet<string>();
			variables = new HashSet<string>();

			foreach (var part in getDocumentParts(StringTable.Get(11858)))
			{
				var main = PackageHelper.LoadDocument(part);
				// This local shadows the field of the same name; the field keeps the running
				// maximum.
				var freeID = main.Root.Attribute(StringTable.Get(1514));

				if (freeID != null)
					this.freeID = Math.Max(this.freeID, PackageHelper.ParseDigits(freeID.Value));
			}
			this.freeID++;
			foreach (var part in getDocumentParts(StringTable.Get(41068)))
			{
				var image = PackageHelper.LoadDocument(part);
				var imageID = image.Root.Attribute(StringTable.Get(18628));

				if (imageID != null)
					imagesID = Math.Max(imagesID, PackageHelper.ParseDigits(imageID.Value));
			}
			// Starts one above the highest image id found, or at 1.
			imagesID++;
		}

		public void RegisterUsedName(string name)
		{
			attributes.Add(name);
		}

		public void RegisterPendingName(string name)
		{
			variables.Add(name);
		}

		public bool IsNameReserved(string name)
		{
			return attributes.Contains(name) || variables.Contains(name);
		}

		internal ReservedName ReserveUniqueName()
		{
			string id;
			int index;

			// The counter advances past every skipped index, and only attributes is checked. For
			// example, with freeID 8 and the name for 8 taken, the name for 9 is returned.
			do
			{
				index = freeID++;
				id = StringTable.Get(45662) + index;
			}
			while (attributes.Contains(id));
			attributes.Add(id);
			return new ReservedName(id, index);
		}

		internal int NextSheetId()
		{
			// Returns the current value, then increments it; no collision check is made.
			return imagesID++;
		}

		public string ReservePartName()
		{
			string name;

			do
			{
				// partID starts at 0, and only variables is checked for collisions.
				name = StringTable.Get(45676) + partID++;
			}
			while (variables.Contains(name));
			variables.Add(name);
			return name;
		}

		internal partial struct ReservedName
		{
			public readonly string Name;
			public readonly int Index;

			public ReservedName(string name, int index)
			{
				Name = name;
				Index = index;
			}
		}
	}

	internal sealed class PathSegment : IPathItem
	{
		internal readonly TextTemplate Parent;
		/// <summary>
		/// The position among the parent's parts at creation; it is kept by CloneUnder.
		/// </summary>
		internal readonly int Index;
		public readonly int Start;
		public string[] Path;
		/// <summary>
		/// Counter behind NextIndex; the first call returns 1.
		/// </summary>
		private int count;
		/// <summary>
		/// Set by SetName, after which the name cannot change.
		/// </summary>
		private bool isFinished;
		private string name;
		private TemplateTag declaration;

		public TemplateTag Declaration()
		{
			return declaration;
		}

		public string DeclaredName
		{
			get { return Declaration().Value; }
		}

		private PathSegment(TextTemplate parent, int index, TemplateTag declaration, int start, string name, bool isFinished)
		{
			Parent = parent;
			Index = index;
			this.declaration = declaration;
			Start = start;
			this.name = name;
			this.isFinished = isFinished;
			// With no arguments the parent's token array is shared, and with no tokens the
			// declaration's arguments, so either is copied before any change in ReplaceLastSegment.
			if (declaration.Arguments.Length == 0)
				Path = parent.Tokens;
			else if (parent.Tokens.Length == 0)
				Path = declaration.Arguments;
			else
			{
				// The declaration's arguments followed by the parent's first token: arguments [a,
				// b] and tokens [t, u] give [a, b, t].
				var path = new string[declaration.Arguments.Length + 1];
				for (var position = 0; position < declaration.Arguments.Length; position++)
					path[position] = declaration.Arguments[position];
				path[path.Length - 1] = parent.Tokens[0];
				Path = path;
			}
		}

		/// <summary>
		/// A new tag found at start in the parent's line; it is the next of the line's parts, and
		/// until SetName its name is the tag's own text, so Render writes it back unchanged.
		/// </summary>
		public PathSegment(TextTemplate parent, TemplateTag declaration, int start)
			: this(parent, parent.Parts.Count, declaration, start, declaration.Value, false)
		{
		}

		public void SetName(string name)
		{
			// A second SetName throws, with the declared name in the message.
			if (isFinished)
				throw new ArgumentException(StringTable.Get(18832) + DeclaredName);
			this.name = name;
			isFinished = true;
		}

		public void ReplaceLastSegment(string name, SlidingBuffer<PathSegment> collectors)
		{
			// Copy-on-write, so the shared parent or declaration array is never changed.
			if (Parent.Tokens == Path || declaration.Arguments == Path)
				Path = (string[])Path.Clone();
			Path[Path.Length - 1] = name;
			// Registers this segment under its new last path name.
			collectors.AddToTag(name, this);
		}

		public bool IsSealed()
		{
			return isFinished;
		}

		public string Name
		{
			get { return name; }
		}

		public int NextIndex()
		{
			return ++count;
		}

		internal PathSegment CloneUnder(TextTemplate parent)
		{
			// The path is rebuilt from the new parent's tokens, so earlier ReplaceLastSegment
			// changes are not carried over.
			return new PathSegment(parent, Index, declaration, Start, name, isFinished);
		}
	}

	/// <summary>
	/// A SourceElement that also carries a typed value.
	/// </summary>
	internal sealed class ValueBinding<T> : SourceElement
	{
		internal readonly T Value;

		public ValueBinding(XElement element, XName attribute, string text, Action<object> setter, Action remover, T value)
			: base(element, attribute, text, setter, remover)
		{
			Value = value;
		}
	}

	internal sealed class ValueFormatter : IValueConverter
	{
		public object ConvertValue(object value, string name)
		{
			// Only names starting with the prefix, in any case, are formatted; every other name
			// returns the value unchanged.
			if (name.StartsWith(StringTable.Get(45702), StringComparison.OrdinalIgnoreCase))
			{
				// Takes the text between the prefix and the name's final character, so the name
				// must have at least one character after the prefix or Substring throws.
				var format = name.Substring(StringTable.Get(45702).Length, name.Length - StringTable.Get(45702).Length - 1);
				// Builds a composite format from table entries around the extracted text, after
				// one substitution, and formats the value with the current culture.
				return string.Format(CultureInfo.CurrentCulture, string.Concat(StringTable.Get(45720), format.Replace(StringTable.Get(32), StringTable.Get(24)), StringTable.Get(60)), new object[] { value });
			}
			return value;
		}
	}
}
