/*
 * Tests the console program in two ways: by starting the built program with `dotnet` in a fresh
 * temporary directory, and by calling the two search methods of `XPATH` directly. `Export` writes
 * a small XML document that both kinds of test read. `Run` returns the exit code and standard
 * output, which the tests check. The exit codes checked are 99 with no argument, 0 for help,
 * version or no anomaly, 24 for a missing file and 23 when an anomaly is printed.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CtrlProblemPoidVtom.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and
    /// `Dispose` removes it afterwards.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        // A fresh working directory per test, since the program (re)creates its SQLite file there.
        private readonly string workDir = Directory.CreateTempSubdirectory("CtrlProblemPoidVtom").FullName;

        /// <summary>
        /// The delete is recursive, so it also removes the export file and the SQLite file the
        /// program created.
        /// </summary>
        public void Dispose() => Directory.Delete(workDir, true);

        /// <summary>
        /// It always writes export.xml and overwrites any earlier file; an empty argument leaves an
        /// empty Resources or Jobs element.
        /// </summary>
        private string Export(string resources, string jobs)
        {
            string path = Path.Combine(workDir, "export.xml");
            // Jobs sit under Domain/Environments/Environment/Applications/Application/Jobs, the
            // same path the last test queries.
            File.WriteAllText(path, "<Domain><Resources>" + resources + "</Resources><Environments><Environment><Applications><Application><Jobs>"
                + jobs + "</Jobs></Application></Applications></Environment></Environments></Domain>");
            return path;
        }

        // The built program, started as its users start it, with its exit code and what it prints.
        private (int code, string output) Run(params string[] args)
        {
            // Only standard output is redirected, so anything written to standard error is not
            // captured.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(XPATH).Assembly.Location);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            // Output is read to the end before waiting, so the child cannot block on a full pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void NoArgumentExits99()
        {
            var (code, output) = Run();
            Assert.Equal(99, code);
            Assert.Contains("Pas d'argument", output);
        }

        [Theory]
        [InlineData("/?", "Code 99 :")]
        [InlineData("-version", "version 1.0")]
        public void HelpAndVersionExit0(string argument, string expected)
        {
            var (code, output) = Run(argument);
            Assert.Equal(0, code);
            Assert.Contains(expected, output);
        }

        [Fact]
        public void MissingFileExits24()
        {
            // The file is never created, and the message must quote the full path.
            string path = Path.Combine(workDir, "absent.xml");
            var (code, output) = Run(path);
            Assert.Equal(24, code);
            Assert.Contains(path, output);
        }

        [Fact]
        public void SaturatedResourceThatNoRunningJobExpectsExits23()
        {
            // HELD is full (2 of 2) but the running job J1 expects it; BLOCKED is full (1 of 1)
            // and only the waiting job J2 expects it.
            string path = Export(
                "<Resource name='HELD' type='W' current='2'><Value>2</Value></Resource>"
                + "<Resource name='BLOCKED' type='W' current='1'><Value>1</Value></Resource>",
                "<Job name='J1' status='R'><ExpectedResources><ExpectedResource resource='HELD'/></ExpectedResources></Job>"
                + "<Job name='J2' status='W'><ExpectedResources><ExpectedResource resource='BLOCKED'/></ExpectedResources></Job>");
            var (code, output) = Run(path);
            Assert.Equal(23, code);
            // `TrimEnd` removes a trailing carriage return; the expected text keeps the double
            // space the program prints.
            Assert.Equal(new[] { "Anomalie avec la Ressource  BLOCKED" },
                output.Split('\n').Where(line => line.StartsWith("Anomalie")).Select(line => line.TrimEnd()));
            Assert.True(File.Exists(Path.Combine(workDir, "MaBaseDeDonneesCtrlProblemPoidVtom.sqlite")));
        }

        [Fact]
        public void NoSaturatedResourceExits0()
        {
            // FREE has current 1 below its value of 3, so nothing is reported.
            string path = Export(
                "<Resource name='FREE' type='W' current='1'><Value>3</Value></Resource>",
                "<Job name='J1' status='W'><ExpectedResources><ExpectedResource resource='FREE'/></ExpectedResources></Job>");
            var (code, output) = Run(path);
            Assert.Equal(0, code);
            Assert.DoesNotContain("Anomalie", output);
        }

        [Fact]
        public void SearchXPathNavigator1KeepsOnlyWResourcesAtTheirMaximum()
        {
            // FULL is kept because current equals Value; FREE (1 of 2) and the non-W resource
            // OTHER are left out.
            string path = Export(
                "<Resource name='FULL' type='W' current='2'><Value>2</Value></Resource>"
                + "<Resource name='FREE' type='W' current='1'><Value>2</Value></Resource>"
                + "<Resource name='OTHER' type='V' current='2'><Value>2</Value></Resource>", "");
            var rows = new XPATH(path).SearchXPathNavigator1("/Domain/Resources/Resource", "name").Rows;
            Assert.Equal(new object[] { "FULL", "2", "2" }, Assert.Single(rows.Cast<DataRow>()).ItemArray);
        }

        [Fact]
        public void SearchXPathNavigator2GivesOneRowPerResourceOfEachRunningJob()
        {
            // J2 is dropped because its status is W; J1 gives one row per expected resource, in
            // document order.
            string path = Export("",
                "<Job name='J1' status='R'><ExpectedResources><ExpectedResource resource='A'/><ExpectedResource resource='B'/></ExpectedResources></Job>"
                + "<Job name='J2' status='W'><ExpectedResources><ExpectedResource resource='C'/></ExpectedResources></Job>");
            var rows = new XPATH(path).SearchXPathNavigator2("/Domain/Environments/Environment/Applications/Application/Jobs/Job", "name").Rows;
            Assert.Equal(new[] { "J1 R A", "J1 R B" }, rows.Cast<DataRow>().Select(row => string.Join(" ", row.ItemArray)));
        }
    }
}
