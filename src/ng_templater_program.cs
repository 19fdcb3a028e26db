/*
 * Verifies a signed two-part text and turns the outcome into a message string, and also holds
 * helpers for template macro metadata and bound XML elements. SignedResourceLoader finds the text
 * in a file or an embedded assembly resource. It checks the RSA signature over the first part and
 * inspects that part's content, caching one result per instance. MetadataProcessor rebuilds each
 * reported name as a bracketed token with colon-separated metadata and hands it back to the
 * ITemplater. SourceElement and TypedElement pair a new XElement with its source element,
 * callbacks and an optional payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ELVIVEX.Templater;

namespace Templating
{
    /// <summary>
    /// Lazily produces a verification result in which an empty string means accepted and any other
    /// value is a string-table message.
    /// </summary>
    internal sealed class SignedResourceLoader
    {
        private static readonly RSACryptoServiceProvider RsaPubKey;
        private static readonly string hashOIDValue;
        /// <summary>
        /// Captures the constructor arguments so nothing is read until GetValue first runs.
        /// </summary>
        private readonly Func<string> loader;
        private static readonly char[] subArgsSplit;
        private string licenseValue;

        public SignedResourceLoader(bool debug, bool before, string rules, string output, string licenseInfoFilePath)
        {
            loader = () => ReadVerifiedText(debug, before, rules, output, licenseInfoFilePath);
        }

        /// <summary>
        /// The first line becomes the signed text and the last line its Base64 signature; the rules
        /// and output arguments are used as given when no source overrides them.
        /// </summary>
        internal static string ReadVerifiedText(bool debug, bool before, string rules, string output, string licenseInfoFilePath)
        {
            // Assigns the captured parameters, so a one-line source sets both parts to that same
            // line.
            Action<string[]> action = content =>
            {
                rules = content.First();
                output = content.Last();
            };

            try
            {
                if (!string.IsNullOrEmpty(licenseInfoFilePath) && File.Exists(licenseInfoFilePath))
                {
                    action(File.ReadAllLines(licenseInfoFilePath));
                }
                else if (!string.IsNullOrEmpty(licenseInfoFilePath) && (rules == null || output == null))
                {
                    // Searches the entry assembly plus every loaded non-dynamic assembly and takes
                    // the first resource whose name ends with the given path.
                    Stream macrosValue = new[] { Assembly.GetEntryAssembly() }
                        .Union(AppDomain.CurrentDomain.GetAssemblies())
                        .Where(assembly => assembly != null && !assembly.IsDynamic)
                        .SelectMany(assembly => Bootstrap.jgu(assembly),
                            (assembly, name) => new AssemblyResource<Assembly, string>(assembly, name))
                        .Where(resource => resource.name.EndsWith(licenseInfoFilePath))
                        .Select(resource => resource.asm.GetManifestResourceStream(resource.name))
                        .FirstOrDefault();

                    if (macrosValue != null)
                    {
                        using (StreamReader streamReader = new StreamReader(macrosValue))
                            action(streamReader.ReadToEnd().Split(subArgsSplit));
                    }
                }

                // Rejects by string length before decoding, so a signed text must be 5 to 100
                // characters and the signature 400 to 1000.
                if (string.IsNullOrEmpty(rules) || rules.Length < 5 || rules.Length > 100
                    || string.IsNullOrEmpty(output) || output.Length < 400 || output.Length > 1000)
                {
                    return StringTable.jbq(2352);
                }

                // Invalid Base64 throws and ends in the catch. As an example, 684 characters
                // decode to 512 bytes, the only length that goes on to verification; 256 bytes
                // gets its own message.
                byte[] signature = Convert.FromBase64String(output);
                if (signature.Length == 256)
                    return StringTable.jbq(2460);
                if (signature.Length != 512)
                    return StringTable.jbq(2572);

                // A leading byte-order mark is dropped so the verified bytes match what was
                // signed.
                string text = rules[0] == '\uFEFF' ? rules.Substring(1) : rules;

                if (!RsaPubKey.VerifyData(Encoding.UTF8.GetBytes(text), hashOIDValue, signature))
                    return StringTable.jbq(2572);

                // Returns the accepted result at once when the unstripped text has no '@'; debug,
                // before and the version check apply only to texts that contain one.
                if (!rules.Contains('@'))
                    return string.Empty;

                if (debug)
                    return StringTable.jbq(2704);

                if (before)
                    return StringTable.jbq(2896);

                // The prefix check and colon >= 2 guarantee the substring below has at least one
                // character.
                int colon = text.IndexOf(':');
                if (!text.StartsWith(StringTable.jbq(3078), StringComparison.Ordinal) || colon < 2)
                    return StringTable.jbq(3084);

                // Parses the characters between index 1 and the colon. For example, a colon at
                // index 3 reads indices 1 and 2, and "12" gives 12, which passes the minimum of 6.
                int version;
                if (int.TryParse(text.Substring(1, colon - 1), out version) && version >= 6)
                    return string.Empty;

                return StringTable.jbq(3216);
            }
            catch
            {
                // Any exception, including a failed decode or read, logs one line to standard
                // error and returns a fixed message.
                TextWriter logger = Console.Error;
                if (logger != null)
                    logger.WriteLine(StringTable.jbq(3358));
                return StringTable.jbq(3434);
            }
        }

        /// <summary>
        /// The first result is cached; because accepted results are empty rather than null, the
        /// loader runs only once while the cached value stays non-null.
        /// </summary>
        internal string GetValue()
        {
            if (licenseValue == null)
                licenseValue = loader();
            return licenseValue;
        }
    }

    internal sealed class AssemblyResource<T1, T2>
    {
        internal readonly T1 asm;
        internal readonly T2 name;
        public AssemblyResource(T1 asm, T2 name) { this.asm = asm; this.name = name; }
    }

    internal class MetadataProcessor : UnprocessedHandler
    {
        /// <summary>
        /// Skipped entries add nothing, not even a separator. Entries containing ':' or ']' have
        /// two substitutions applied, and one closing string-table fragment always ends the token.
        /// </summary>
        private static void appendSrvcToStrBuilder(StringBuilder builder, string[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                string metadata = values[i];

                if (metadata.StartsWith(StringTable.jbq(3568), StringComparison.Ordinal))
                    continue;

                builder.Append(':');

                if (metadata.IndexOf(':') != -1 || metadata.IndexOf(']') != -1)
                {
                    builder.Append(metadata
                        .Replace(StringTable.jbq(32), StringTable.jbq(24))
                        .Replace(StringTable.jbq(46), StringTable.jbq(38)));
                }
                else
                {
                    builder.Append(metadata);
                }
            }

            builder.Append(StringTable.jbq(3580));
        }

        /// <summary>
        /// Names whose first metadata entry equals a particular string-table value are left
        /// untouched.
        /// </summary>
        public void OnUnprocessed(string elementName, ITemplater invoker, IEnumerable<string> services, object state)
        {
            if (elementName.Length == 0)
            {
                return;
            }

            StringBuilder manageState = new StringBuilder();

            foreach (var macroName in services)
            {
                string[] serviceArgs = invoker.GetMetadata(macroName, false);

                manageState.Length = 0;
                manageState.Append(StringTable.jbq(0)).Append(macroName).Append(']');

                // With no metadata, the bare token is passed to the single-argument Replace
                // overload.
                if (serviceArgs == null || serviceArgs.Length == 0)
                {
                    manageState.Append(StringTable.jbq(3580));
                    invoker.Replace(macroName, manageState.ToString());
                }
                else if (serviceArgs[0] != StringTable.jbq(3610))
                {
                    appendSrvcToStrBuilder(manageState, serviceArgs);

                    // Replace returns an index, and each further pass rebuilds the token from the
                    // metadata for that index until -1 is returned.
                    int index = invoker.Replace(macroName, 0, manageState.ToString());

                    while (index != -1)
                    {
                        manageState.Length = 0;
                        manageState.Append(StringTable.jbq(0)).Append(macroName).Append(']');

                        appendSrvcToStrBuilder(manageState, invoker.GetMetadata(macroName, index));
                        index = invoker.Replace(macroName, index, manageState.ToString());
                    }
                }
            }
        }
    }

    internal class SourceElement : XElement
    {
        internal readonly XElement Source;

        private readonly Action<object> valueHandler;

        private readonly Action completionHandler;

        /// <summary>
        /// The bind string becomes this element's content, while the element passed in is kept
        /// separately as Source.
        /// </summary>
        public SourceElement(XElement element, XName name, string bind, Action<object> handler, Action postBind)
            : base(name, bind)
        {
            Source = element;
            valueHandler = handler;
            completionHandler = postBind;
        }

        /// <summary>
        /// Passes the element's current string Value; no null check is made here, so a handler must
        /// be supplied.
        /// </summary>
        public void InvokeValueHandler()
        {
            valueHandler(Value);
        }

        public void InvokeCompletionHandler()
        {
            if (completionHandler != null)
                completionHandler();
        }
    }

    /// <summary>
    /// Adds a typed payload without changing how the callbacks run.
    /// </summary>
    internal sealed class TypedElement<T> : SourceElement
    {
        internal readonly T Payload;

        public TypedElement(XElement element, XName name, string bind, Action<object> handler, Action postBind, T payload)
            : base(element, name, bind, handler, postBind)
        {
            Payload = payload;
        }
    }
}
