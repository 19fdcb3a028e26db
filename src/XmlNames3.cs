using System.Xml.Linq;

namespace Templating {
	abstract class XmlNames3 {
		internal static readonly XName XmlName1;
		internal static readonly XName XmlName2;
		internal static readonly XName XmlName3;
		internal static readonly XName XmlName4;
		internal static readonly XName XmlName5;
		internal static readonly XName XmlName6;
		internal static readonly XName XmlName7;
		internal static readonly XName XmlName8;
		internal static readonly XName XmlName9;
		internal static readonly XName XmlName10;
		internal static readonly XName XmlName11;
		internal static readonly XName XmlName12;
		internal static readonly XName XmlName13;
		internal static readonly XName XmlName14;
		internal static readonly XName XmlName15;
		internal static readonly XName XmlName16;
		internal static readonly XName XmlName17;
		internal static readonly XName XmlName18;
		internal static readonly XName XmlName19;
		internal static readonly XName XmlName20;
		internal static readonly XName XmlName21;
		internal static readonly XName XmlName22;
		internal static readonly XName XmlName23;
		internal static readonly XName XmlName24;
		internal static readonly XName XmlName25;
		internal static readonly XName XmlName26;
		internal static readonly XName XmlName27;
		internal static readonly XName XmlName28;
		internal static readonly XName XmlName29;
		internal static readonly XName XmlName30;
		internal static readonly XName XmlName31;
		internal static readonly XName XmlName32;
		internal static readonly XName XmlName33;
		internal static readonly XName XmlName34;
		internal static readonly XName XmlName35;
		internal static readonly XName XmlName36;
		internal static readonly XName XmlName37;
		internal static readonly XName XmlName38;
		internal static readonly XName XmlName39;
		internal static readonly XName XmlName40;
		internal static readonly XName XmlName41;
		internal static readonly XName XmlName42;
		internal static readonly XName XmlName43;
		internal static readonly XName XmlName44;
		internal static readonly XName XmlName45;
		internal static readonly XName XmlName46;
		internal static readonly XName XmlName47;
		internal static readonly XName XmlName48;
		internal static readonly XName XmlName49;
		internal static readonly XName XmlName50;
		internal static readonly XName XmlName51;
		internal static readonly XName XmlName52;
		internal static readonly XName XmlName53;
		internal static readonly XName XmlName54;
		internal static readonly XName XmlName55;
		internal static readonly XName XmlName56;
		internal static readonly XName XmlName57;
		internal static readonly XName XmlName58;
		internal static readonly XName XmlName59;
		internal static readonly XName XmlName60;
		internal static readonly XName XmlName61;
		internal static readonly XName XmlName62;
		internal static readonly XName XmlName63;
		internal static readonly XName XmlName64;
		internal static readonly XName XmlName65;
		internal static readonly XName XmlName66;
		internal static readonly XName XmlName67;
		internal static readonly XName XmlName68;

