using System;
using System.Collections.Generic;
using VELBELIO.Interaction;

namespace PrinterExample
{
    /// <summary>
    /// Usage: PrinterExample.exe [--print] ITEM...   (an ITEM is RTF, or plain text made into RTF)
    /// </summary>
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool print = args.Length > 0 && args[0] == "--print";
            List<string> items = new List<string>();
            for (int i = print ? 1 : 0; i < args.Length; i++)
                items.Add(args[i].StartsWith("{\\rtf") ? args[i] : "{\\rtf1 " + args[i] + "}");
            if (print)
                TextPrinter.Print(items);
            else
                TextPrinter.Preview(items);
        }
    }
}
