/*
 * Holds a templater and an XML element handler, runs one-time static setup and calls a startup
 * preparation step on every construction.
 */
using System;
using System.Xml.Linq;
using ELVIVEX.Templater;

namespace Templating
{
	internal class TemplateHost
	{
		public TemplateHost()
		{
			Prepare();
		}

		/// <summary>
		/// Runs once before any instance is built or static member used, so Prepare always follows
		/// this setup.
		/// </summary>
		static TemplateHost()
		{
			StringTable.Load();
			TemplateHost.InitializeRuntime();
		}

		internal static void Prepare()
		{
			StartupGuard.Prepare();
		}

		internal static bool HasNoInstance()
		{
			return TemplateHost.instance == null;
		}

		internal static TemplateHost GetInstance()
		{
			return TemplateHost.instance;
		}

		internal static void InitializeRuntime()
		{
			Bootstrap.Initialize();
		}

		public ITemplater Templater;

		public Action<XElement> ElementHandler;

		private static TemplateHost instance;
	}
}
