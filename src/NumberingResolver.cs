/*
 * Indexes a document's numbering part and its paragraph styles so callers can ask which list and
 * level a paragraph belongs to. It can also clone numbering definitions so that copied paragraphs
 * get list ids of their own. The constructor must run first: it loads style numbering, then scans
 * numbering instances and abstract definitions, recording the highest ids, the last element of
 * each kind and the nsids in use. RenumberElements inserts clones after those last elements and
 * rewrites paragraph numIds. SaveIfChanged adds an element to the first styles part and saves it
 * when no style has the looked-up id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Templating
{
  internal sealed class NumberingResolver
  {
    /// <summary>
    /// Style id to implied level and numId. LoadStyles runs before the abstract-level scan, which
    /// skips ids already present, so entries from styles take precedence over entries from abstract
    /// levels.
    /// </summary>
    private readonly Dictionary<string, LevelDefinition> styleDefinitions;
    private readonly PartDocument numberingDocument;
    /// <summary>
    /// Keyed by the raw numId attribute text; elements without that attribute are not indexed, and
    /// a later duplicate key replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, InstanceEntry> instances;
    private readonly Dictionary<string, AbstractEntry> abstracts;
    /// <summary>
    /// Nsids read from the numbering part; NextNsid skips any value in this set.
    /// </summary>
    private readonly HashSet<string> usedNsids;
    private readonly PartDocument stylesDocument;
    private readonly CancellationToken cancellationToken;
    private bool hasListStyle;
    /// <summary>
    /// Highest parsed ids seen so far; each clone takes the current maximum plus one.
    /// </summary>
    private int maxInstanceId;
    private int maxAbstractId;
    /// <summary>
    /// Last element of each kind in document order, keyed or not; clones are inserted directly
    /// after it and it then moves to the clone.
    /// </summary>
    private XElement lastInstance;
    private XElement lastAbstract;
    /// <summary>
    /// Seeded from the nsid of the last keyed abstract that has one, which is not necessarily the
    /// largest.
    /// </summary>
    private long nsidCounter;

    public NumberingResolver(PartDocument numbering, IEnumerable<PartDocument> styles, CancellationToken cancellationToken)
    {
      styleDefinitions = new Dictionary<string, LevelDefinition>();
      instances = new Dictionary<string, InstanceEntry>();
      abstracts = new Dictionary<string, AbstractEntry>();
      usedNsids = new HashSet<string>();
      numberingDocument = numbering;
      this.cancellationToken = cancellationToken;
      // The styles sequence is enumerated twice, here and for FirstOrDefault. Styles load even
      // without a numbering part, so the paragraph queries still work then.
      foreach (PartDocument style in styles)
        LoadStyles(style);
      stylesDocument = styles.FirstOrDefault();
      if (numbering == null)
        return;

      foreach (XElement element in numbering.Document.Root.Elements(WordXmlNames.NumberingInstance))
      {
        InstanceEntry instance = new InstanceEntry(element);
        if (instance.Key.Length != 0)
        {
          instances[instance.Key] = instance;
          if (instance.Id > maxInstanceId)
            maxInstanceId = instance.Id;
        }

        lastInstance = element;
      }

      // Example: abstracts with nsids "00000020" then "00000010" leave lastNsid "00000010", so the
      // counter starts at 16.
      string lastNsid = string.Empty;
      foreach (XElement element in numbering.Document.Root.Elements(WordXmlNames.AbstractNumbering))
      {
        AbstractEntry abstractEntry = new AbstractEntry(element);
        if (abstractEntry.Key.Length != 0)
        {
          abstracts[abstractEntry.Key] = abstractEntry;
          if (abstractEntry.Id > maxAbstractId)
            maxAbstractId = abstractEntry.Id;
          if (abstractEntry.Nsid.Length != 0)
          {
            lastNsid = abstractEntry.Nsid;
            usedNsids.Add(abstractEntry.Nsid);
          }
        }

        foreach (XElement level in element.Elements(WordXmlNames.Level))
        {
          // A level whose pStyle names a style gives that style a definition. Its Name holds the
          // style id itself, not a numId, and IsLinked is false.
          XAttribute levelAttribute = level.Attribute(WordXmlNames.LevelIndex);
          XElement styleElement = level.Element(WordXmlNames.ParagraphStyle);
          if (levelAttribute != null && styleElement != null)
          {
            XAttribute styleValue = styleElement.Attribute(WordXmlNames.Val);
            if (styleValue != null && !styleDefinitions.ContainsKey(styleValue.Value))
            {
              string text = levelAttribute.Value;
              int parsed;
              // If the level index is not all digits, the definition keeps a null Level.
              bool isParsed = PackageHelper.TryParseDigits(0, text, text.Length, out parsed);
              styleDefinitions[styleValue.Value] = new LevelDefinition(!isParsed ? new int?() : parsed, styleValue.Value, false);
            }
          }
        }

        lastAbstract = element;
      }

      // If the parse fails, TryParse leaves the counter at 0.
      if (lastNsid.Length != 0)
        long.TryParse(lastNsid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nsidCounter);
    }

    /// <summary>
    /// Records numbering for styles that have paragraph properties, a style id, a basedOn and a
    /// numPr. The level and numId are first taken from the base style's definition, then overridden
    /// by the style's own ilvl and numId. The base counts only if already recorded, from an earlier
    /// style or an earlier part. Example: base "A" maps to (0, "5"); a derived style whose numPr
    /// holds only ilvl 2 becomes (2, "5").
    /// </summary>
    private void LoadStyles(PartDocument document)
    {
      foreach (XElement style in document.Document.Root.Elements(WordXmlNames.Style))
      {
        XElement properties = style.Element(WordXmlNames.ParagraphProperties);
        XAttribute styleId = (XAttribute) GetAttribute(style, WordXmlNames.StyleId);
        // Sets the flag that stops SaveIfChanged adding its element; checked before any filtering,
        // so even a style without numbering counts.
        if (styleId != null && styleId.Value == (string) GetString(12302))
          hasListStyle = true;
        if (properties == null || styleId == null)
          continue;

        XElement basedOn = style.Element(WordXmlNames.BasedOn);
        if (basedOn == null)
          continue;
        XElement numbering = properties.Element(WordXmlNames.NumberingProperties);
        if (numbering == null)
          continue;

        string numId = string.Empty;
        int? level = new int?();
        XAttribute baseValue = (XAttribute) GetAttribute(basedOn, WordXmlNames.Val);
        LevelDefinition baseDefinition;
        if (baseValue != null && styleDefinitions.TryGetValue((string) GetAttributeValue(baseValue), out baseDefinition))
        {
          numId = baseDefinition.Name;
          level = baseDefinition.Level;
        }
        else if (NotEquals(GetAttributeValue(baseValue), GetString(12324)))
        {
          continue;
        }

        XElement levelElement = (XElement) GetChildElement(numbering, WordXmlNames.LevelIndex);
        if (levelElement != null)
        {
          XAttribute levelValue = (XAttribute) GetAttribute(levelElement, WordXmlNames.Val);
          int parsed;
          if (levelValue != null && int.TryParse((string) GetAttributeValue(levelValue), out parsed))
            level = new int?(parsed);
        }

        XElement numIdElement = numbering.Element(WordXmlNames.NumId);
        if (numIdElement != null)
        {
          XAttribute numIdValue = numIdElement.Attribute(WordXmlNames.Val);
          if (numIdValue != null)
            numId = (string) GetAttributeValue(numIdValue);
        }

        // Replaces any earlier entry for the same style id and marks it as linked.
        styleDefinitions[(string) GetAttributeValue(styleId)] = new LevelDefinition(level, numId, true);
      }
    }

    /// <summary>
    /// True for direct numbering properties, or for a pStyle naming any recorded style, whether
    /// from styles or from abstract levels.
    /// </summary>
    public bool HasKnownNumbering(XElement paragraph)
    {
      if (paragraph == null)
        return false;
      XElement properties = paragraph.Element(WordXmlNames.ParagraphProperties);
      if (properties == null)
        return false;
      if (properties.Element(WordXmlNames.NumberingProperties) != null)
        return true;
      XElement style = properties.Element(WordXmlNames.ParagraphStyle);
      if (style == null)
        return false;
      XAttribute value = (XAttribute) GetAttribute(style, WordXmlNames.Val);
      if (value == null)
        return false;
      return styleDefinitions.ContainsKey(value.Value);
    }

    /// <summary>
    /// Like HasKnownNumbering, except that a style-only match counts only when the style's
    /// numbering came from LoadStyles.
    /// </summary>
    public bool IsStyleLinked(XElement paragraph)
    {
      if (paragraph == null)
        return false;
      XElement properties = paragraph.Element(WordXmlNames.ParagraphProperties);
      if (properties == null)
        return false;
      if ((XElement) GetChildElement(properties, WordXmlNames.NumberingProperties) != null)
        return true;
      XElement style = (XElement) GetChildElement(properties, WordXmlNames.ParagraphStyle);
      if (style == null)
        return false;
      XAttribute value = (XAttribute) GetAttribute(style, WordXmlNames.Val);
      if (value == null)
        return false;
      LevelDefinition definition;
      if (!styleDefinitions.TryGetValue((string) GetAttributeValue(value), out definition))
        return false;
      return definition.IsLinked;
    }

    /// <summary>
    /// Direct ilvl wins. A numPr without ilvl, or no numPr at all, falls back to the style's level.
    /// Example: ilvl val "3" gives 3. A non-digit ilvl yields null without trying the style.
    /// </summary>
    public int? ResolveLevel(XElement paragraph)
    {
      if (paragraph == null)
      {
        return new int?();
      }

      XElement properties = paragraph.Element(WordXmlNames.ParagraphProperties);
      if (properties != null)
      {
        XElement numbering = properties.Element(WordXmlNames.NumberingProperties);
        if (numbering == null)
          return GetStyleLevel(properties);
        XElement level = numbering.Element(WordXmlNames.LevelIndex);
        if (level != null)
        {
          string text = level.Attribute(WordXmlNames.Val).Value;
          int parsed;
          if (PackageHelper.TryParseDigits(0, text, text.Length, out parsed))
          {
            return new int?(parsed);
          }
        }
        else
        {
          return GetStyleLevel(properties);
        }
      }

      return new int?();
    }

    private int? GetStyleLevel(XElement properties)
    {
      XElement style = properties.Element(WordXmlNames.ParagraphStyle);
      if (style == null)
        return new int?();
      XAttribute value = style.Attribute(WordXmlNames.Val);
      LevelDefinition definition;
      if (value != null && styleDefinitions.TryGetValue(value.Value, out definition))
        return definition.Level;
      return new int?();
    }

    /// <summary>
    /// Returns the definition's Name: a numId for style entries, or the style id for abstract-level
    /// entries. Returns empty when nothing matches.
    /// </summary>
    private string GetStyleNumId(XElement properties)
    {
      XElement style = properties.Element(WordXmlNames.ParagraphStyle);
      if (style == null)
        return string.Empty;
      XAttribute value = style.Attribute(WordXmlNames.Val);
      if (value == null)
        return string.Empty;
      LevelDefinition definition;
      if (styleDefinitions.TryGetValue((string) GetAttributeValue(value), out definition))
        return definition.Name;
      return string.Empty;
    }

    /// <summary>
    /// Reads only the paragraph's own numPr and never consults styles; returns empty when numPr or
    /// numId is absent.
    /// </summary>
    public string GetNumId(XElement paragraph)
    {
      XElement properties = paragraph.Element(WordXmlNames.ParagraphProperties);
      XElement numbering = properties.Element(WordXmlNames.NumberingProperties);
      if (numbering == null)
        return string.Empty;
      XElement numId = numbering.Element(WordXmlNames.NumId);
      if (numId == null)
        return string.Empty;
      return ((XAttribute) GetAttribute(numId, WordXmlNames.Val)).Value;
    }

    /// <summary>
    /// Prefers the paragraph's own numId and otherwise uses the style-derived name, so a style-only
    /// paragraph still resolves.
    /// </summary>
    public string ResolveNumId(XElement paragraph)
    {
      XElement properties = (XElement) GetChildElement(paragraph, WordXmlNames.ParagraphProperties);
      XElement numbering = (XElement) GetChildElement(properties, WordXmlNames.NumberingProperties);
      if (numbering != null)
      {
        XElement numId = (XElement) GetChildElement(numbering, WordXmlNames.NumId);
        if (numId != null)
          return (string) GetAttributeValue(GetAttribute(numId, WordXmlNames.Val));
      }

      return GetStyleNumId(properties);
    }

    /// <summary>
    /// Rewrites only an existing numId element. A paragraph numbered only through its style keeps
    /// no numId and is left unchanged.
    /// </summary>
    public void SetNumId(XElement paragraph, int numId)
    {
      XElement properties = (XElement) GetChildElement(paragraph, WordXmlNames.ParagraphProperties);
      if (properties == null)
        return;
      XElement numbering = (XElement) GetChildElement(properties, WordXmlNames.NumberingProperties);
      if (numbering == null)
        return;
      XElement numIdElement = (XElement) GetChildElement(numbering, WordXmlNames.NumId);
      if (numIdElement == null)
        return;
      numIdElement.SetAttributeValue(WordXmlNames.Val, numId);
    }

    /// <summary>
    /// Gives each distinct numId met among the paragraphs one cloned instance with a fresh id, and
    /// points those paragraphs at it. With copyAbstracts, each referenced abstract is also cloned
    /// once per call, and the cloned instance is pointed at that copy. Otherwise clones keep the
    /// original abstract reference. Paragraphs whose numId is unknown or whose instance has no
    /// children are skipped.
    /// </summary>
    internal void RenumberElements(List<XElement> elements, bool copyAbstracts)
    {
      if (numberingDocument == null)
        return;
      // DescendantsAndSelf covers both the given elements and any nested paragraphs.
      List<XElement> paragraphs = elements.DescendantsAndSelf(WordXmlNames.Paragraph).Where<XElement>(HasKnownNumbering).ToList<XElement>();
      if (paragraphs.Count == 0)
        return;
      Dictionary<string, int> abstractMap = copyAbstracts ? new Dictionary<string, int>() : null;
      Dictionary<string, int> instanceMap = new Dictionary<string, int>();
      foreach (XElement paragraph in paragraphs)
      {
        string numId = ResolveNumId(paragraph);
        if (numId.Length == 0 || !instances.ContainsKey(numId))
          continue;
        InstanceEntry instance = instances[numId];
        if (!instance.Element.HasElements)
          continue;
        AbstractEntry abstractEntry = !copyAbstracts || !abstracts.ContainsKey(instance.AbstractKey) ? null : abstracts[instance.AbstractKey];
        int newId;
        if (!instanceMap.TryGetValue(numId, out newId))
        {
          // Example: with maxInstanceId 7, the first new numId gets 8 and the next distinct one
          // gets 9; repeats reuse the map entry.
          newId = maxInstanceId = maxInstanceId + 1;
          instanceMap[numId] = newId;
          // The stored element already has a parent, so LINQ to XML inserts a copy; the original
          // stays in place and NextNode reaches the copy.
          lastInstance.AddAfterSelf(instance.Element);
          lastInstance = lastInstance.NextNode as XElement;
          lastInstance.SetAttributeValue(WordXmlNames.NumId, newId);
          if (copyAbstracts && abstractEntry != null)
          {
            int newAbstractId;
            if (!abstractMap.TryGetValue(abstractEntry.Key, out newAbstractId))
            {
              newAbstractId = maxAbstractId = maxAbstractId + 1;
              abstractMap[abstractEntry.Key] = newAbstractId;
              lastAbstract.AddAfterSelf(abstractEntry.Element);
              lastAbstract = lastAbstract.NextNode as XElement;
              lastAbstract.SetAttributeValue(WordXmlNames.AbstractNumId, newAbstractId);
              // The copied abstract gets a fresh nsid only when the source had one, so it does not
              // share the source's nsid.
              if (abstractEntry.Nsid.Length != 0)
              {
                string nsid = NextNsid();
                lastAbstract.Element(WordXmlNames.Nsid).SetAttributeValue(WordXmlNames.Val, nsid);
              }

              AbstractEntry copiedAbstract = new AbstractEntry(lastAbstract);
              // Copies are indexed under their new ids so later lookups of those ids find them.
              abstracts[copiedAbstract.Key] = copiedAbstract;
            }

            // Points the cloned instance at the copied abstract; on a repeat abstract key the id
            // comes from abstractMap.
            lastInstance.Element(WordXmlNames.AbstractNumId).SetAttributeValue(WordXmlNames.Val, newAbstractId);
          }

          InstanceEntry copiedInstance = new InstanceEntry(lastInstance);
          instances[copiedInstance.Key] = copiedInstance;
        }

        SetNumId(paragraph, newId);
      }
    }

    /// <summary>
    /// Increments the counter and formats it with a format string from the table until the result
    /// is not among the nsids read at load.
    /// </summary>
    private string NextNsid()
    {
      string nsid;
      do
      {
        nsidCounter++;
        nsid = nsidCounter.ToString((string) GetString(12354));
      }
      while (usedNsids.Contains(nsid));

      return nsid;
    }

    /// <summary>
    /// Adds the parsed table element to the styles root at most once, then saves the part. Does
    /// nothing when a matching style was seen or there is no styles part.
    /// </summary>
    internal void SaveIfChanged()
    {
      if (hasListStyle || stylesDocument == null)
        return;
      AddChild(GetRoot(stylesDocument.Document), ParseElement(GetString(12362)));
      hasListStyle = true;
      SavePart(stylesDocument.Part, stylesDocument.Document, cancellationToken);
    }

    /// <summary>
    /// These helpers are thin casts over LINQ to XML calls; a wrong type raises
    /// InvalidCastException.
    /// </summary>
    internal static object GetAttribute(object element, object name)
    {
      return ((XElement) element).Attribute((XName) name);
    }

    /// <summary>
    /// Looks up text by numeric id in StringTable.
    /// </summary>
    internal static object GetString(int id)
    {
      return StringTable.jbq(id);
    }

    internal static object GetAttributeValue(object attribute)
    {
      return ((XAttribute) attribute).Value;
    }

    internal static bool NotEquals(object left, object right)
    {
      return (string) left != (string) right;
    }

    internal static object GetChildElement(object container, object name)
    {
      return ((XContainer) container).Element((XName) name);
    }

    internal static object GetRoot(object document)
    {
      return ((XDocument) document).Root;
    }

    internal static object ParseElement(object text)
    {
      return XElement.Parse((string) text);
    }

    internal static void AddChild(object container, object content)
    {
      ((XContainer) container).Add(content);
    }

    internal static void SavePart(object part, object document, CancellationToken cancellationToken)
    {
      PackageHelper.SaveDocument((PackagePart) part, (XDocument) document, cancellationToken);
    }

    /// <summary>
    /// Level and numId implied by a style. IsLinked is true only for entries built from styles.
    /// </summary>
    private sealed class LevelDefinition
    {
      public readonly int? Level;
      public readonly string Name;
      public readonly bool IsLinked;

      public LevelDefinition(int? level, string name, bool isLinked)
      {
        Level = level;
        Name = name;
        IsLinked = isLinked;
      }
    }

    /// <summary>
    /// Wraps a numbering instance: Key is the numId attribute text (empty when absent), Id is its
    /// parsed value, and AbstractKey is the abstractNumId child's val.
    /// </summary>
    private sealed class InstanceEntry
    {
      public readonly string Key;
      public readonly int Id;
      public readonly XElement Element;
      public readonly string AbstractKey;

      public InstanceEntry(XElement element)
      {
        Element = element;
        XAttribute id = (XAttribute) GetAttribute(element, WordXmlNames.NumId);
        if (id != null)
        {
          Key = (string) GetValue(id);
          Id = ParseInt(id.Value);
        }
        else
        {
          Key = string.Empty;
        }

        XElement abstractElement = (XElement) GetElement(element, WordXmlNames.AbstractNumId);
        if (abstractElement == null)
        {
          AbstractKey = string.Empty;
          return;
        }

        XAttribute abstractId = (XAttribute) GetAttribute(abstractElement, WordXmlNames.Val);
        // A missing val leaves AbstractKey empty, so RenumberElements finds no abstract to copy.
        AbstractKey = abstractId != null ? abstractId.Value : string.Empty;
      }

      internal static object GetAttribute(object element, object name)
      {
        return ((XElement) element).Attribute((XName) name);
      }

      internal static object GetValue(object attribute)
      {
        return ((XAttribute) attribute).Value;
      }

      internal static int ParseInt(object text)
      {
        return PackageHelper.ParseDigits((string) text);
      }

      internal static object GetElement(object container, object name)
      {
        return ((XContainer) container).Element((XName) name);
      }
    }

    /// <summary>
    /// Wraps an abstract definition: Key and Id come from its abstractNumId attribute, and Nsid
    /// from the nsid child's val, empty when either is missing.
    /// </summary>
    private sealed class AbstractEntry
    {
      public readonly string Key;
      public readonly int Id;
      public readonly XElement Element;
      public readonly string Nsid;

      public AbstractEntry(XElement element)
      {
        Element = element;
        XAttribute id = element.Attribute(WordXmlNames.AbstractNumId);
        if (id != null)
        {
          Key = (string) GetValue(id);
          Id = ParseInt(GetValue(id));
        }
        else
        {
          Key = string.Empty;
        }

        XElement nsidElement = (XElement) GetElement(element, WordXmlNames.Nsid);
        if (nsidElement == null)
        {
          Nsid = string.Empty;
          return;
        }

        XAttribute nsid = (XAttribute) GetAttribute(nsidElement, WordXmlNames.Val);
        Nsid = (string) (nsid != null ? GetValue(nsid) : string.Empty);
      }

      internal static object GetValue(object attribute)
      {
        return ((XAttribute) attribute).Value;
      }

      internal static int ParseInt(object text)
      {
        return PackageHelper.ParseDigits((string) text);
      }

      internal static object GetElement(object container, object name)
      {
        return ((XContainer) container).Element((XName) name);
      }

      internal static object GetAttribute(object element, object name)
      {
        return ((XElement) element).Attribute((XName) name);
      }
    }
  }
}
