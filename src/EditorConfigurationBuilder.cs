/*
 * Collects editor settings through chained calls, each of which returns this same builder.
 * Configure then hands back the factory builder given to the constructor, which ends the chain and
 * returns control to the outer builder. The nullable flags stay null until their setter runs,
 * which lets a reader tell "never set" apart from false.
 */
using System;
using System.Collections.Generic;
using ELVIVEX.Templater;

namespace Templating
{
	internal class EditorConfigurationBuilder : IEditorConfigurationBuilder
	{
		private readonly IDocumentFactoryBuilder _factoryBuilder;

		/// <summary>
		/// Unlike the other flags, this one is a public field with no wrapping property, so any
		/// code holding the builder can overwrite it.
		/// </summary>
		public bool? TagDetectionEnabled;

		/// <summary>
		/// Keyed by tag, with the alias name as the value. Each tag can hold only one alias, but
		/// one name may be given to several tags.
		/// </summary>
		public readonly Dictionary<string, string> Aliases;

		private bool _configured;

		private bool _debugLog;

		private bool? _tagListing;

		private bool? _issuesListing;

		private bool? _tagManagement;

		private Func<object, IDictionary<string, TagMetadata>> _metadataResolver;

		public bool Configured
		{
			get { return _configured; }
			private set { _configured = value; }
		}

		public bool DebugLogEnabled
		{
			get { return _debugLog; }
			private set { _debugLog = value; }
		}

		public bool? TagListingEnabled
		{
			get { return _tagListing; }
			private set { _tagListing = value; }
		}

		public bool? IssuesListingEnabled
		{
			get { return _issuesListing; }
			private set { _issuesListing = value; }
		}

		public bool? TagManagementEnabled
		{
			get { return _tagManagement; }
			private set { _tagManagement = value; }
		}

		public Func<object, IDictionary<string, TagMetadata>> MetadataResolverFunc
		{
			get { return _metadataResolver; }
			private set { _metadataResolver = value; }
		}

		public EditorConfigurationBuilder(IDocumentFactoryBuilder factoryBuilder)
		{
			Aliases = new Dictionary<string, string>();
			_factoryBuilder = factoryBuilder;
		}

		public IEditorConfigurationBuilder TagManagement(bool value)
		{
			TagManagementEnabled = value;
			return this;
		}

		public IEditorConfigurationBuilder TagListing(bool value)
		{
			TagListingEnabled = value;
			return this;
		}

		public IEditorConfigurationBuilder TagDetection(bool value)
		{
			TagDetectionEnabled = value;
			return this;
		}

		public IEditorConfigurationBuilder IssuesListing(bool value)
		{
			IssuesListingEnabled = value;
			return this;
		}

		/// <summary>
		/// Both arguments must be non-empty. Calling it twice for the same tag throws instead of
		/// replacing the first alias.
		/// </summary>
		public IEditorConfigurationBuilder AddAlias(string name, string tag)
		{
			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(tag))
			{
				throw new ArgumentException(Resources.AliasCannotBeNullOrEmpty);
			}
			if (Aliases.ContainsKey(tag))
			{
				throw new ArgumentException(string.Concat(Resources.DuplicateAliasDefinedForAnotherTag, tag, Resources.DuplicateAliasSuffix));
			}
			Aliases[tag] = name;
			return this;
		}

		public IEditorConfigurationBuilder MetadataResolver(Func<object, IDictionary<string, TagMetadata>> resolver)
		{
			MetadataResolverFunc = resolver;
			return this;
		}

		public IEditorConfigurationBuilder DebugLog(bool enable)
		{
			DebugLogEnabled = enable;
			return this;
		}

		/// <summary>
		/// Only records the flag. The returned object is the one passed in at construction, so
		/// later calls continue on the factory builder.
		/// </summary>
		public IDocumentFactoryBuilder Configure(bool doConfigure)
		{
			Configured = doConfigure;
			return _factoryBuilder;
		}
	}
}
