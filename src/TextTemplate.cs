/*
 * Holds template text with an ordered list of path segments that mark tag positions in it, plus a
 * terminator, tokens, an index and a completion flag. Create starts a template with no segments,
 * index -1 and not complete. Expand copies a template for new tokens and a new index, cloning each
 * segment under the copy. Render writes the text with each tag swapped for its segment's name,
 * then the terminator.
 */
using System.Collections.Generic;
using System.Text;

namespace Templating {
	internal class TextTemplate {
		internal readonly string Template;
		internal readonly List<PathSegment> Parts;
		internal readonly string Terminator;
		internal readonly string[] Tokens;
		internal int Index;
		internal bool Complete;
		/// <summary>
		/// Shared by every template that has no segments, so it must never be added to.
		/// </summary>
		private static readonly List<PathSegment> EmptyParts = new List<PathSegment>(0);

		internal TextTemplate (string template, List<PathSegment> parts, string terminator, string[] tokens, int index, bool complete) {
			Template = template;
			Parts = parts;
			Terminator = terminator;
			Tokens = tokens;
			Index = index;
			Complete = complete;
		}

		internal static TextTemplate Create (string template, string terminator, string[] tokens) {
			return new TextTemplate(template, EmptyParts, terminator, tokens, -1, false);
		}

		internal TextTemplate Expand (string[] tokens, int index) {
			if (Parts.Count == 0) {
				// With no segments there is nothing to clone, and the copy always starts as not
				// complete.
				return new TextTemplate(Template, EmptyParts, Terminator, tokens, index, false);
			}
			var parts = new List<PathSegment>(Parts.Count);
			// The copy is built before its segments so that each clone can be attached to it, and
			// Complete carries over.
			var result = new TextTemplate(Template, parts, Terminator, tokens, index, Complete);
			for (int i = 0; i < Parts.Count; i++) {
				parts.Add(Parts[i].CloneUnder(result));
			}
			return result;
		}

		/// <summary>
		/// Segments must be in ascending Start order, because each one copies the text from the end
		/// of the previous tag up to its own start.
		/// </summary>
		internal void Render (StringBuilder sb) {
			if (Parts.Count == 0) {
				sb.Append(Template).Append(Terminator);
				return;
			}
			int position = 0;
			for (int i = 0; i < Parts.Count; i++) {
				var part = Parts[i];
				sb.Append(Template, position, part.Start - position);
				sb.Append(part.Name);
				// Resume after the tag's declaration text; a tag starting at 5 with an 8-character
				// declaration resumes copying at 13.
				position = part.Start + part.Declaration().Value.Length;
			}
			sb.Append(Template, position, Template.Length - position).Append(Terminator);
		}
	}
}
