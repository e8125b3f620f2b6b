using System;

namespace Taldanor.Example {

public static class Program {
    /// <summary>
    /// Builds a small bag, saves it as formatted SPB XML to the file named on the command line,
    /// loads it back into a new bag and prints what was read.
    /// </summary>
    public static int Main(string[] args) {
        if(args.Length < 1) {
            Console.WriteLine("Usage: dotnet run --project example -- <file>");
            return 1;
        }
        StructuredPropertyBag   bag    = new StructuredPropertyBag("Settings" , true);
        StructuredPropertyBag   loaded = new StructuredPropertyBag();
        bag.CreatePath("Net.Http");
        bag.AddBooleanProperty("Net.Http" , "Enabled" , true);
        bag.AddIntegerProperty("Net.Http" , "Port" , 8080);
        bag.AddFloatingPointProperty("Net.Http" , "TimeoutSeconds" , 2.5);
        bag.AddBinaryProperty("Net.Http" , "Key" , new byte[] {1 , 2 , 3 , 4});
        bag.AddTextProperty("Net.Http" , "Host" , "localhost");
        bag.SaveToSpbXmlFile(args[0]);
        loaded.GenerateFormattedSpbXml = true;
        loaded.LoadFromSpbXmlFile(args[0]);
        Console.WriteLine(loaded.SpbXml());
        foreach(string propertyPath in loaded.AllPropertyPathNames("")) {
            Console.WriteLine(propertyPath);
        }
        return 0;
    }
}
}
