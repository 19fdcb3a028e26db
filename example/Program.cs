using System;
using System.Collections.Generic;
using System.Linq;
using ELVIVEX.Templater;

// Fills the template given on the command line, in place, with name=value pairs from the rest of it.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: example TEMPLATE [name=value ...]");
            return 2;
        }
        var data = new Dictionary<string, object> { { "Name", "World" }, { "Date", DateTime.Today } };
        foreach (var pair in args.Skip(1).Select(a => a.Split('=', 2)).Where(p => p.Length == 2))
            data[pair[0]] = pair[1];

        IDocumentFactory factory = DocumentFactory.Builder().Build();
        using (ITemplateDocument document = factory.Open(args[0]))
        {
            Console.WriteLine("tags before: " + string.Join(", ", document.Templater.Tags));
            document.Process(data);
            Console.WriteLine("tags after: " + string.Join(", ", document.Templater.Tags));
        }
        Console.WriteLine("written: " + args[0]);
        return 0;
    }
}
