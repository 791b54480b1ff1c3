using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace PlanNotification.Tests
{
    // Runs the built program against contract_db and the SMTP stand-in that start.sh started.
    public class ReminderTests
    {
        /// <summary>
        /// Goes five directories up from the test assembly's folder, and the Outbox path below is
        /// built from that.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// Swaps tests/PlanNotification.Tests for src/PlanNotification in the test's own output
        /// path, so the program must be built into the matching configuration and framework
        /// folders.
        /// </summary>
        static readonly string ProgramDll = Path.Combine(AppContext.BaseDirectory.Replace(
            Path.Combine("tests", "PlanNotification.Tests"), Path.Combine("src", "PlanNotification")), "PlanNotification.dll");
        static readonly string Outbox = Path.Combine(Root, "stubs", "SmtpStub", "outbox");

        /// <summary>
        /// Holds the Subject and To header values and the decoded body of one received message.
        /// </summary>
        record Mail(string Subject, string To, string Body);

        // Empties contract_db and the outbox, adds four employees (Cy unsubscribed, Di's address malformed) and the
        // rows, runs the program; returns what it printed and the mails that the stand-in received, by subject.
        static (string Output, Dictionary<string, Mail> Mails) Run(string rows)
        {
            // Uses the connection string from the program's own .config, so the tests write to the
            // same database the program reads; Single throws unless exactly one entry is named
            // contract_db.
            string constr = XDocument.Load(ProgramDll + ".config").Descendants("add")
                .Single(e => (string)e.Attribute("name") == "contract_db").Attribute("connectionString").Value;
            using (var conn = new MySqlConnection(constr))
            {
                conn.Open();
                // The rows argument is appended to this batch, so its inserts run after the
                // employees exist; in each employee tuple the last column is 1 or 0, and Cy has 0.
                new MySqlCommand("delete from contract; delete from license; delete from employee; delete from company; delete from branch; " +
                    "insert into employee values (1, 'Ann', 'ann@contracts.example', 'Counsel', 1), " +
                    "(2, 'Bob', 'bob@contracts.example', 'Clerk', 1), (3, 'Cy', 'cy@contracts.example', 'Intern', 0), " +
                    "(4, 'Di', 'di.contracts.example', 'Clerk', 1); " + rows, conn).ExecuteNonQuery();
            }
            // Old messages would otherwise be parsed as if this run had sent them.
            foreach (string eml in Directory.GetFiles(Outbox, "*.eml")) File.Delete(eml);

            var start = new ProcessStartInfo("dotnet", ProgramDll) { RedirectStandardOutput = true };
            start.Environment["SSL_CERT_FILE"] = Path.Combine(Root, "stubs", "SmtpStub", "localhost.pem");
            using Process program = Process.Start(start);
            // Reading all output before WaitForExit keeps the child from blocking on a full stdout
            // pipe.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();

            var mails = Directory.GetFiles(Outbox, "*.eml").Select(eml =>
            {
                // The first blank line separates the headers from the body.
                string[] parts = File.ReadAllText(eml).Split("\r\n\r\n", 2);
                // Splits each header line at its first ": "; a repeated header name, or a line
                // without ": ", makes this throw.
                var headers = parts[0].Split("\r\n").Select(line => line.Split(": ", 2)).ToDictionary(h => h[0], h => h[1]);
                // Expects a base64 body wrapped in CRLF lines, which is joined, decoded and read
                // as UTF-8.
                return new Mail(headers["Subject"], headers["To"], Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace("\r\n", ""))));
            });
            // Two mails with the same subject make ToDictionary throw.
            return (output, mails.ToDictionary(mail => mail.Subject));
        }

        // Each mail goes to the subscribed employees only, and its table holds its one row.
        static void AssertEachMailHoldsItsRow(Dictionary<string, Mail> mails, Dictionary<string, string> rowBySubject)
        {
            // Equal sorted key lists mean no subject is missing and no extra mail was sent.
            Assert.Equal(rowBySubject.Keys.Order(), mails.Keys.Order());
            foreach (var (subject, number) in rowBySubject)
            {
                // Only Ann and Bob: Cy has 0 in the last employee column and Di's address has no
                // @.
                Assert.Equal("ann@contracts.example, bob@contracts.example", mails[subject].To);
                Assert.Contains("<td>" + number + "</td>", mails[subject].Body);
                // Exactly one cell starting with C- or L- means the table holds one row.
                Assert.Single(Regex.Matches(mails[subject].Body, "<td>[CL]-"));
            }
        }

        /// <summary>
        /// Formats the date with a two-digit day, the full English month name and a four-digit
        /// year, whatever the machine's culture.
        /// </summary>
        static string Due(int days) => DateTime.Today.AddDays(days).ToString("dd MMMM yyyy", CultureInfo.InvariantCulture);

        [Fact]
        public void ContractsDueIn90_60_30And0DaysAreMailedUnderTheirOwnSubject()
        {
            // C-45 is not 90, 60, 30 or 0 days away and C-30-closed has last column 2, so neither
            // may appear; C-60's null columns test empty cells.
            var (_, mails) = Run("insert into company values (1, 'Acme Holdings'); insert into contract values " +
                "('C-90', 1, 'Vendor Ltd', 'Supply', curdate() + interval 90 day, 1, 2, 'Paper', 150000, 1), " +
                "('C-60', 1, 'Vendor Ltd', null, curdate() + interval 60 day, 1, null, null, null, 0), " +
                "('C-30', 1, 'Vendor Ltd', 'Supply', curdate() + interval 30 day, 2, null, 'Paper', 1000, 0), " +
                "('C-0', 1, 'Vendor Ltd', 'Supply', curdate(), 1, 3, 'Paper', 1000, 1), " +
                "('C-45', 1, 'Vendor Ltd', 'Supply', curdate() + interval 45 day, 1, null, 'Paper', 1000, 0), " +
                "('C-30-closed', 1, 'Vendor Ltd', 'Supply', curdate() + interval 30 day, 1, null, 'Paper', 1000, 2)");

            AssertEachMailHoldsItsRow(mails, new Dictionary<string, string> {
                ["1st Contract Reminder"] = "C-90", ["2nd Contract Reminder"] = "C-60",
                ["3rd Contract Reminder"] = "C-30", ["Expired Contract Reminder"] = "C-0" });
            // The amount 150000 is expected as 150,000.00, with the cells joined by three spaces.
            Assert.Contains("<td>C-90</td>   <td>Acme Holdings</td>   <td>Vendor Ltd</td>   <td>Supply</td>   <td>Paper</td>" +
                "   <td align='right'>150,000.00</td>   <td>" + Due(90) + "</td>", mails["1st Contract Reminder"].Body);
            Assert.Contains("<td>C-60</td>   <td>Acme Holdings</td>   <td>Vendor Ltd</td>   <td></td>   <td></td>" +
                "   <td align='right'>0.00</td>", mails["2nd Contract Reminder"].Body);
        }

        [Fact]
        public void LicensesDueIn90_60_30And0DaysAreMailedUnderTheirOwnSubject()
        {
            // The license rows reference company and branch ids, so the mail is expected to show
            // their names; L-30-closed, with last column 2, may not appear.
            var (_, mails) = Run("insert into company values (1, 'Acme Holdings'), (2, 'Beta Trading'); " +
                "insert into branch values (1, 'North'), (2, 'South'); insert into license values " +
                "('L-90', 'Trade permit', 1, 1, 'City Council', 'Retail', curdate() - interval 275 day, curdate() + interval 90 day, 0), " +
                "('L-60', 'Fire permit', 2, 2, 'Fire Service', 'Warehouse', curdate(), curdate() + interval 60 day, 1), " +
                "('L-30', 'Trade permit', 2, 1, 'City Council', 'Retail', curdate(), curdate() + interval 30 day, 0), " +
                "('L-0', 'Trade permit', 1, 2, 'City Council', 'Retail', curdate(), curdate(), 1), " +
                "('L-30-closed', 'Trade permit', 1, 1, 'City Council', 'Retail', curdate(), curdate() + interval 30 day, 2)");

            AssertEachMailHoldsItsRow(mails, new Dictionary<string, string> {
                ["1st License Reminder"] = "L-90", ["2nd License Reminder"] = "L-60",
                ["3rd License Reminder"] = "L-30", ["Expired License Reminder"] = "L-0" });
            Assert.Contains("<td>L-90</td>   <td>Trade permit</td>   <td>Acme Holdings</td>   <td>North</td>   <td>City Council</td>" +
                "   <td>Retail</td>   <td>" + Due(90) + "</td>", mails["1st License Reminder"].Body);
            Assert.Contains("<td>L-60</td>   <td>Fire permit</td>   <td>Beta Trading</td>   <td>South</td>", mails["2nd License Reminder"].Body);
        }

        [Fact]
        public void NothingDueSendsNoMail()
        {
            // C-45 matches no reminder interval, so all eight queries find nothing.
            var (output, mails) = Run("insert into company values (1, 'Acme Holdings'); insert into contract values " +
                "('C-45', 1, 'Vendor Ltd', 'Supply', curdate() + interval 45 day, 1, null, 'Paper', 1000, 0)");

            foreach (string reminder in new[] { "1st contract", "2nd contract", "3rd contract", "expired contract",
                                                "1st license", "2nd license", "3rd license", "expired license" })
                Assert.Contains("No rows found for " + reminder + " reminder.", output);
            // With no rows the program still reports each reminder kind but sends nothing.
            Assert.Empty(mails);
        }
    }
}
