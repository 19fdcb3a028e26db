using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELVIVEX.Templater;

// Fills the template given on the command line, in place, with name=value pairs from the rest of it.
// An optional TYPE (second argument, no '=') opens the file as a stream of that document type.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: example TEMPLATE [TYPE] [name=value ...]");
            return 2;
        }
        var data = new Dictionary<string, object> { { "Name", "World" }, { "Date", DateTime.Today } };
        foreach (var pair in args.Skip(1).Select(a => a.Split('=', 2)).Where(p => p.Length == 2))
            data[pair[0]] = pair[1];

        IDocumentFactory factory = DocumentFactory.Builder().Build();
        string type = args.Length > 1 && !args[1].Contains('=') ? args[1] : null;
        using (Stream file = type == null ? null : File.Open(args[0], FileMode.Open, FileAccess.ReadWrite))
        using (ITemplateDocument document = type == null ? factory.Open(args[0]) : factory.Open(file, type, file))
        {
            Console.WriteLine("tags before: " + string.Join(", ", document.Templater.Tags.Select(t => "\"" + t + "\"")));
            document.Process(data);
            Console.WriteLine("tags after: " + string.Join(", ", document.Templater.Tags.Select(t => "\"" + t + "\"")));
        }
        Console.WriteLine("written: " + args[0]);
        return 0;
    }
}
