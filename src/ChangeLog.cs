/*
 * Records edits made to a shared template through node handles and serializes them as XML, either
 * plain or gzipped and encrypted. CreateNode hands out TemplateNode handles, each with an id from
 * a shared counter. Every handle call appends an operation to this ChangeLog's single ordered
 * list, and Clone also creates new handles with fresh ids. ToXml replays that list in recording
 * order as one child element per known operation, and ToPackedXml compresses and encrypts that
 * output. CellValue converts arbitrary replacement values into a kind/text/grid tree that writes
 * itself as nested XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ELVIVEX.Templater;
using ValueKind = DocumentSchema.ValueKind;

// ReSharper disable once CheckNamespace

namespace Templating
{
	/// <summary>
	/// Compile a list of replacement operations on a shared template and produce a serialized form
	/// </summary>
	internal class ChangeLog
	{
		/// <summary>
		/// Shared handle that ignores every call, so code can run against it without recording
		/// anything.
		/// </summary>
		public static ITemplate EmptyNode = new NullNode();

		/// <summary>
		/// Holds only the modulus and exponent imported in the static constructor; ToPackedXml uses
		/// it to encrypt the AES key and IV.
		/// </summary>
		private static readonly RSACryptoServiceProvider Rsa;

		readonly List<TemplateOperation> _ops = new List<TemplateOperation>();
		/// <summary>
		/// Starts at 0, so the first node created gets id 0, and ToXml writes no id attribute for
		/// it because it only writes ids greater than 0.
		/// </summary>
		private int _nextId;

		public ITemplate CreateNode()
		{
			return new TemplateNode(this, NextId());
		}

		/// <summary>
		/// Post-increment returns the current value and then advances it: 0, then 1, then 2. Root
		/// nodes and clones draw from this one counter.
		/// </summary>
		private int NextId()
		{
			return _nextId++;
		}

		private void AddOpReplace(int cloneId, string simple, object value)
		{
			_ops.Add(new TextOperation { Text = simple, NodeId = cloneId, Value = new CellValue(value) });
		}

		private void AddOpReplace(int cloneId, string nr, int index, object value)
		{
			_ops.Add(new IndexedTextOperation { Name = nr, NodeId = cloneId, Index = index, Value = new CellValue(value) });
		}

		private void AddOpResize(int cloneId, IEnumerable<string> values, int elementsLength)
		{
			// ToArray enumerates the sequence when the call is recorded, not when ToXml runs.
			_ops.Add(new StringListOperation { Items = values.ToArray(), NodeId = cloneId, Count = elementsLength });
		}

		private void AddOpResize(int cloneId, IEnumerable<TagPosition> values, int elementsLength)
		{
			_ops.Add(new TagPositionOperation { Positions = values.ToArray(), NodeId = cloneId, Size = elementsLength });
		}

		/// <summary>
		/// A negative count returns an empty sequence and records nothing. A count of 0 still
		/// records a clone operation with length 0. The operation is added before the clones are
		/// created, and the loop takes consecutive ids. For example, with the counter at 1, cloning
		/// node 0 three times yields ids 1, 2 and 3 and leaves the counter at 4.
		/// </summary>
		private IEnumerable<ITemplate> Clone(int id, int count)
		{
			if (count < 0)
			{
				return Enumerable.Empty<ITemplate>();
			}

			_ops.Add(new CloneOperation
			{
				NodeId = id,
				Count = count
			});

			var clones = new ITemplate[count];
			for (var i = 0; i < count; i++)
			{
				clones[i] = CreateNode();
			}
			return clones;
		}

		public XElement ToXml()
		{
			// An empty log yields null rather than an empty root, which ToPackedXml passes through
			// unchanged.
			if (_ops.Count == 0)
			{
				return null;
			}

			var root = new XElement("text2class");
			
			foreach (var op in _ops)
			{
				var text = op as TextOperation;
				var indexed = op as IndexedTextOperation;
				// Plain and indexed replacements share one "replace" element shape and differ only
				// in the extra index attribute, so they are handled before the switch.
				if (text != null || indexed != null)
				{
					var xReplace = new XElement("replace");
					if (indexed != null)
					{
						xReplace.SetAttributeValue("index", indexed.Index);
					}
					var nodeId = text != null ? text.NodeId : indexed.NodeId;
					if (nodeId > 0)
					{
						xReplace.SetAttributeValue("id", nodeId);
					}
					// The "insert" attribute carries the placeholder text or name, and the value's
					// own attributes and child elements are added next by WriteTo.
					xReplace.SetAttributeValue("insert", text != null ? text.Text : indexed.Name);
					var value = text != null ? text.Value : indexed.Value;
					value.WriteTo(xReplace);
					root.Add(xReplace);
					continue;
				}

				// An operation of any other type adds no element and is skipped.
				switch (op)
				{
					// Both resize kinds produce a "resize" element whose length is the target
					// size. A string list writes bare insert children, while tag positions add a
					// position attribute and use the tag as the text.
					case StringListOperation resizeInsert:
						var xResizeInsert = new XElement("resize");
						xResizeInsert.SetAttributeValue("length", resizeInsert.Count);
						if (resizeInsert.NodeId > 0)
						{
							xResizeInsert.SetAttributeValue("id", resizeInsert.NodeId);
						}
						foreach (var s in resizeInsert.Items)
						{
							xResizeInsert.Add(new XElement("insert", s));
						}
						root.Add(xResizeInsert);
						continue;

					case TagPositionOperation resizeReplace:
						var xResizeReplace = new XElement("resize");
						xResizeReplace.SetAttributeValue("length", resizeReplace.Size);
						if (resizeReplace.NodeId > 0)
						{
							xResizeReplace.SetAttributeValue("id", resizeReplace.NodeId);
						}
						foreach (var s in resizeReplace.Positions)
						{
							xResizeReplace.Add(new XElement("insert", new XAttribute("position", s.Position), s.Tag));
						}
						root.Add(xResizeReplace);
						continue;

					case CloneOperation clone:
						var xClone = new XElement("clone");
						xClone.SetAttributeValue("length", clone.Count);
						if (clone.NodeId > 0)
						{
							xClone.SetAttributeValue("id", clone.NodeId);
						}
						root.Add(xClone);
						continue;
				}
			}

			return root;

		}

		public XElement ToPackedXml()
		{
			var result = ToXml();
			// An element with no children is returned unpacked as well as a null one.
			if (result == null || !result.HasElements)
			{
				return result;
			}

			// The XML text is encoded as UTF-8, gzipped into encryptedMem, and the compressed
			// bytes are then encrypted.
			using (var mem = new MemoryStream(Encoding.UTF8.GetBytes(result.ToString())))
			using (var encryptedMem = new MemoryStream())
			using (var zip = new GZipStream(encryptedMem, CompressionMode.Compress))
			{
				mem.CopyTo(zip);
				// Closing the gzip stream flushes its final block and footer, which must happen
				// before the bytes are read. MemoryStream.ToArray still returns the data after the
				// stream is closed.
				zip.Close();

				// A new AES provider generates a fresh random key and IV on each call.
				// TransformFinalBlock encrypts the whole compressed buffer in one step with the
				// provider's default mode and padding.
				using var rint = new AesCryptoServiceProvider();
				using var encryptor = rint.CreateEncryptor();
				var encryptedBytes = encryptedMem.ToArray();
				var encryptedData = encryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);

				var root = new XElement("text2class");
				root.Value = Convert.ToBase64String(encryptedData);
				// The AES key and IV are each encrypted with RSA using OAEP padding (the true
				// argument) and stored as base64 in the "key" and "data" attributes. The element
				// body holds the base64 ciphertext.
				root.SetAttributeValue("key", Convert.ToBase64String(Rsa.Encrypt(rint.Key, true)));
				root.SetAttributeValue("data", Convert.ToBase64String(Rsa.Encrypt(rint.IV, true)));

				return root;
			}
			
		}

		/// <summary>
		/// Runs once per process, so every ChangeLog shares the same imported RSA public
		/// parameters.
		/// </summary>
		static ChangeLog()
		{
			Rsa = new RSACryptoServiceProvider();
			Rsa.ImportParameters(new RSAParameters
			{
				Modulus = Convert.FromBase64String("lpmM2j6xO7KROpuqj3QzsOu5J4hiszOVStFG5gf1uZqYdX5/hUU0YQTVDKXFBj3t7Bx/gkPiQMsZ6LDTAzPqG7b51jrrgvDreJr0v2le2rDUaGov4r7iJR5eszlrH4TLq5uHNgIx/FtP2aXFE0d3wqng03sELcoQwmmHnLWBpGo="),
				Exponent = Convert.FromBase64String("AQAB")
			});
		}

		#region nested objects

		/// <summary>
		/// Lightweight handle that keeps no edits itself and forwards every call, tagged with its
		/// id, to the owning ChangeLog's list.
		/// </summary>
		private sealed class TemplateNode : ITemplate
		{
			private readonly ChangeLog _documentParent;
			private readonly int _replacementsId;

			public TemplateNode(ChangeLog parent, int id)
			{
				_documentParent = parent;
				_replacementsId = id;
			}

			public void Replace(string simple, object value)
			{
				_documentParent.AddOpReplace(_replacementsId, simple, value);
			}

			public void Replace(string nr, int index, object value)
			{
				_documentParent.AddOpReplace(_replacementsId, nr, index, value);
			}

			public void Resize(IEnumerable<string> values, int elementsLenght)
			{
				_documentParent.AddOpResize(_replacementsId, values, elementsLenght);
			}

			public void Resize(IEnumerable<TagPosition> replaces, int elementsLenght)
			{
				_documentParent.AddOpResize(_replacementsId, replaces, elementsLenght);
			}

			public IEnumerable<ITemplate> Clone(int count)
			{
				return _documentParent.Clone(_replacementsId, count);
			}
		}

		/// <summary>
		/// Clone returns this same instance count times, so edits made on the "clones" are
		/// discarded too.
		/// </summary>
		private sealed class NullNode : ITemplate
		{
			public void Replace(string simple, object value)
			{
				// no operation
			}

			public void Replace(string nr, int index, object value)
			{
				// no operation
			}

			public void Resize(IEnumerable<string> values, int elementsLenght)
			{
				// no operation
			}

			public void Resize(IEnumerable<TagPosition> replaces, int elementsLenght)
			{
				// no operation
			}

			public IEnumerable<ITemplate> Clone(int count)
			{
				if (count < 0)
				{
					return Enumerable.Empty<ITemplate>();
				}
				
				return Enumerable.Repeat(this, count);
			}
		}
		
		/// <summary>
		/// Kind is null for grid values (table, list or matrix) and Nil for null or unsupported
		/// input. Text and Cells carry the scalar text and any nested cells.
		/// </summary>
		internal struct CellValue
		{
			public ValueKind? Kind;
			public string Text;
			public CellValue[,] Cells;

			public CellValue(object v)
			{
				// These defaults are what unmatched types keep: Kind Nil, with Text set from
				// ToString.
				Text = v != null ? v.ToString() : null;
				Cells = null;
				Kind = ValueKind.Nil;

				switch (v)
				{
					case string _:
						Kind = ValueKind.String;
						return;

					case int _:
					case long _:
					case decimal _:
					case float _:
					case double _:
					case short _:
					case byte _:
						Kind = ValueKind.Number;
						// Decimal, double and float are reformatted with the invariant culture, so
						// 1.5 is written as "1.5" and not "1,5".
						if (v is decimal)
						{
							Text = ((decimal)v).ToString(CultureInfo.InvariantCulture);
						}
						else if (v is double)
						{
							Text = ((double)v).ToString(CultureInfo.InvariantCulture);
						}
						else if (v is float)
						{
							Text = ((float)v).ToString(CultureInfo.InvariantCulture);
						}
						return;

					case bool _:
						Kind = ValueKind.Boolean;
						return;

					// Dates are formatted with the invariant culture too, so the reader parses them
					// the same way on every machine.
					case DateTime _:
						Kind = ValueKind.DateTime;
						Text = ((DateTime)v).ToString(CultureInfo.InvariantCulture);
						return;

					case XElement _:
						Kind = ValueKind.XMLNode;
						return;

					case Uri _:
						Kind = ValueKind.Url;
						return;

					// Only a document whose root is named "xml-document" is marked as one. Any
					// other XDocument falls through to the defaults.
					case XDocument document when document.Root.Name == (XName)"xml-document":
						Kind = ValueKind.XMLDocument;
						return;

					case ImageInfo img:
						Kind = ValueKind.Image;
						Text = StringTable.jbq(16748);
						// Six rows, one column: content as base64, extension, height, width,
						// horizontal and vertical resolution.
						Cells = new CellValue[6, 1];
						try
						{
							// A MemoryStream is read whole through ToArray regardless of its
							// position. A stream already at its end is rewound and read fully. Any
							// other stream is read from its current position, and that position is
							// restored afterwards.
							var mem = img.Content as MemoryStream;
							if (mem != null)
							{
								Cells[0, 0] = new CellValue(Convert.ToBase64String(mem.ToArray()));
							}
							else if (img.Content.Position == img.Content.Length && img.Content.Length > 0)
							{
								img.Content.Position = 0;
								using (var bytes = new MemoryStream())
								{
									img.Content.CopyTo(bytes);
									Cells[0, 0] = new CellValue(Convert.ToBase64String(bytes.ToArray()));
								}
							}
							else
							{
								var position = img.Content.Position;
								using (var bytes = new MemoryStream())
								{
									img.Content.CopyTo(bytes);
									Cells[0, 0] = new CellValue(Convert.ToBase64String(bytes.ToArray()));
								}
								img.Content.Position = position;
							}
						}
						catch
						{
							// ignored
						}

						Cells[1, 0] = new CellValue(img.Extension);
						Cells[2, 0] = new CellValue(img.Height);
						Cells[3, 0] = new CellValue(img.Width);
						Cells[4, 0] = new CellValue(img.HorizontalResolution);
						Cells[5, 0] = new CellValue(img.VerticalResolution);

						return;

					case DataTable dataTable:
						// The grid has two extra leading rows: captions in row 0 and column types
						// in row 1. Column types fall through to the defaults as Nil with their
						// ToString text. For example, a table with 3 rows and 2 columns becomes a
						// 5×2 grid.
						Cells = new CellValue[dataTable.Rows.Count + 2, dataTable.Columns.Count];
						for (var c = 0; c < dataTable.Columns.Count; c++)
						{
							Cells[0, c] = new CellValue(dataTable.Columns[c].Caption);
						}
						for (var c = 0; c < dataTable.Columns.Count; c++)
						{
							Cells[1, c] = new CellValue(dataTable.Columns[c].DataType);
						}
						for (var r = 0; r < dataTable.Rows.Count; r++)
						{
							var dataRow = dataTable.Rows[r];
							for (var c = 0; c < dataTable.Columns.Count; c++)
							{
								var val = dataRow[c];
								// Null and DBNull cells are left as default values, written as
								// empty "el" elements.
								if (val != null && val != DBNull.Value)
								{
									Cells[r + 2, c] = new CellValue(val);
								}
							}
						}
						Text = StringTable.jbq(16766);
						Kind = null;
						return;

					// Case order matters here: an XElement array is matched as an element list
					// before the Array cases are tried.
					case IEnumerable<XElement> values:
						var enumeration = values.ToList();
						Kind = null;
						Text = StringTable.jbq(16784);
						Cells = new CellValue[enumeration.Count, 1];

						for (var i = 0; i < enumeration.Count; i++)
						{
							Cells[i, 0] = new CellValue(enumeration[i]);
						}
						return;

					case Array grid when grid.Rank == 2:
						var matrixHeight = grid.GetLength(0);
						var matrixWidth = grid.GetLength(1);
						Cells = new CellValue[matrixHeight, matrixWidth];
						for (var r = 0; r < matrixHeight; r++)
						{
							for (var c = 0; c < matrixWidth; c++)
							{
								var val = grid.GetValue(r, c);
								if (val != null && val != DBNull.Value)
								{
									Cells[r, c] = new CellValue(val);
								}
							}
						}
						Text = StringTable.jbq(16798);
						Kind = null;
						return;

					// Every element must be a one-dimensional array of the first element's length.
					// For example, {{1,2},{3,4}} becomes a 2×2 grid, while {{1,2},{3}}, an empty
					// array or a plain int[] all end as Nil.
					case Array jagged when jagged.Rank == 1:
						var arrayShape = new ArrayShape();
						var arrays = jagged.Cast<object>().Select(it => it as Array).ToArray();
						arrayShape.Rank = arrays.Length > 0 && arrays[0] != null ? arrays[0].Rank : -1;
						arrayShape.Length = arrays.Length > 0 && arrays[0] != null ? arrays[0].Length : -1;
						if (arrayShape.Rank != 1 || !arrays.All(arrayShape.Matches))
						{
							Kind = ValueKind.Nil;
							return;
						}

						var arrayCount = jagged.Length;
						Cells = new CellValue[arrayCount, arrayShape.Length];
						for (var y = 0; y < arrayCount; y++)
						{
							var subArray = arrays[y];
							for (var x = 0; x < arrayShape.Length; x++)
							{
								var val = subArray.GetValue(x);
								if (val != null && val != DBNull.Value)
								{
									Cells[y, x] = new CellValue(val);
								}
							}
						}
						Text = StringTable.jbq(16798);
						Kind = null;
						return;

					case IList items:
						// Only a non-empty list whose first item is itself a list is accepted. All
						// inner lists must then have the first one's count.
						if (items.Count <= 0 || !(items[0] is IList))
						{
							Kind = ValueKind.Nil;
							return;
						}

						var matrix = new ListShape();
						var list = items.Cast<object>().ToArray();
						var outer = list.Select(it => it as IList).ToArray();
						matrix.ItemCount = outer.Length > 0 && outer[0] != null ? outer[0].Count : -1;
						if (!outer.All(matrix.Matches))
						{
							Kind = ValueKind.Nil;
							return;
						}

						Cells = new CellValue[list.Length, matrix.ItemCount];
						for (var y = 0; y < list.Length; y++)
						{
							var subList = outer[y];
							for (var x = 0; x < matrix.ItemCount; x++)
							{
								var val = subList[x];
								if (val != null && val != DBNull.Value)
								{
									Cells[y, x] = new CellValue(val);
								}
							}
						}
						Text = StringTable.jbq(16798);
						Kind = null;
						return;
				}
			}

			/// <summary>
			/// The type attribute is the enum's integer value. Grids also write their row and
			/// column counts and then one "el" child per cell in row-major order, each written
			/// recursively. For example, a 2×3 grid writes 6 children, with row 0 first.
			/// </summary>
			internal void WriteTo(XElement node)
			{
				if (Kind.HasValue)
				{
					node.SetAttributeValue((XName)"type", (int)Kind.Value);
				}

				if (Text != null)
				{
					node.SetAttributeValue((XName)StringTable.jbq(1270), Text);
				}

				if (Cells == null)
				{
					return;
				}

				var rows = Cells.GetLength(0);
				var columns = Cells.GetLength(1);

				node.SetAttributeValue((XName)"length", rows);
				node.SetAttributeValue((XName)StringTable.jbq(16824), columns);
				
				for (var h = 0; h < rows; h++)
				{
					for (var w = 0; w < columns; w++)
					{
						XElement a;
						node.Add(a = new XElement("el"));
						Cells[h, w].WriteTo(a);
					}
				}
			}

			internal sealed class ArrayShape
			{
				public int Rank;
				public int Length;

				/// <summary>
				/// A match requires a non-null array of the same rank and the same total element
				/// count.
				/// </summary>
				public bool Matches(Array it)
				{
					if (it == null || it.Rank != Rank)
					{
						return false;
					}

					return it.Length == Length;
				}
			}

			internal sealed class ListShape
			{
				public int ItemCount;

				public bool Matches(IList it)
				{
					if (it == null)
					{
						return false;
					}

					return it.Count == ItemCount;
				}
			}
		}

		/// <summary>
		/// Empty base type; ToXml chooses the output by testing each operation's concrete type.
		/// </summary>
		internal class TemplateOperation
		{
		}

		internal class TextOperation : TemplateOperation
		{
			public string Text;
			public int NodeId;
			public CellValue Value;
		}

		internal class IndexedTextOperation : TemplateOperation
		{
			public string Name;
			public int NodeId;
			public int Index;
			public CellValue Value;
		}

		/// <summary>
		/// Count is written as the resize's length attribute, and Items becomes the insert
		/// children.
		/// </summary>
		internal class StringListOperation : TemplateOperation
		{
			public string[] Items;
			public int NodeId;
			public int Count;
		}

		internal class TagPositionOperation : TemplateOperation
		{
			public TagPosition[] Positions;
			public int NodeId;
			public int Size;
		}

		/// <summary>
		/// Count is the number of copies requested; the new nodes' ids are not stored here.
		/// </summary>
		internal class CloneOperation : TemplateOperation
		{
			public int NodeId;
			public int Count;
		}

		#endregion
	}
}
