/*
 * Command-line entry point. It takes an assembly path as the first argument and optional -include
 * and -exclude type patterns, scans the assembly for members it uses from other assemblies, and
 * writes them as XML. FindRefs keeps its results in static state, so the scan has to run before
 * the XML is written.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zenterex.Tools
{
    class Program
    {
        static void Main(string[] args)
        {
            // The first argument must name an existing file; otherwise help is printed and no
            // output file is created.
            if (args.Length == 0 || !File.Exists(args[0]))
            {
                ShowHelp("Valid assembly path required");
                return;
            }

            List<string> includeList, excludeList;
            ParseArguments(args, out includeList, out excludeList);

            FindRefs.FindReferences(args[0], new TypeFilter(includeList, excludeList));

            // The output name is the assembly's file name without extension plus .xml, relative to
            // the working directory, so bin/App.dll gives App.xml.
            FindRefs.GenerateXML(Path.GetFileNameWithoutExtension(args[0]) + ".xml");
        }

        private static void ShowHelp(string message)
        {
            Console.WriteLine("FindRefs - Find outgoing references from your assembly");
            Console.WriteLine("Written by :  J. Doe");
            Console.WriteLine("Error : "+message);
        }

        private static void ParseArguments(string[] args, out List<string> includeList, out List<string> excludeList)
        {
            bool include = false, exclude = false;
            includeList = new List<string>();
            excludeList = new List<string>();

            // Index 0 is the assembly path, so options start at 1. Each flag switches the mode for
            // the values after it, and values before any flag are dropped: "a.dll X -include Y"
            // yields include [Y].
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "-include")
                {
                    include = true;
                    exclude = false;
                    continue;
                }
                if (args[i] == "-exclude")
                {
                    exclude = true;
                    include = false;
                    continue;
                }
                if( include )
                {
                    includeList.Add(args[i]);
                }
                else if( exclude )
                {
                    excludeList.Add(args[i]);
                }
            }
        }
    }
}
