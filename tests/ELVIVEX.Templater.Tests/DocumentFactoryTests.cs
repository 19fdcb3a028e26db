/*
 * Uses DocumentFactory from the builder through to the written document. Run opens a factory over
 * a UTF-8 template, lets a callback act on the open document, and returns what disposal wrote. The
 * tests cover a single stream serving as both input and output, the three Build forms together
 * with the values SignedResourceLoader gives back, package output when the licence is refused,
 * opening by path, the argument checks of Open and TemplateRun, the built-in image plugin with
 * ImageCodecs, and Sign's certificate check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Threading;
using Templating;
using Xunit;

namespace ELVIVEX.Templater.Tests
{
    // The public start by use. Under the stand-in string table the text type is "s_45592" and the only tag
    // is "s_47338" (name ""), on a line that also holds '<'.
    public class DocumentFactoryTests
    {
        /// <summary>
        /// Text is the type string handed to Open.
        /// </summary>
        const string Text = "s_45592", Template = "a <s_47338> b\n";

        static string Run(IDocumentFactory factory, string template, Action<ITemplateDocument> use)
        {
            var output = new MemoryStream();
            // The callback runs before disposal, and the output is read only afterwards.
            using (ITemplateDocument document = factory.Open(new MemoryStream(Encoding.UTF8.GetBytes(template)), Text, output))
                use(document);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        [Fact]
        public void BuilderToDisposeWritesTheProcessedDocument()
        {
            // The rule for string data replaces the tag at the prefix with the string itself.
            IDocumentFactory factory = DocumentFactory.Builder().Include<string>((prefix, templater, value) => templater.Replace(prefix, value)).Build();
            Assert.Equal("a <X> b\n", Run(factory, Template, d => d.Process("X")));
            // One stream as template and output: rewritten from the start and trimmed to the shorter result.
            var both = new MemoryStream();
            // This template is longer than its processed result, which loses the tag's name.
            both.Write(Encoding.UTF8.GetBytes("a <s_47338> bbbbbbbb\n"));
            using (ITemplateDocument document = factory.Open(both, Text, both))
                document.Process("");
            // The stream ends with the result: no bytes of the longer template are left past it.
            Assert.Equal("a <> bbbbbbbb\n", Encoding.UTF8.GetString(both.ToArray()));
        }

        [Fact]
        public void EveryBuildFormRefusesTheLicenceAndStillWritesTheDocument()
        {
            string signature = Convert.ToBase64String(new byte[512]), file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "licence text", signature });
            try
            {
                // The three forms: default, from a licence file, and from text with a signature.
                var forms = new Func<IDocumentFactoryBuilder, IDocumentFactory>[] { b => b.Build(), b => b.Build(file), b => b.Build("licence text", signature) };
                foreach (var build in forms)
                {
                    // The document is written whichever form was used, both without the editor and
                    // with it.
                    Assert.Equal("a <X> b\n", Run(build(DocumentFactory.Builder()), Template, d => d.Templater.Replace("", "X")));
                    Assert.Equal("a <X> b\n", Run(build(DocumentFactory.Builder().ConfigureEditor().TagListing(true).Configure(true)), Template, d => d.Templater.Replace("", "X")));
                }
                // Build()'s default source is neither a file nor a resource: refused for missing text.
                Assert.Equal(StringTable.jbq(2352), new SignedResourceLoader(false, false, null, null, StringTable.jbq(5502)).GetValue());
                // Text and signature in bounds, from a file or given: no key to verify with, always refused.
                Assert.Equal(StringTable.jbq(3434), new SignedResourceLoader(false, false, null, null, file).GetValue());
                Assert.Equal(StringTable.jbq(3434), new SignedResourceLoader(false, false, "licence text", signature, null).GetValue());
                // Out of bounds or of the wrong size: refused before any check of the key.
                Assert.Equal(StringTable.jbq(2352), new SignedResourceLoader(false, false, "text", signature, null).GetValue());
                Assert.Equal(StringTable.jbq(2352), new SignedResourceLoader(false, false, "licence text", "short", null).GetValue());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RefusedLicenceReportsAndWritesThePackageUnchanged()
        {
            var made = new MemoryStream();
            using (Package package = Package.Open(made, FileMode.Create))
                package.CreatePart(new Uri("/a.xml", UriKind.Relative), "application/xml").GetStream().Write(new byte[] { 60, 97, 47, 62 });
            made.Position = 0;
            // The finisher reads from the package and writes through it via SeekableBuffer.
            var source = new SeekableBuffer(made);
            var editor = (EditorConfigurationBuilder)DocumentFactory.Builder().ConfigureEditor().TagListing(true);
            editor.Configure(true);
            var loader = new SignedResourceLoader(true, false, null, null, StringTable.jbq(5502));
            var target = new MemoryStream();
            string reported = null;
            // A finisher is built for the opened package with the refusing loader and the enabled
            // editor, writing to target and reporting through the last callback; it is invoked at
            // once.
            PackageHelper.CreateFinisher(PackageHelper.OpenPackage(source, false), source, loader.GetValue, null, editor, CancellationToken.None, source, null, null, null, () => target, s => reported = s)(null);
            // The reported string is the loader's refusal value.
            Assert.Equal(loader.GetValue(), reported);
            target.Position = 0;
            // The part is read back unchanged from the written package.
            using (Package written = Package.Open(target, FileMode.Open, FileAccess.Read))
            using (var reader = new StreamReader(written.GetPart(new Uri("/a.xml", UriKind.Relative)).GetStream()))
                Assert.Equal("<a/>", reader.ReadToEnd());
        }

        [Fact]
        public void OpenByPathNeedsTheFileAndMatchesTypesByExtension()
        {
            IDocumentFactory factory = DocumentFactory.Builder().Build();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            // A missing file fails before any type matching.
            Assert.Throws<FileNotFoundException>(() => factory.Open(file));
            File.WriteAllText(file, Template);
            try
            {
                // The type is Path.GetExtension (".txt"), which no type entry of the stand-in matches.
                Assert.StartsWith("No handler for the document type '.txt", Assert.Throws<NotSupportedException>(() => factory.Open(file)).Message);
                // The document owns the file it opened; a failed open must not keep it (FileShare.None).
                Assert.Equal(Template, File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void OpenRejectsMissingOrReadOnlyStreamsAndUnknownTypes()
        {
            IDocumentFactory factory = DocumentFactory.Builder().Build();
            var input = new MemoryStream(Encoding.UTF8.GetBytes(Template));
            Assert.Throws<ArgumentNullException>(() => factory.Open(null, Text, new MemoryStream()));
            Assert.Throws<ArgumentNullException>(() => factory.Open(input, Text, null));
            // An output stream that cannot be written is rejected.
            Assert.Throws<ArgumentException>(() => factory.Open(input, Text, new MemoryStream(new byte[1], false)));
            // An unknown type is refused even when both streams are valid.
            Assert.Throws<NotSupportedException>(() => factory.Open(input, ".txt", new MemoryStream()));
            // The document itself: no provider, a provider giving no or a read-only stream; no handler asks for none.
            var handlers = new IDocumentHandler[] { new ProcessorFactory(new SignedResourceLoader(false, false, null, null, null), null, new Func<object, string, string[], object>[0], TemplateTag.BuildPattern("s_47338", "s_47338", "s_47338"), 0, 0, null, null, Options.Default) };
            Assert.Throws<ArgumentNullException>(() => new TemplateRun(null, input, Text, null, CancellationToken.None, handlers, null));
            Assert.Throws<ArgumentException>(() => new TemplateRun(null, input, Text, () => null, CancellationToken.None, handlers, null));
            Assert.Throws<ArgumentException>(() => new TemplateRun(null, input, Text, () => new MemoryStream(new byte[1], false), CancellationToken.None, handlers, null));
            bool asked = false;
            // The type is matched before the output provider is ever asked for a stream.
            Assert.Throws<NotSupportedException>(() => new TemplateRun(null, input, ".txt", () => { asked = true; return new MemoryStream(); }, CancellationToken.None, handlers, null));
            Assert.False(asked);
        }

        [Fact]
        public void BuiltInLowLevelPluginTurnsImagesIntoImageInfo()
        {
            // ImageInfo's ToString gives its type name, so the text shows that the plugin
            // converted the Bitmap.
            Assert.Equal("a <ELVIVEX.Templater.ImageInfo> b\n", Run(DocumentFactory.Builder().Build(), Template, d => d.Templater.Replace("", new Bitmap(2, 2))));
            // With the built-in low-level plugins off, the Bitmap is passed on unchanged.
            Assert.Equal("a <System.Drawing.Bitmap> b\n", Run(DocumentFactory.Builder().BuiltInLowLevelPlugins(false).Build(), Template, d => d.Templater.Replace("", new Bitmap(2, 2))));

            // An in-memory bitmap has no encoder of its own: saved as PNG under the default format name.
            var info = (ImageInfo)ImageCodecs.NormalizeImage(new Bitmap(3, 2), "", new string[0]);
            var head = new byte[4];
            // The first four bytes of the stream are the content's signature.
            info.Content.ReadExactly(head);
            Assert.Equal((StringTable.jbq(43100), 3, 2, "89-50-4E-47"), (info.Extension, info.Width, info.Height, BitConverter.ToString(head)));
            // A decoded PNG keeps its format, named by its codec; an icon is drawn as a bitmap first.
            var png = Image.FromStream(info.Content);
            Assert.Equal(("png", 3, 2), ImageCodecs.NormalizeImage(png, "", null) is ImageInfo p ? (p.Extension, p.Width, p.Height) : default);
            var icon = Icon.FromHandle(new Bitmap(16, 16).GetHicon());
            Assert.Equal(16, ((ImageInfo)ImageCodecs.NormalizeImage(icon, "", null)).Width);
            // A value that is not an image comes back as it is.
            Assert.Equal("x", ImageCodecs.NormalizeImage("x", "", null));
        }

        [Fact]
        public void SignNeedsACertificateWithAPrivateKey()
        {
            using (var rsa = System.Security.Cryptography.RSA.Create(2048))
            {
                var request = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=test", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                // The self-signed certificate is valid from yesterday until tomorrow.
                var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                Assert.Throws<ArgumentNullException>(() => DocumentFactory.Builder().Sign(null));
                // A certificate loaded only from its raw data carries no private key, so Sign
                // rejects it.
                Assert.Throws<ArgumentException>(() => DocumentFactory.Builder().Sign(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certificate.RawData)));
                // Text documents are not packages: written unsigned.
                Assert.Equal("a <S> b\n", Run(DocumentFactory.Builder().Sign(certificate).Build(), Template, d => d.Templater.Replace("", "S")));
            }
        }
    }
}