		// Word names share entry 578, the namespace TemplateBuilder and DocumentTemplater read for them;
		// names 58 and 59 are chart names (entry 1842). XmlName35 is read by no caller.
		static XmlNames3() {
			string w = StringTable.jbq(578), c = StringTable.jbq(1842), d = StringTable.jbq(64900), v = StringTable.jbq(64902), g = StringTable.jbq(64904);
			XmlName1 = XName.Get(StringTable.jbq(572), w);
			XmlName2 = XName.Get(StringTable.jbq(702), w);
			XmlName3 = XName.Get(StringTable.jbq(708), w);
			XmlName4 = XName.Get(StringTable.jbq(716), w);
			XmlName5 = XName.Get(StringTable.jbq(724), w);
			XmlName6 = XName.Get(StringTable.jbq(734), w);
			XmlName7 = XName.Get(StringTable.jbq(64000), w);
			XmlName8 = XName.Get(StringTable.jbq(64002), w);
			XmlName9 = XName.Get(StringTable.jbq(64004), w);
			XmlName10 = XName.Get(StringTable.jbq(64006), w);
			XmlName11 = XName.Get(StringTable.jbq(64008), w);
			XmlName12 = XName.Get(StringTable.jbq(64010), w);
			XmlName13 = XName.Get(StringTable.jbq(848), w);
			XmlName14 = XName.Get(StringTable.jbq(64012), w);
			XmlName15 = XName.Get(StringTable.jbq(874), w);
			XmlName16 = XName.Get(StringTable.jbq(64014), w);
			XmlName17 = XName.Get(StringTable.jbq(64016), w);
			XmlName18 = XName.Get(StringTable.jbq(64018), w);
			XmlName19 = XName.Get(StringTable.jbq(64020), w);
			XmlName20 = XName.Get(StringTable.jbq(64022), w);
			XmlName21 = XName.Get(StringTable.jbq(64024), w);
			XmlName22 = XName.Get(StringTable.jbq(64026), w);
			XmlName23 = XName.Get(StringTable.jbq(64028), w);
			XmlName24 = XName.Get(StringTable.jbq(64030), w);
			XmlName25 = XName.Get(StringTable.jbq(998), w);
			XmlName26 = XName.Get(StringTable.jbq(64032), w);
			XmlName27 = XName.Get(StringTable.jbq(64034), w);
			XmlName28 = XName.Get(StringTable.jbq(64036), w);
			XmlName29 = XName.Get(StringTable.jbq(64038), d);
			XmlName30 = XName.Get(StringTable.jbq(64040), w);
			XmlName31 = XName.Get(StringTable.jbq(64042), w);
			XmlName32 = XName.Get(StringTable.jbq(64044), w);
			XmlName33 = XName.Get(StringTable.jbq(1270), w);
			XmlName34 = XName.Get(StringTable.jbq(64046), w);
			XmlName36 = XName.Get(StringTable.jbq(64048), w);
			XmlName37 = XName.Get(StringTable.jbq(64050), w);
			XmlName38 = XName.Get(StringTable.jbq(64052), w);
			XmlName39 = XName.Get(StringTable.jbq(64054), w);
			XmlName40 = XName.Get(StringTable.jbq(64056), w);
			XmlName41 = XName.Get(StringTable.jbq(64058), w);
			XmlName42 = XName.Get(StringTable.jbq(64060), w);
			XmlName43 = XName.Get(StringTable.jbq(64062), w);
			XmlName44 = XName.Get(StringTable.jbq(64064), w);
			XmlName45 = XName.Get(StringTable.jbq(64066), w);
			XmlName46 = XName.Get(StringTable.jbq(64068), w);
			XmlName47 = XName.Get(StringTable.jbq(64070), w);
			XmlName48 = XName.Get(StringTable.jbq(64072), w);
			XmlName49 = XName.Get(StringTable.jbq(64074), w);
			XmlName50 = XName.Get(StringTable.jbq(64076), w);
			XmlName51 = XName.Get(StringTable.jbq(64078), w);
			XmlName52 = XName.Get(StringTable.jbq(64080), w);
			XmlName53 = XName.Get(StringTable.jbq(64082), w);
			XmlName54 = XName.Get(StringTable.jbq(64084), v);
			XmlName55 = XName.Get(StringTable.jbq(64086), v);
			XmlName56 = XName.Get(StringTable.jbq(64088), v);
			XmlName57 = XName.Get(StringTable.jbq(64090), v);
			XmlName58 = XName.Get(StringTable.jbq(1828), c);
			XmlName59 = XName.Get(StringTable.jbq(10916), c);
			XmlName60 = XName.Get(StringTable.jbq(64092), g);
			XmlName61 = XName.Get(StringTable.jbq(64094), g);
			XmlName62 = XName.Get(StringTable.jbq(64096), w);
			XmlName63 = XName.Get(StringTable.jbq(64098), w);
			XmlName64 = XName.Get(StringTable.jbq(64100), w);
			XmlName65 = XName.Get(StringTable.jbq(64102), w);
			XmlName66 = XName.Get(StringTable.jbq(64104), w);
			XmlName67 = XName.Get(StringTable.jbq(64106), w);
			XmlName68 = XName.Get(StringTable.jbq(64108), w);
		}

		internal static XName Run { get { return XmlName1; } }
		internal static XName Text { get { return XmlName2; } }
		internal static XName Cell { get { return XmlName3; } }
		internal static XName Row { get { return XmlName4; } }
		internal static XName Table { get { return XmlName5; } }
		internal static XName Grid { get { return XmlName6; } }
		internal static XName CellProperties { get { return XmlName10; } }
		internal static XName CellWidth { get { return XmlName11; } }
		internal static XName VerticalMerge { get { return XmlName12; } }
		internal static XName Width { get { return XmlName13; } }
		internal static XName GridSpan { get { return XmlName14; } }
		internal static XName Paragraph { get { return XmlName15; } }
		internal static XName Break { get { return XmlName25; } }
		internal static XName Body { get { return XmlName30; } }
		internal static XName Val { get { return XmlName33; } }
		internal static XName Hyperlink { get { return XmlName46; } }
		internal static XName ChartName { get { return XmlName58; } }
		internal static XName ExternalDataName { get { return XmlName59; } }
	}
}
