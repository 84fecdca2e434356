/*
 * Opens the character file named by the first argument and prints its names, sex, time and trait
 * labels, along with the sizes of its two images and its data block. When two more arguments
 * follow, it stores them as the last and first name and saves.
 */
using System;
using System.Text;

namespace JGChrData.Example {
    /// <summary>
    /// Prints a character file; given a last and first name, renames the character and saves
    /// </summary>
    class Program {
        static void Main(string[] args) {
            // Registered before any ChrData is read, so code-page encodings beyond the built-in
            // Unicode ones can be obtained through Encoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var chr = new ChrData(args[0]);
            Console.WriteLine("LName: " + chr.LName);
            Console.WriteLine("FName: " + chr.FName);
            Console.WriteLine("FullName: " + chr.FullName);
            Console.WriteLine("Sex: " + chr.Sex);
            Console.WriteLine("FTime: " + chr.FTime);
            Console.WriteLine("Persona: " + chr.Persona);
            Console.WriteLine("Bust: " + chr.Bust);
            Console.WriteLine("Virgin: " + chr.Virgin);
            Console.WriteLine("Club: " + chr.Club);
            Console.WriteLine("Target: " + chr.Target);
            Console.WriteLine("Offense: " + chr.Offense);
            Console.WriteLine("Defense: " + chr.Defense);
            Console.WriteLine("Initiative: " + chr.Initiative);
            Console.WriteLine("Chasity: " + chr.Chasity);
            Console.WriteLine("Sociability: " + chr.Sociability);
            Console.WriteLine("Subcon: " + chr.Subcon);
            Console.WriteLine("MainPng: " + chr.MainPng.Length + " bytes");
            Console.WriteLine("SubPng: " + chr.SubPng.Length + " bytes");
            Console.WriteLine("Data: " + chr.Data.Length + " bytes");
            // Only exactly three arguments rename; with two or four the file is just printed.
            if (args.Length == 3) {
                chr.LName = args[1];
                chr.FName = args[2];
                Console.WriteLine("Save: " + chr.Save());
            }
        }
    }
}
