/*
 * Picks a template processor from a file extension and wraps it in a TemplateHost. There are four
 * groups of extensions. Three of them open the input as a package through one or two
 * SeekableBuffer layers, build a package templater, and hand the package, the streams and a
 * tag-removal callback to PackageHelper.CreateFinisher. The fourth group streams the input
 * straight into a TemplateDocument. The buffering and change-log choices are fixed once in the
 * constructor and apply to every handler created later.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using ELVIVEX.Templater;

namespace Templating
{
	/// <summary>
	/// Создает обработчик шаблона по расширению файла.
	/// </summary>
	internal sealed class ProcessorFactory : IDocumentHandler
	{
		/// <summary>
		/// Bound to loader.GetValue and passed to every finisher, so the loader value is read again
		/// there rather than cached here.
		/// </summary>
		private readonly Func<string> resourceValue;
		private readonly EditorConfigurationBuilder configuration;
		/// <summary>
		/// Passed unchanged to every processor this factory creates.
		/// </summary>
		private readonly Func<object, string, string[], object>[] formatters;
		private readonly Regex tagPattern;
		private readonly int limit;
		private readonly int partition;
		private readonly Func<XDocument, ImageInfo> imageInfo;
		/// <summary>
		/// A non-null certificate changes how packages are opened and is passed to each finisher;
		/// TemplateRenderer also receives it as a flag.
		/// </summary>
		private readonly X509Certificate2 certificate;
		/// <summary>
		/// When true, the seekable buffer over the input is wrapped in a second SeekableBuffer.
		/// </summary>
		private readonly bool doubleBuffer;
		/// <summary>
		/// When true, each package handler gets its own ChangeLog instead of ChangeLog.EmptyNode.
		/// </summary>
		private readonly bool trackNodes;
		/// <summary>
		/// Used only by the TemplateRenderer branch.
		/// </summary>
		private readonly Options options;

		public ProcessorFactory(
			SignedResourceLoader loader,
			EditorConfigurationBuilder configuration,
			Func<object, string, string[], object>[] formatters,
			Regex tagPattern,
			int limit,
			int partition,
			Func<XDocument, ImageInfo> imageInfo,
			X509Certificate2 certificate,
			Options options
			)
		{
			resourceValue = new Func<string>(loader.GetValue);
			this.configuration = configuration;
			this.formatters = formatters;
			this.tagPattern = tagPattern;
			this.limit = limit;
			this.partition = partition;
			this.imageInfo = imageInfo;
			this.certificate = certificate;
			this.options = options;
			// Requires a configuration, either Configured or DebugLogEnabled, and an empty loader
			// value; with a null configuration both flags are false.
			doubleBuffer = this.configuration != null && (this.configuration.Configured || this.configuration.DebugLogEnabled) && string.IsNullOrEmpty(loader.GetValue());
			// Stricter than doubleBuffer because it needs DebugLogEnabled, so whenever trackNodes
			// is true, doubleBuffer is true as well.
			trackNodes = this.configuration != null && this.configuration.DebugLogEnabled && string.IsNullOrEmpty(loader.GetValue());
		}

		/// <summary>
		/// Создает обработчик для потока с указанным расширением.
		/// </summary>
		public TemplateHost CreateHandler(Stream input, string extension, Func<Stream> createOutput, CancellationToken cancellation)
		{
			// Lower-cased with the invariant culture so extension matching ignores case; a null
			// extension stays null.
			string type = extension != null ? extension.ToLowerInvariant() : null;
			// The first group of four table entries selects DocumentTemplater.
			if (type == StringTable.Get(45450) || type == StringTable.Get(45464) || type == StringTable.Get(45476) || type == StringTable.Get(45490))
			{
				ChangeLog nodes = trackNodes ? new ChangeLog() : null;
				// The finisher receives both this inner buffer and the possibly doubled stream, so
				// it can reach the inner layer directly.
				var buffer = new SeekableBuffer(input);
				var stream = doubleBuffer ? new SeekableBuffer(buffer) : buffer;
				// The second argument is true exactly when a certificate is configured.
				Package package = PackageHelper.OpenPackage(stream, certificate != null);
				var templater = new DocumentTemplater(package, formatters, tagPattern, cancellation, limit, partition, imageInfo, nodes != null ? nodes.CreateNode() : ChangeLog.EmptyNode);
				// The finisher gets the templater's two URIs and RemoveTag as its tag callback;
				// the three package branches differ only in the processor type and these members.
				return new TemplateHost
				{
					Templater = templater,
					ElementHandler = PackageHelper.CreateFinisher(package, stream, resourceValue, nodes, configuration, cancellation, buffer, templater.BaseUri, templater.EngineUri, certificate, createOutput, new Action<string>(templater.RemoveTag))
				};
			}
			// The second group selects TemplateRenderer, the only processor given the certificate
			// flag and options.
			if (type == StringTable.Get(15114) || type == StringTable.Get(45502) || type == StringTable.Get(45514) || type == StringTable.Get(45528))
			{
				ChangeLog nodes = trackNodes ? new ChangeLog() : null;
				var buffer = new SeekableBuffer(input);
				var stream = doubleBuffer ? new SeekableBuffer(buffer) : buffer;
				Package package = PackageHelper.OpenPackage(stream, certificate != null);
				var renderer = new TemplateRenderer(package, formatters, tagPattern, cancellation, limit, partition, imageInfo, nodes != null ? nodes.CreateNode() : ChangeLog.EmptyNode, certificate != null, options);
				return new TemplateHost
				{
					Templater = renderer,
					ElementHandler = PackageHelper.CreateFinisher(package, stream, resourceValue, nodes, configuration, cancellation, buffer, renderer.BaseUri(), renderer.ContextUri(), certificate, createOutput, new Action<string>(renderer.Generate))
				};
			}
			// The third group selects TemplateEngine, with DropTag as the callback.
			if (type == StringTable.Get(45540) || type == StringTable.Get(45554) || type == StringTable.Get(45566) || type == StringTable.Get(45580))
			{
				ChangeLog nodes = trackNodes ? new ChangeLog() : null;
				var buffer = new SeekableBuffer(input);
				var stream = doubleBuffer ? new SeekableBuffer(buffer) : buffer;
				Package package = PackageHelper.OpenPackage(stream, certificate != null);
				var engine = new TemplateEngine(package, formatters, tagPattern, cancellation, limit, partition, imageInfo, nodes != null ? nodes.CreateNode() : ChangeLog.EmptyNode);
				return new TemplateHost
				{
					Templater = engine,
					ElementHandler = PackageHelper.CreateFinisher(package, stream, resourceValue, nodes, configuration, cancellation, buffer, engine.ResolveBaseUri(), engine.ResolveRootUri(), certificate, createOutput, new Action<string>(engine.DropTag))
				};
			}
			// The fourth group has six entries and skips packaging, buffering and change tracking,
			// even when trackNodes is set.
			if (type == StringTable.Get(45592) || type == StringTable.Get(45604) || type == StringTable.Get(45614) || type == StringTable.Get(45626) || type == StringTable.Get(45636) || type == StringTable.Get(45650))
			{
				Encoding encoding;
				// UTF-8 is used only when the extension ends with the last entry of this group;
				// otherwise null is passed.
				encoding = type.EndsWith(StringTable.Get(45650)) ? Encoding.UTF8 : null;
				// TemplateDocument reads the raw input and gets the output factory itself rather
				// than through a finisher.
				var processor = new TemplateDocument(input, createOutput, encoding, formatters, tagPattern, cancellation, limit, partition, ChangeLog.EmptyNode);
				return new TemplateHost
				{
					Templater = processor,
					ElementHandler = new Action<XElement>(element => processor.FlushOutput())
				};
			}
			// Any other extension, including null, yields null, so callers must check the result.
			return null;
		}
	}
}
