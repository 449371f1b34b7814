// Stand-in for the product's main program VELBELIO.exe, which is not in this code. UpFile restarts
// it after an update; it only prints the arguments it was started with.
using System;

class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine("VELBELIO.exe started with: " + string.Join(" ", args));
    }
}
