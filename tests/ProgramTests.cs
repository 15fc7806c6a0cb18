/*
 * Tests the log converter by calling its private static steps on XML files in a per-test temporary
 * folder and then reading the rewritten log back. Run finds each step by name and unwraps the
 * reflection wrapper so that assertions see the step's own exception. The first test chains
 * ProcessFiles and ConvertOldSequenceToNew on one path, so the second step reads what the first
 * step saved. The other tests check renumbering alone and check that a failing step leaves the log
 * byte-for-byte unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace SDMXLogModifier.Tests
{
    // Main ends in Console.ReadKey, so the tests call Program's own steps by reflection, joined as
    // Main joins them, on files in a fresh temporary folder.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own unique folder, and
        /// tests cannot see each other's files.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("sdmxlog").FullName;
        private string LogPath => Path.Combine(dir, "sdmxlog.xml");
        private string ReturnsPath => Path.Combine(dir, "sdmxreturns.xml");

        /// <summary>
        /// The delete is recursive because the folder still holds the log and returns files when a
        /// test ends.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        private static void Run(string method, params object[] args)
        {
            // Passing true makes a missing assembly or type throw at once instead of returning
            // null.
            var program = Type.GetType("SDMXLogModifier.Program, SDMXLogModifier", true);
            try
            {
                program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception lets Assert.Throws match the step's exact
                // exception type and message.
                throw ex.InnerException;
            }
        }

        private void WriteLog(params string[] rows) =>
            File.WriteAllText(LogPath, "<Log>" + string.Concat(rows) + "</Log>");

        private XElement[] Rows() => XDocument.Load(LogPath).Descendants("Row").ToArray();

        [Fact]
        public void OldLogRunMapsReturnsDefaultsValidationConvertsStatusAndRenumbers()
        {
            File.WriteAllText(ReturnsPath,
                "<Returns><Return Id=\"101\"><Element Id=\"9\" /><Element Id=\"12\" /></Return></Returns>");
            WriteLog(
                "<Row FormId=\"9\" ReportingDate=\"2026-09-30\" SequenceCode=\"S003\" Status=\"11\" />",
                "<Row FormId=\"12\" ReportingDate=\"2026-09-30\" SequenceCode=\"S002\" Status=\"8\" ReturnValidation=\"1\" />",
                "<Row FormId=\"12\" ReportingDate=\"2026-09-30\" SequenceCode=\"S001\" Status=\"9\" />",
                "<Row FormId=\"30\" ReportingDate=\"2026-12-31\" SequenceCode=\"S001\" Status=\"12\" />",
                "<Row FormId=\"9\" ReportingDate=\"2026-12-31\" SequenceCode=\"S002\" Status=\"3\" />");

            // The output path is the same as the input path, so the log is overwritten and the
            // renumbering step then reads the converted rows.
            Run("ProcessFiles", LogPath, ReturnsPath, LogPath);
            Run("ConvertOldSequenceToNew", LogPath);

            var rows = Rows();
            // FormId 30 has no Element in the returns file, so its ReturnId falls back to 0.
            Assert.Equal(new[] { "101", "101", "101", "0", "101" }, rows.Select(r => r.Attribute("ReturnId").Value));
            Assert.Equal(new[] { "0", "1", "0", "0", "0" }, rows.Select(r => r.Attribute("ReturnValidation").Value));
            Assert.Equal(new[] { "8", "5", "10", "11", "3" }, rows.Select(r => r.Attribute("Status").Value));
            // FormIds sort as strings ("12" before "9"); rows in a form keep their old order.
            Assert.Equal(new[] { "S00201", "S00102", "S00101", "S00101", "S00201" },
                rows.Select(r => r.Attribute("SequenceCode").Value));
        }

        [Fact]
        public void AlternateRunOnlyRenumbersAndSkipsRowsWithoutReportingDate()
        {
            WriteLog(
                "<Row FormId=\"5\" ReportingDate=\"2026-09-30\" SequenceCode=\"S002\" Status=\"11\" />",
                "<Row FormId=\"5\" ReportingDate=\"2026-09-30\" SequenceCode=\"S001\" Status=\"8\" />",
                "<Row FormId=\"5\" SequenceCode=\"S009\" Status=\"9\" />");

            Run("ConvertOldSequenceToNew", LogPath);

            var rows = Rows();
            Assert.Equal(new[] { "S00102", "S00101", "S009" }, rows.Select(r => r.Attribute("SequenceCode").Value));
            // Statuses keep their old values here, because renumbering alone does not convert
            // them.
            Assert.Equal(new[] { "11", "8", "9" }, rows.Select(r => r.Attribute("Status").Value));
            Assert.All(rows, r => Assert.Null(r.Attribute("ReturnId")));
        }

        [Fact]
        public void OldLogRunWithoutReturnsFileThrowsBeforeWriting()
        {
            WriteLog("<Row FormId=\"9\" ReportingDate=\"2026-09-30\" SequenceCode=\"S001\" Status=\"11\" />");
            string before = File.ReadAllText(LogPath);

            // The exception comes before any save, so the comparison below can expect the original
            // text.
            var ex = Assert.Throws<FileNotFoundException>(() => Run("ProcessFiles", LogPath, ReturnsPath, LogPath));

            Assert.Contains("Returns file not found", ex.Message);
            Assert.Equal(before, File.ReadAllText(LogPath));
        }

        [Fact]
        public void DuplicateSequenceCodeInADateThrowsAndLeavesFileUnsaved()
        {
            // The row without FormId keeps its code, which the renumbered row also gets.
            WriteLog(
                "<Row FormId=\"5\" ReportingDate=\"2026-09-30\" SequenceCode=\"S001\" />",
                "<Row ReportingDate=\"2026-09-30\" SequenceCode=\"S00101\" />");
            string before = File.ReadAllText(LogPath);

            // Assert.Throws needs the exact type, so this passes only if a plain Exception is
            // thrown, not a subclass.
            var ex = Assert.Throws<Exception>(() => Run("ConvertOldSequenceToNew", LogPath));

            Assert.Equal("Duplicate SequenceCode found for 2026-09-30: S00101", ex.Message);
            Assert.Equal(before, File.ReadAllText(LogPath));
        }
    }
}
