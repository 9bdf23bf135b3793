/*
 * Runs the built FindRefs tool as a separate process on this test assembly, then reads the XML
 * report it writes into the run's working folder and checks its content, order and filtering.
 * Sample gives the tool known System.Math calls in a constructor, a property getter, a lambda and
 * a plain method. The final tests call TypeFilter directly to pin down how include and exclude
 * patterns match type names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;
using Xunit;

namespace Zenterex.Tools.Tests
{
    /// <summary>
    /// The report test's input, inside this test assembly: each use of System.Math below stands in
    /// one kind of place only.
    /// </summary>
    class Sample
    {
        private int size;

        public Sample()
        {
            // Max is called only from the constructor.
            size = Math.Max(1, 2);
        }

        public int Size
        {
            // Min is called only from the getter, which the report test expects to see processed
            // as get_Size.
            get { return Math.Min(size, 3); }
        }

        public int Twice(int x)
        {
            // The lambda captures nothing, and the report test expects it to be processed under
            // the nested type Sample/<>c.
            Func<double, double> root = v => Math.Sqrt(v);
            // Abs is called twice with the same signature but must be listed once; Own is a call
            // within this assembly, so it must not appear in the report.
            return Math.Abs(x) + Math.Abs(-x) + (int)root(x) + Own();
        }

        private int Own()
        {
            return size;
        }
    }

    public class JobTests
    {
        /// <summary>
        /// The tool analyses this test assembly itself, so Sample's calls are its input.
        /// </summary>
        private static readonly string Input = typeof(Sample).Assembly.Location;

        /// <summary>
        /// Starts the built FindRefs.dll in a fresh folder, as a user runs it. Returns its output
        /// and the folder.
        /// </summary>
        private static string Run(out string folder, params string[] args)
        {
            // A fresh random folder per run keeps one test's report from being read by another.
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FindRefs.dll"));
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // The tool writes its report into its working directory, which is where Report looks.
            start.WorkingDirectory = folder;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child
                // process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every run must exit with 0, even the bad-start runs that only print help.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private static XElement Report(string folder)
        {
            return XDocument.Load(Path.Combine(folder, "FindRefs.Tests.xml")).Root;
        }

        [Fact]
        public void ReportListsEachOutsideMemberOnceSorted()
        {
            string folder;
            string output = Run(out folder, Input);

            Assert.Contains("Processing module [FindRefs.Tests.dll]", output);
            Assert.Contains("Processing type [Zenterex.Tools.Tests.Sample/<>c]", output);
            Assert.Contains("Processing method [System.Int32 Zenterex.Tools.Tests.Sample::get_Size()]", output);

            XElement root = Report(folder);
            Assert.Equal("References", root.Name.LocalName);
            // The name attribute holds a full assembly name, so matching up to the comma picks
            // System.Runtime and no other assembly whose name starts the same way.
            XElement math = root.Elements("Assembly")
                .Where(a => ((string)a.Attribute("name")).StartsWith("System.Runtime,"))
                .Elements("Type").Single(t => (string)t.Attribute("name") == "System.Math");
            // The expected list is in string order, so Sqrt, returning System.Double, comes before
            // the System.Int32 members.
            Assert.Equal(new[]
            {
                "System.Double System.Math::Sqrt(System.Double)",
                "System.Int32 System.Math::Abs(System.Int32)",
                "System.Int32 System.Math::Max(System.Int32,System.Int32)",
                "System.Int32 System.Math::Min(System.Int32,System.Int32)",
            }, math.Elements("Reference").Select(r => (string)r.Attribute("name")));

            string[] assemblies = root.Elements("Assembly").Select(a => (string)a.Attribute("name")).ToArray();
            // Assemblies must be sorted by name, and this assembly must be absent even though Own
            // is called.
            Assert.Equal(assemblies.OrderBy(n => n), assemblies);
            Assert.DoesNotContain(assemblies, n => n.StartsWith("FindRefs.Tests,"));
            foreach (XElement assembly in root.Elements("Assembly"))
            {
                string[] types = assembly.Elements("Type").Select(t => (string)t.Attribute("name")).ToArray();
                Assert.Equal(types.OrderBy(n => n), types);
            }
        }

        [Fact]
        public void FilterKeepsIncludedTypesOfAnExcludedNamespace()
        {
            string folder;
            // The include names one type out of the excluded System.* namespace.
            Run(out folder, Input, "*", "-include", "System.Math", "-exclude", "System.*");

            string[] types = Report(folder).Descendants("Type").Select(t => (string)t.Attribute("name")).ToArray();
            Assert.Contains("System.Math", types);
            // Types outside System.* are unaffected and still reported.
            Assert.Contains("Xunit.Assert", types);
            Assert.DoesNotContain(types, n => n.StartsWith("System.") && n != "System.Math");
        }

        [Fact]
        public void HelpOnBadStartWritesNoReport()
        {
            // Both an empty argument list and a path to a file that does not exist count as a bad
            // start.
            foreach (string[] args in new[] { new string[0], new[] { "missing.dll" } })
            {
                string folder;
                string output = Run(out folder, args);

                string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // Help is three non-empty lines ending in the error, and nothing is written to the
                // folder.
                Assert.Equal(3, lines.Length);
                Assert.Equal("Error : Valid assembly path required", lines[2].TrimEnd());
                Assert.Empty(Directory.GetFiles(folder));
            }
        }

        private static bool Passes(string fullName, string[] include, params string[] exclude)
        {
            TypeFilter filter = new TypeFilter(new List<string>(include), new List<string>(exclude));
            // With an empty namespace the reference's full name is just the given name, so the
            // filter sees the whole string.
            return filter.PassesFilter(new TypeReference("", fullName, null, null));
        }

        [Fact]
        public void TypeFilterPatterns()
        {
            string[] none = new string[0];
            Assert.True(Passes("Any.Type", none));

            Assert.False(Passes("System.IO.File", none, "System.*"));
            // "System.*" needs the dot, so SystemX is not excluded, while "Sys*" is a plain
            // prefix.
            Assert.True(Passes("SystemX.Foo", none, "System.*"));

            Assert.False(Passes("SystemX.Foo", none, "Sys*"));
            Assert.True(Passes("Other.Type", none, "Sys*"));
            Assert.False(Passes("Other.Type", none, "*"));

            // A name without a wildcard matches only the whole name, case-sensitively.
            Assert.False(Passes("System.IO.File", none, "System.IO.File"));
            Assert.True(Passes("System.IO.FileInfo", none, "System.IO.File"));
            Assert.True(Passes("System.IO.File", none, "system.io.file"));

            // An include overrides an exclude only for the type it names.
            Assert.True(Passes("System.IO.File", new[] { "System.IO.File" }, "System.*"));
            Assert.False(Passes("System.IO.Path", new[] { "System.IO.File" }, "System.*"));
        }
    }
}
