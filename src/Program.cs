/*
 * Reads file paths and a mode flag from the app settings and makes a timestamped backup of the
 * input log. In old-log mode it first rewrites each Row of the log through ProcessFiles, filling
 * ReturnId from a FormId → ReturnId map built from the returns file and remapping Status codes,
 * and saves the result over the input file. It then renumbers SequenceCode values per reporting
 * date and form. Both steps load from disk and save back, so the sequence pass sees the first
 * pass's output only because that output is saved to the same path before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Configuration;

namespace SDMXLogModifier
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Load configuration
                string inputLogPath = ConfigurationManager.AppSettings["InputLogPath"] ?? "sdmxlog.xml";
                string returnsPath = ConfigurationManager.AppSettings["ReturnsMappingPath"] ?? "sdmxreturns.xml";
                string outputLogPath = ConfigurationManager.AppSettings["OutputLogPath"] ?? "sdmxlog_modified.xml";
                // A missing or unparseable IsOldLog leaves isOldLog false, which selects the
                // sequence-only branch.
                bool.TryParse(ConfigurationManager.AppSettings["IsOldLog"], out bool isOldLog);

                Console.WriteLine(" SDMX Log XML Modifier (.NET 8)");
                Console.WriteLine("================================");
                Console.WriteLine(" Input: " + inputLogPath);
                Console.WriteLine(" Returns: " + returnsPath);
                Console.WriteLine(" Output: " + outputLogPath);

                // Create backup
                string backupPath = inputLogPath + "." +
                    DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
                // The backup path includes a timestamp to the second, and overwrite is true, so
                // two runs within the same second replace the earlier backup.
                File.Copy(inputLogPath, backupPath, true);
                Console.WriteLine("📦 Backup created: " + backupPath);

                // ProcessFiles saves to inputLogPath here rather than outputLogPath, and
                // ConvertOldSequenceToNew then loads that same file, so this call order must be
                // kept.
                if (isOldLog)
                {
                    // Process both old and new mapping
                    ProcessFiles(inputLogPath, returnsPath, inputLogPath);
                    ConvertOldSequenceToNew(inputLogPath);
                }
                else
                {
                    // Process alternate flow
                    Console.WriteLine("▶ Mode: Alternate flow");
                    ConvertOldSequenceToNew(inputLogPath);
                }

                Console.WriteLine("\n✅ Done!");
            }
            catch (Exception ex)
            {
                // Any exception from either pass lands here, so a failure in the sequence pass can
                // follow a first pass whose changes are already saved.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("❌ Error: " + ex.Message);
                Console.ResetColor();
            }

            Console.WriteLine("\nPress any key to exit...");
            Console.ReadKey();
        }

        /// <summary>
        /// Main processing method: parses, transforms, and saves
        /// </summary>
        static void ProcessFiles(string sdmxLogPath, string sdmxReturnsPath, string outputPath)
        {
            // Validate files
            ValidateFiles(sdmxLogPath, sdmxReturnsPath);

            // Load XML Documents
            XDocument logDoc = XDocument.Load(sdmxLogPath);
            // Parse errors from either file propagate out of this method to the handler in Main.
            XDocument returnsDoc = XDocument.Load(sdmxReturnsPath);

            // Parse FormId → ReturnId mapping
            var formIdToReturnId = new Dictionary<int, int>();
            ParseReturnsMapping(returnsDoc, formIdToReturnId);
            Console.WriteLine($"Loaded {formIdToReturnId.Count} FormId → ReturnId mappings");

            // Process rows
            var rows = logDoc.Descendants("Row").ToList();
            Console.WriteLine($"Processing {rows.Count} rows...");

            int processed = 0;
            int modified = 0;

            foreach (var row in rows)
            {
                // Only rows with at least one reported change count as modified. Rule 1 reports a
                // change whenever FormId parses, even if ReturnId already held the same value.
                int changes = ProcessRow(row, formIdToReturnId);
                processed++;
                if (changes > 0) modified++;
            }

            Console.WriteLine($"Processed {processed} rows, {modified} modified");

            // Save output
            var settings = new System.Xml.XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = System.Text.Encoding.UTF8
            };

            // Indented UTF-8 output rewrites the whole document, replacing the file at outputPath.
            using (var writer = System.Xml.XmlWriter.Create(outputPath, settings))
            {
                logDoc.Save(writer);
                Console.WriteLine("Modified XML saved: " + Path.GetFileName(outputPath));
            }
        }

        /// <summary>
        /// Validates that required files exist
        /// </summary>
        static void ValidateFiles(string logPath, string returnsPath)
        {
            if (!File.Exists(logPath))
                throw new FileNotFoundException("Input file not found: " + logPath);
            
            if (!File.Exists(returnsPath))
                throw new FileNotFoundException("Returns file not found: " + returnsPath);
        }

        /// <summary>
        /// Parses the returns mapping file and builds FormId → ReturnId dictionary
        /// </summary>
        static void ParseReturnsMapping(XDocument returnsDoc, Dictionary<int, int> mapping)
        {
            // Descendants finds Return elements at any depth, and Descendants("Element") below
            // includes nested Element children. A FormId listed under two Returns maps to
            // whichever comes last in document order, because the indexer overwrites.
            var returns = returnsDoc.Descendants("Return");
            foreach (var returnElement in returns)
            {
                // Get ReturnId from the Id attribute
                if (int.TryParse(returnElement.Attribute("Id")?.Value, out int returnId))
                {
                    // Get all Element children (not Return children)
                    var elements = returnElement.Descendants("Element");
                    foreach (var element in elements)
                    {
                        // Get FormId from the element's Id attribute
                        if (int.TryParse(element.Attribute("Id")?.Value, out int formId))
                        {
                            mapping[formId] = returnId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes a single row with all transformation rules
        /// </summary>
        static int ProcessRow(XElement row, Dictionary<int, int> formIdToReturnId)
        {
            // Counts rule applications for the caller. Only whether the total is above zero is
            // used.
            int changes = 0;

            // Rule 1: ReturnId Assignment
            if (int.TryParse(row.Attribute("FormId")?.Value, out int formId))
            {
                // An unmapped FormId gets ReturnId "0". A row whose FormId is missing or
                // non-numeric keeps whatever ReturnId it had.
                if (formIdToReturnId.TryGetValue(formId, out int returnId))
                {
                    row.SetAttributeValue("ReturnId", returnId);
                    changes++;
                }
                else
                {
                    row.SetAttributeValue("ReturnId", "0");
                    changes++;
                }
            }

            // Rule 2: Default ReturnValidation
            if (row.Attribute("ReturnValidation") == null)
            {
                // An existing ReturnValidation, even an empty one, is left alone.
                row.SetAttributeValue("ReturnValidation", "0");
                changes++;
            }

            // Rule 3: Status Transformation
            if (int.TryParse(row.Attribute("Status")?.Value, out int status))
            {
                int newStatus = status;
                
                // The switch reads the status once, so each row moves at most one step. For
                // example, 11 becomes 8 but not 5 in the same run. Running again on saved output
                // would move that 8 on to 5. Unlisted codes are unchanged.
                switch (status)
                {
                    case 11:
                        newStatus = 8;
                        break;
                    case 8:
                        newStatus = 5;
                        break;
                    case 9:
                        newStatus = 10;
                        break;
                    case 12:
                        newStatus = 11;
                        break;
                }

                if (newStatus != status)
                {
                    row.SetAttributeValue("Status", newStatus);
                    changes++;
                }
            }

            return changes;
        }

        /// <summary>
        /// Converts sequence codes from old flow (S001, S002, S003) to new flow (S00101, S00201, S00202)
        /// </summary>
        #region Sequence code conversion
        static void ConvertOldSequenceToNew(string xmlPath)
        {
            // Only the ReportingDate, FormId and SequenceCode attributes matter here. Rows without
            // a ReportingDate are never grouped and keep their codes.
            if (!File.Exists(xmlPath))
                throw new FileNotFoundException("XML not found.", xmlPath);

            Console.WriteLine(" Processing: " + Path.GetFileName(xmlPath));

            XDocument doc = XDocument.Load(xmlPath);

            var rowsByDate = doc.Descendants("Row").ToList()
                .Where(r => r.Attribute("ReportingDate") != null)
                .GroupBy(r => r.Attribute("ReportingDate").Value);

            foreach (var dateGroup in rowsByDate)
            {
                string date = dateGroup.Key;
                Console.WriteLine("\n📅 " + date);

                // FormIds are ordered as strings, not numbers. For example, "10" sorts before "9",
                // so "10" gets sequence 1 and "9" gets 2 on that date.
                var orderedForms = dateGroup
                    .Select(r => r.Attribute("FormId")?.Value)
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Distinct()
                    .OrderBy(f => f)
                    .ToList();

                // The form's sequence number depends only on its position within this date, so the
                // same FormId may get different numbers on different dates.
                var formSequenceNo = orderedForms
                    .Select((formId, index) => new { formId, seq = index + 1 })
                    .ToDictionary(x => x.formId, x => x.seq);

                foreach (string formId in orderedForms)
                {
                    int seqNo = formSequenceNo[formId];

                    // OrderBy is stable, so rows with equal old numbers, including every row
                    // pushed to int.MaxValue, keep their document order.
                    var formRows = dateGroup
                        .Where(r => (string)r.Attribute("FormId") == formId)
                        .OrderBy(r => ExtractOldSequenceNumber(
                            r.Attribute("SequenceCode")?.Value))
                        .ToList();

                    int newSeq = 1;

                    foreach (var row in formRows)
                    {
                        string oldSeq = row.Attribute("SequenceCode")?.Value ?? "";
                        // Form sequence 2 and third row give "S002" + "03" = "S00203". Beyond 99
                        // rows, or 999 forms, the format widens and the codes stop having a fixed
                        // length.
                        string newSeqCode = $"S{seqNo:D3}{newSeq:D2}";

                        row.SetAttributeValue("SequenceCode", newSeqCode);
                        Console.WriteLine($"Form {formId}  {oldSeq} → {newSeqCode}");

                        newSeq++;
                    }
                }

                    // The check covers every row of the date, including rows with no FormId, whose
                    // SequenceCode was never rewritten and can clash with a new code.
                    var duplicateCheck = dateGroup
                    .GroupBy(r => r.Attribute("SequenceCode")?.Value)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key)
                    .ToList();

                // The throw happens before doc.Save, so a duplicate on any date leaves this pass's
                // renumbering unsaved for all dates.
                if (duplicateCheck.Any())
                    throw new Exception("Duplicate SequenceCode found for " + date + ": " + string.Join(",", duplicateCheck));
            }

            doc.Save(xmlPath);
            Console.WriteLine("\n Migration completed without duplicates.");
        }

        static int ExtractOldSequenceNumber(string seq)
        {
            // Null, blank or one-character codes return int.MaxValue and sort after every parsed
            // code.
            if (string.IsNullOrWhiteSpace(seq) || seq.Length < 2)
                return int.MaxValue;

            // The first character is dropped whatever it is. For example, "S003" yields "003" → 3,
            // and "S12A" fails to parse → int.MaxValue.
            if (!int.TryParse(seq.Substring(1), out int val))
                return int.MaxValue;  // Non-numeric → push to end

            return val;
        }
        #endregion
    }
}
