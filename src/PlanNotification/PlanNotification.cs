/*
 * Sends HTML reminder emails about contracts and licenses whose expiry date falls a fixed number
 * of days from today, reading both the items and the recipients from a MySQL database. Main runs
 * eight steps in a fixed order: contracts at 90, 60, 30 and 0 days, then licenses at the same
 * offsets. Each step builds its own SMTP client, two database connections and one message, and
 * adds every subscribed employee as a To recipient. It then queries the items whose expiry is
 * exactly that step's offset from today and mails a single table that lists them. The steps share
 * no state except configuration: the SmtpHost and SmtpPassword app settings and the contract_db
 * connection string.
 */
using System;
using MySql.Data.MySqlClient;
using System.Net;
using System.Net.Mail;
using System.Configuration;

namespace PlanNotification
{
    /// <summary>
    /// Has only static members, so nothing carries over from one reminder step to the next apart
    /// from what each step reads again from configuration and the database.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The log header's month name comes from the machine's current culture. Each call below
        /// prints and absorbs errors thrown inside its main try block. An exception from the
        /// configuration lookup or the recipient query runs before that block, and since there is
        /// no handler here it ends the run and skips the remaining calls.
        /// </summary>
        static void Main()
        {
            Console.WriteLine(DateTime.Now.ToString("dd MMMM yyyy"));
            Console.WriteLine("Start process..");

            // No step reads anything another step writes, so this order only sets the order of
            // emails and log lines. A contract or license appears in at most one of the four
            // stages on a given run, because its day difference can equal only one of the offsets.
            sendFirstContractReminder();
            sendSecondContractReminder();
            sendThirdContractReminder();
            sendExpiredContractReminder();

            // Same four offsets as the contract steps, applied to licenses. These run after all
            // contract steps, so they are skipped if a contract step throws before its try block.
            sendFirstLicenseReminder();
            sendSecondLicenseReminder();
            sendThirdLicenseReminder();
            sendExpiredLicenseReminder();

            Console.WriteLine("End process..");
        }

        /// <summary>
        /// Mails one message listing every contract with status 0 or 1 whose expiry date is exactly
        /// 90 days after today. If none match, nothing is sent and a line is logged. Recipients are
        /// all subscribed employees, not the contract requestors.
        /// </summary>
        private static void sendFirstContractReminder()
        {
            Console.WriteLine("First contract reminder..");

            SmtpClient client = new SmtpClient();
            // Port 587 with EnableSsl set makes SmtpClient open a plain connection and upgrade it
            // with STARTTLS before sending the credentials.
            client.Port = 587;
            // A missing SmtpHost key leaves Host null. SmtpClient.Send then throws
            // InvalidOperationException, which happens inside the try below, so the step only
            // prints the error.
            client.Host = ConfigurationManager.AppSettings["SmtpHost"];
            client.EnableSsl = true;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            // The account name is fixed in code and matches the From address set below, while the
            // password is read from configuration each time a step runs.
            client.Credentials = new NetworkCredential("reminders@contracts.example", ConfigurationManager.AppSettings["SmtpPassword"]);

            // If the contract_db entry is absent, the indexer returns null and reading
            // ConnectionString throws NullReferenceException here, before any try block, which
            // ends the whole run.
            string constr = ConfigurationManager.ConnectionStrings["contract_db"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(constr);
            // A second connection is needed because the recipient reader opened on connTo is still
            // open when the contract query runs, and MySql.Data allows only one open reader per
            // connection.
            MySqlConnection connTo = new MySqlConnection(constr);

            // The same recipient set, every employee with subscribe = 1, gets every reminder
            // stage. There is no filter by contract, requestor or position.
            string getEmployeeSQL = "select emp_name, email, position \n" +
                    "from employee \n" +
                    "where subscribe = 1 ";
            // One message per stage carries all recipients in To, so every subscriber can see the
            // other addresses in the header.
            MailMessage mailMessage = new MailMessage();
            MailAddress fromAddress = new MailAddress("reminders@contracts.example");
            mailMessage.From = fromAddress;

            // This open and the query below sit outside the try block. A connection or query
            // failure here leaves the method and, because Main has no handler, stops the program.
            connTo.Open();
            MySqlCommand cmdTo = new MySqlCommand(getEmployeeSQL, connTo);
            // CommandTimeout is in seconds, so 3600 lets the query run for up to one hour before
            // MySql.Data aborts it.
            cmdTo.CommandTimeout = 3600;
            MySqlDataReader rdrTo = cmdTo.ExecuteReader();

            // With no subscribed employees the To list stays empty. SmtpClient.Send then throws
            // InvalidOperationException for the missing recipient, the catch prints it, and no
            // mail goes out even when contracts match.
            if (rdrTo.HasRows)
            {
                while (rdrTo.Read())
                {
                    // GetString throws on a NULL column, so an employee row with NULL name, email
                    // or position raises an exception outside any try block and stops the program.
                    string toName = rdrTo.GetString(0);
                    string toEmail = rdrTo.GetString(1);
                    string toPos = rdrTo.GetString(2);

                    MailAddress toAddress;
                    // TryCreate returns false instead of throwing, so a malformed address is
                    // logged with the name and skipped while the loop goes on. Duplicates are not
                    // removed, so an address stored on two employee rows is added twice.
                    if (MailAddress.TryCreate(toEmail, out toAddress))
                        mailMessage.To.Add(toAddress);
                    else
                        Console.WriteLine("Invalid email address for " + toName + " : " + toEmail);
                }
            }

            // The <br/> tags render as line breaks only because IsBodyHtml is set to true before
            // sending. The 90 in this text is separate from the 90 in the where clause below, so
            // the two must be changed together.
            string messages = "Hi,<br/><br/>This email is a gentle reminder in regards to the contract that will be expired in 90 days." +
                              "<br/><br/>";

            // MySQL's datediff counts whole calendar days and ignores the time of day. So = 90
            // lists a contract only on the one day exactly 90 days before expiry. For a run on 1
            // March, an expiry of 30 May gives 90 and is listed, while 31 May gives 91 and waits
            // for the next day. A day on which the program does not run means that contract misses
            // this stage. The ifnull(..., -1) column never yields -1 here, because a NULL exp_date
            // makes the where comparison NULL and excludes the row.
            string SQL = "select contract_no, \n" +
                         "       company_name, \n" +
                         "       other_party, \n" +
                         "       ifnull(description, ''), \n" +
                         "       date_format(exp_date, '%d %M %Y'), \n" +
                         "       requstor_1.emp_name, \n" +
                         "       requstor_1.email, \n" +
                         "       ifnull(requstor_2.emp_name, '') as req_name_2, \n" +
                         "       ifnull(requstor_2.email, '') as req_email_2, \n" +
                         "       ifnull(tog, ''), \n" +
                         "       ifnull(est_value, '0'), \n" +
                         "       ifnull(datediff(exp_date, now()), -1) \n" +
                         "from contract join employee as requstor_1 on requestor = requstor_1.emp_id \n" +
                         "              left outer join employee as requstor_2 on req_2 = requstor_2.emp_id \n" +
                         "              left outer join company on contract.first_party = company.company_id \n" +
                         "where datediff(exp_date, now()) = 90 \n" +
                         "     and status in (0, 1)";
            // The inner join on requestor drops contracts whose requestor has no employee row. The
            // left joins keep contracts without a second requestor or without a matching company,
            // but then company_name is NULL. Nothing wraps that column in ifnull, so GetString(1)
            // throws, the catch prints the error, and no mail is sent for this stage.
            MySqlCommand cmd = new MySqlCommand(SQL, conn);
            cmd.CommandTimeout = 3600;

            try
            {
                // From here on, failures in opening, querying, reading, building or sending are
                // caught below and printed. The method then returns, so the next reminder step
                // still runs.
                conn.Open();
                MySqlDataReader rdr = cmd.ExecuteReader();
                // When no rows match, no email is sent for this stage and only the console line in
                // the else branch is written.
                if (rdr.HasRows)
                {
                    // i numbers the table rows from 1 in reading order. The query has no order by
                    // clause, so the row order is whatever MySQL returns.
                    int i = 1;
                    // The header's eight cells must stay in step with the eight cells appended for
                    // each contract below. The table shows eight of the twelve selected columns.
                    messages = messages + "<table border='1'>" +
                                          "<tr>" +
                                          "   <td>No.</td>" +
                                          "   <td>Contract #</td>" +
                                          "   <td>1st Party</td>" +
                                          "   <td>Customer/Vendor</td>" +
                                          "   <td>Desc.</td>" +
                                          "   <td>Type of Good</td>" +
                                          "   <td>Est. Value</td>" +
                                          "   <td>Exp. Date</td>" +
                                          "</tr>";
                    while (rdr.Read())
                    {
                        // The indexes follow the select list above: 0 is contract_no through 11
                        // for the day difference. Adding or moving a column in the query shifts
                        // every index after it.
                        string contractNo = rdr.GetString(0);
                        string firstParty = rdr.GetString(1);
                        string otherParty = rdr.GetString(2);
                        string description = rdr.GetString(3);
                        string expDate = rdr.GetString(4);
                        string requestorName1 = rdr.GetString(5);
                        string requestorEmail1 = rdr.GetString(6);
                        string requestorName2 = rdr.GetString(7);
                        string requestorEmail2 = rdr.GetString(8);
                        string tog = rdr.GetString(9);
                        // est_value reaches this line as text, with '0' put in by ifnull when it
                        // is NULL. int.Parse accepts only an integer within int range, so text
                        // such as 1500.50 throws. The catch then prints the error, and the whole
                        // stage sends nothing.
                        int estValue = int.Parse(rdr.GetString(10));
                        string expDateDiff = rdr.GetString(11);

                        // The row cells follow the header's column order. The "#,##0.00" format
                        // groups thousands and always shows two decimals, so 1500000 becomes
                        // 1,500,000.00 under an en-US style culture. The separators follow the
                        // current culture of the machine running the job.
                        messages = messages + "<tr>" +
                                                  "   <td>" + i + "</td>" +
                                                  "   <td>" + contractNo + "</td>" +
                                                  "   <td>" + firstParty + "</td>" +
                                                  "   <td>" + otherParty + "</td>" +
                                                  "   <td>" + description + "</td>" +
                                                  "   <td>" + tog + "</td>" +
                                                  "   <td align='right'>" + estValue.ToString("#,##0.00") + "</td>" +
                                                  "   <td>" + expDate + "</td>" +
                                              "</tr>";
                        i = i + 1;
                    }
                    // The table is closed only after the last row, so the message built so far is
                    // never sent half-finished. Sending happens only after the loop completes.
                    messages = messages + "</table>";
                    
                    messages = messages + "<br/><br/>" +
                                          "Thank you for your attention.<br/><br/>";

                    // Each stage has its own subject, 1st, 2nd and 3rd for the 90, 60 and 30 day
                    // stages and Expired for day zero, so recipients can tell the stages apart.
                    mailMessage.Subject = "1st Contract Reminder";
                    mailMessage.Body = messages;
                    mailMessage.IsBodyHtml = true;
                    mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    // OnFailure asks the SMTP server for a delivery status notification only if
                    // delivery fails. Whether one comes back depends on the server.
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                    // Send is synchronous and returns once the server accepts the message.
                    // Rejected recipients, authentication errors or a missing host throw and are
                    // handled by the catch below.
                    client.Send(mailMessage);

                    // This log text is fixed and does not list the addresses actually used, so the
                    // recipient list has to be checked in the subscribe column.
                    Console.WriteLine("First contract reminder email sent to : Legal Division");
                }
                else
                {
                    Console.WriteLine("No rows found for 1st contract reminder.");
                }
                conn.Close();
            }
            catch (Exception ex)
            {
                // Only the exception message is printed. The step header logged at the start of
                // the method is the only way to tell which stage failed.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the 90-day contract step, with the offset set to 60 in both the greeting
        /// text and the where clause. Subscribers are read again here, so changes made to the
        /// employee table between steps are picked up.
        /// </summary>
        private static void sendSecondContractReminder()
        {
            Console.WriteLine("Second contract reminder..");

            // This step builds a fresh client from the same settings, so the SMTP connection is
            // not reused from the previous step.
            SmtpClient client = new SmtpClient();
            client.Port = 587;
            client.Host = ConfigurationManager.AppSettings["SmtpHost"];
            client.EnableSsl = true;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential("reminders@contracts.example", ConfigurationManager.AppSettings["SmtpPassword"]);

            string constr = ConfigurationManager.ConnectionStrings["contract_db"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(constr);
            // As in the 90-day step, the recipient reader on connTo is still open when the
            // contract query runs, so the query needs its own connection.
            MySqlConnection connTo = new MySqlConnection(constr);

            string getEmployeeSQL = "select emp_name, email, position \n" +
                    "from employee \n" +
                    "where subscribe = 1 ";
            MailMessage mailMessage = new MailMessage();
            MailAddress fromAddress = new MailAddress("reminders@contracts.example");
            mailMessage.From = fromAddress;

            // This open and recipient query are still outside the try block, so a failure here
            // stops this step and every later one.
            connTo.Open();
            MySqlCommand cmdTo = new MySqlCommand(getEmployeeSQL, connTo);
            cmdTo.CommandTimeout = 3600;
            MySqlDataReader rdrTo = cmdTo.ExecuteReader();

            if (rdrTo.HasRows)
            {
                while (rdrTo.Read())
                {
                    string toName = rdrTo.GetString(0);
                    string toEmail = rdrTo.GetString(1);
                    string toPos = rdrTo.GetString(2);

                    MailAddress toAddress;
                    // Invalid addresses are logged again for each step, so one bad email appears
                    // once per reminder stage in the log.
                    if (MailAddress.TryCreate(toEmail, out toAddress))
                        mailMessage.To.Add(toAddress);
                    else
                        Console.WriteLine("Invalid email address for " + toName + " : " + toEmail);
                }
            }

            // The 60 in this text and the 60 in the where clause below must match. Nothing derives
            // one from the other.
            string messages = "Hi,<br/><br/>This email is a gentle reminder in regards to the contract that will be expired in 60 days." +
                              "<br/><br/>";

            // With = 60, a run on 1 March lists contracts expiring on 30 April, since datediff
            // counts 30 days to 31 March and 30 more to 30 April. The joins, null handling and
            // column order are the same as in the 90-day query, so the reading loop uses the same
            // indexes.
            string SQL = "select contract_no, \n" +
                         "       company_name, \n" +
                         "       other_party, \n" +
                         "       ifnull(description, ''), \n" +
                         "       date_format(exp_date, '%d %M %Y'), \n" +
                         "       requstor_1.emp_name, \n" +
                         "       requstor_1.email, \n" +
                         "       ifnull(requstor_2.emp_name, '') as req_name_2, \n" +
                         "       ifnull(requstor_2.email, '') as req_email_2, \n" +
                         "       ifnull(tog, ''), \n" +
                         "       ifnull(est_value, '0'), \n" +
                         "       ifnull(datediff(exp_date, now()), -1) \n" +
                         "from contract join employee as requstor_1 on requestor = requstor_1.emp_id \n" +
                         "              left outer join employee as requstor_2 on req_2 = requstor_2.emp_id \n" +
                         "              left outer join company on contract.first_party = company.company_id \n" +
                         "where datediff(exp_date, now()) = 60 \n" +
                         "     and status in (0, 1)";
            MySqlCommand cmd = new MySqlCommand(SQL, conn);
            cmd.CommandTimeout = 3600;

            try
            {
                conn.Open();
                MySqlDataReader rdr = cmd.ExecuteReader();
                // No matching contracts means no mail for this stage, even when subscribers exist.
                if (rdr.HasRows)
                {
                    int i = 1;
                    messages = messages + "<table border='1'>" +
                                          "<tr>" +
                                          "   <td>No.</td>" +
                                          "   <td>Contract #</td>" +
                                          "   <td>1st Party</td>" +
                                          "   <td>Customer/Vendor</td>" +
                                          "   <td>Desc.</td>" +
                                          "   <td>Type of Good</td>" +
                                          "   <td>Est. Value</td>" +
                                          "   <td>Exp. Date</td>" +
                                          "</tr>";
                    while (rdr.Read())
                    {
                        string contractNo = rdr.GetString(0);
                        string firstParty = rdr.GetString(1);
                        string otherParty = rdr.GetString(2);
                        string description = rdr.GetString(3);
                        string expDate = rdr.GetString(4);
                        string requestorName1 = rdr.GetString(5);
                        string requestorEmail1 = rdr.GetString(6);
                        string requestorName2 = rdr.GetString(7);
                        string requestorEmail2 = rdr.GetString(8);
                        string tog = rdr.GetString(9);
                        // Like the 90-day step, a non-integer or out-of-range estimated value
                        // throws here and cancels the whole 60-day mail, not just that row.
                        int estValue = int.Parse(rdr.GetString(10));
                        string expDateDiff = rdr.GetString(11);

                        messages = messages + "<tr>" +
                                                  "   <td>" + i + "</td>" +
                                                  "   <td>" + contractNo + "</td>" +
                                                  "   <td>" + firstParty + "</td>" +
                                                  "   <td>" + otherParty + "</td>" +
                                                  "   <td>" + description + "</td>" +
                                                  "   <td>" + tog + "</td>" +
                                                  "   <td align='right'>" + estValue.ToString("#,##0.00") + "</td>" +
                                                  "   <td>" + expDate + "</td>" +
                                              "</tr>";
                        i = i + 1;
                    }
                    messages = messages + "</table>";

                    messages = messages + "<br/><br/>" +
                                          "Thank you for your attention.<br/><br/>";

                    // This subject marks the 60-day stage.
                    mailMessage.Subject = "2nd Contract Reminder";
                    mailMessage.Body = messages;
                    mailMessage.IsBodyHtml = true;
                    mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                    client.Send(mailMessage);

                    Console.WriteLine("Second contract reminder email sent to : Legal Division");
                }
                else
                {
                    Console.WriteLine("No rows found for 2nd contract reminder.");
                }
                // This close runs only when no exception was raised earlier in the try block.
                conn.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the other contract steps, with the offset set to 30 days in both the text
        /// and the query.
        /// </summary>
        private static void sendThirdContractReminder()
        {
            Console.WriteLine("Third contract reminder..");

            SmtpClient client = new SmtpClient();
            client.Port = 587;
            client.Host = ConfigurationManager.AppSettings["SmtpHost"];
            client.EnableSsl = true;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential("reminders@contracts.example", ConfigurationManager.AppSettings["SmtpPassword"]);

            string constr = ConfigurationManager.ConnectionStrings["contract_db"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(constr);
            // A separate connection is still required, because the recipient reader stays open on
            // connTo during the contract query.
            MySqlConnection connTo = new MySqlConnection(constr);

            string getEmployeeSQL = "select emp_name, email, position \n" +
                    "from employee \n" +
                    "where subscribe = 1 ";
            MailMessage mailMessage = new MailMessage();
            MailAddress fromAddress = new MailAddress("reminders@contracts.example");
            mailMessage.From = fromAddress;

            // A failure in this open or in the recipient query is outside the try block, so it
            // ends the run before the license steps.
            connTo.Open();
            MySqlCommand cmdTo = new MySqlCommand(getEmployeeSQL, connTo);
            cmdTo.CommandTimeout = 3600;
            MySqlDataReader rdrTo = cmdTo.ExecuteReader();

            if (rdrTo.HasRows)
            {
                while (rdrTo.Read())
                {
                    string toName = rdrTo.GetString(0);
                    string toEmail = rdrTo.GetString(1);
                    string toPos = rdrTo.GetString(2);

                    MailAddress toAddress;
                    // Each valid subscriber address is added once for every row it appears in, as
                    // in the earlier steps.
                    if (MailAddress.TryCreate(toEmail, out toAddress))
                        mailMessage.To.Add(toAddress);
                    else
                        Console.WriteLine("Invalid email address for " + toName + " : " + toEmail);
                }
            }

            // The 30 here must match the 30 in the where clause below.
            string messages = "Hi,<br/><br/>This email is a gentle reminder in regards to the contract that will be expired in 30 days." +
                              "<br/><br/>";

            // With = 30, a run on 1 March lists contracts expiring on 31 March. Contracts at 29 or
            // 31 days are not listed today; they match this stage on a different run day.
            string SQL = "select contract_no, \n" +
                         "       company_name, \n" +
                         "       other_party, \n" +
                         "       ifnull(description, ''), \n" +
                         "       date_format(exp_date, '%d %M %Y'), \n" +
                         "       requstor_1.emp_name, \n" +
                         "       requstor_1.email, \n" +
                         "       ifnull(requstor_2.emp_name, '') as req_name_2, \n" +
                         "       ifnull(requstor_2.email, '') as req_email_2, \n" +
                         "       ifnull(tog, ''), \n" +
                         "       ifnull(est_value, '0'), \n" +
                         "       ifnull(datediff(exp_date, now()), -1) \n" +
                         "from contract join employee as requstor_1 on requestor = requstor_1.emp_id \n" +
                         "              left outer join employee as requstor_2 on req_2 = requstor_2.emp_id \n" +
                         "              left outer join company on contract.first_party = company.company_id \n" +
                         "where datediff(exp_date, now()) = 30 \n" +
                         "     and status in (0, 1)";
            MySqlCommand cmd = new MySqlCommand(SQL, conn);
            cmd.CommandTimeout = 3600;

            try
            {
                conn.Open();
                MySqlDataReader rdr = cmd.ExecuteReader();
                // HasRows is checked before the header is written, so an empty result never
                // produces an email that holds only a header row.
                if (rdr.HasRows)
                {
                    int i = 1;
                    messages = messages + "<table border='1'>" +
                                          "<tr>" +
                                          "   <td>No.</td>" +
                                          "   <td>Contract #</td>" +
                                          "   <td>1st Party</td>" +
                                          "   <td>Customer/Vendor</td>" +
                                          "   <td>Desc.</td>" +
                                          "   <td>Type of Good</td>" +
                                          "   <td>Est. Value</td>" +
                                          "   <td>Exp. Date</td>" +
                                          "</tr>";
                    while (rdr.Read())
                    {
                        string contractNo = rdr.GetString(0);
                        string firstParty = rdr.GetString(1);
                        string otherParty = rdr.GetString(2);
                        string description = rdr.GetString(3);
                        string expDate = rdr.GetString(4);
                        string requestorName1 = rdr.GetString(5);
                        string requestorEmail1 = rdr.GetString(6);
                        string requestorName2 = rdr.GetString(7);
                        string requestorEmail2 = rdr.GetString(8);
                        string tog = rdr.GetString(9);
                        // Same parsing rule as the earlier contract steps: the text must be a
                        // plain integer within int range, or this stage sends nothing.
                        int estValue = int.Parse(rdr.GetString(10));
                        string expDateDiff = rdr.GetString(11);

                        messages = messages + "<tr>" +
                                                  "   <td>" + i + "</td>" +
                                                  "   <td>" + contractNo + "</td>" +
                                                  "   <td>" + firstParty + "</td>" +
                                                  "   <td>" + otherParty + "</td>" +
                                                  "   <td>" + description + "</td>" +
                                                  "   <td>" + tog + "</td>" +
                                                  "   <td align='right'>" + estValue.ToString("#,##0.00") + "</td>" +
                                                  "   <td>" + expDate + "</td>" +
                                              "</tr>";
                        i = i + 1;
                    }
                    messages = messages + "</table>";

                    messages = messages + "<br/><br/>" +
                                          "Thank you for your attention.<br/><br/>";

                    // This subject marks the 30-day stage.
                    mailMessage.Subject = "3rd Contract Reminder";
                    mailMessage.Body = messages;
                    mailMessage.IsBodyHtml = true;
                    mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                    client.Send(mailMessage);

                    Console.WriteLine("Third contract reminder email sent to : Legal Division");
                }
                else
                {
                    Console.WriteLine("No rows found for 3rd contract reminder.");
                }
                // This close is reached only on success.
                conn.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Lists contracts whose expiry date is today, using an offset of 0 in the same flow as the
        /// other contract steps.
        /// </summary>
        private static void sendExpiredContractReminder()
        {
            Console.WriteLine("Expired contract reminder..");

            SmtpClient client = new SmtpClient();
            client.Port = 587;
            client.Host = ConfigurationManager.AppSettings["SmtpHost"];
            client.EnableSsl = true;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential("reminders@contracts.example", ConfigurationManager.AppSettings["SmtpPassword"]);

            string constr = ConfigurationManager.ConnectionStrings["contract_db"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(constr);
            // Two connections are opened for the same reason as in the earlier steps: one reader
            // stays open on connTo.
            MySqlConnection connTo = new MySqlConnection(constr);

            string getEmployeeSQL = "select emp_name, email, position \n" +
                    "from employee \n" +
                    "where subscribe = 1 ";
            MailMessage mailMessage = new MailMessage();
            MailAddress fromAddress = new MailAddress("reminders@contracts.example");
            mailMessage.From = fromAddress;

            // As elsewhere, this open and the recipient query sit outside the try block, so a
            // failure here stops the whole run.
            connTo.Open();
            MySqlCommand cmdTo = new MySqlCommand(getEmployeeSQL, connTo);
            cmdTo.CommandTimeout = 3600;
            MySqlDataReader rdrTo = cmdTo.ExecuteReader();

            if (rdrTo.HasRows)
            {
                while (rdrTo.Read())
                {
                    string toName = rdrTo.GetString(0);
                    string toEmail = rdrTo.GetString(1);
                    string toPos = rdrTo.GetString(2);

                    MailAddress toAddress;
                    if (MailAddress.TryCreate(toEmail, out toAddress))
                        mailMessage.To.Add(toAddress);
                    else
                        Console.WriteLine("Invalid email address for " + toName + " : " + toEmail);
                }
            }

            // This greeting has no day count. Instead it says the contract is expired today, which
            // matches datediff = 0 in the query below.
            string messages = "Hi,<br/><br/>This email is a reminder in regards to the contract that is expired today." +
                              "<br/><br/>";

            // datediff = 0 matches only when exp_date falls on today's calendar date, whatever the
            // time of day. A contract that expired yesterday gives -1 and is not listed again.
            // After this day no stage in this program picks it up.
            string SQL = "select contract_no, \n" +
                         "       company_name, \n" +
                         "       other_party, \n" +
                         "       ifnull(description, ''), \n" +
                         "       date_format(exp_date, '%d %M %Y'), \n" +
                         "       requstor_1.emp_name, \n" +
                         "       requstor_1.email, \n" +
                         "       ifnull(requstor_2.emp_name, '') as req_name_2, \n" +
                         "       ifnull(requstor_2.email, '') as req_email_2, \n" +
                         "       ifnull(tog, ''), \n" +
                         "       ifnull(est_value, '0'), \n" +
                         "       ifnull(datediff(exp_date, now()), -1) \n" +
                         "from contract join employee as requstor_1 on requestor = requstor_1.emp_id \n" +
                         "              left outer join employee as requstor_2 on req_2 = requstor_2.emp_id \n" +
                         "              left outer join company on contract.first_party = company.company_id \n" +
                         "where datediff(exp_date, now()) = 0 \n" +
                         "     and status in (0, 1)";
            MySqlCommand cmd = new MySqlCommand(SQL, conn);
            cmd.CommandTimeout = 3600;

            try
            {
                conn.Open();
                MySqlDataReader rdr = cmd.ExecuteReader();
                // No contracts expiring today means no expired-contract email.
                if (rdr.HasRows)
                {
                    int i = 1;
                    messages = messages + "<table border='1'>" +
                                          "<tr>" +
                                          "   <td>No.</td>" +
                                          "   <td>Contract #</td>" +
                                          "   <td>1st Party</td>" +
                                          "   <td>Customer/Vendor</td>" +
                                          "   <td>Desc.</td>" +
                                          "   <td>Type of Good</td>" +
                                          "   <td>Est. Value</td>" +
                                          "   <td>Exp. Date</td>" +
                                          "</tr>";
                    while (rdr.Read())
                    {
                        string contractNo = rdr.GetString(0);
                        string firstParty = rdr.GetString(1);
                        string otherParty = rdr.GetString(2);
                        string description = rdr.GetString(3);
                        string expDate = rdr.GetString(4);
                        string requestorName1 = rdr.GetString(5);
                        string requestorEmail1 = rdr.GetString(6);
                        string requestorName2 = rdr.GetString(7);
                        string requestorEmail2 = rdr.GetString(8);
                        string tog = rdr.GetString(9);
                        // A non-integer estimated value throws here as in the other contract
                        // steps, and the expired-contract mail is then not sent.
                        int estValue = int.Parse(rdr.GetString(10));
                        string expDateDiff = rdr.GetString(11);

                        messages = messages + "<tr>" +
                                                  "   <td>" + i + "</td>" +
                                                  "   <td>" + contractNo + "</td>" +
                                                  "   <td>" + firstParty + "</td>" +
                                                  "   <td>" + otherParty + "</td>" +
                                                  "   <td>" + description + "</td>" +
                                                  "   <td>" + tog + "</td>" +
                                                  "   <td align='right'>" + estValue.ToString("#,##0.00") + "</td>" +
                                                  "   <td>" + expDate + "</td>" +
                                              "</tr>";
                        i = i + 1;
                    }
                    messages = messages + "</table>";

                    messages = messages + "<br/><br/>" +
                                          "Thank you for your attention.<br/><br/>";

                    // This subject distinguishes the day-of-expiry mail from the three advance
                    // reminders.
                    mailMessage.Subject = "Expired Contract Reminder";
                    mailMessage.Body = messages;
                    mailMessage.IsBodyHtml = true;
                    mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                    client.Send(mailMessage);

                    Console.WriteLine("Expired contract reminder email sent to : Legal Division");
                }
                else
                {
                    Console.WriteLine("No rows found for expired contract reminder.");
                }
                // This close is reached only when nothing in the try block threw.
                conn.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Mails one message listing every license with status 0 or 1 whose expiry date is exactly
        /// 90 days after today. The SMTP setup, connections and recipient handling are the same as
        /// in the contract steps, but the query and table columns differ.
        /// </summary>
        private static void sendFirstLicenseReminder()
        {
            Console.WriteLine("First license reminder..");

            SmtpClient client = new SmtpClient();
            client.Port = 587;
            client.Host = ConfigurationManager.AppSettings["SmtpHost"];
            client.EnableSsl = true;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential("reminders@contracts.example", ConfigurationManager.AppSettings["SmtpPassword"]);

            string constr = ConfigurationManager.ConnectionStrings["contract_db"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(constr);
            // As in the contract steps, the recipient reader stays open on connTo, so the license
            // query runs on conn.
            MySqlConnection connTo = new MySqlConnection(constr);

            string getEmployeeSQL = "select emp_name, email, position \n" +
                    "from employee \n" +
                    "where subscribe = 1 ";
            MailMessage mailMessage = new MailMessage();
            MailAddress fromAddress = new MailAddress("reminders@contracts.example");
            mailMessage.From = fromAddress;

            // This recipient lookup is outside the try block, so a database failure here stops
            // this step and the remaining license steps.
            connTo.Open();
            MySqlCommand cmdTo = new MySqlCommand(getEmployeeSQL, connTo);
            cmdTo.CommandTimeout = 3600;
            MySqlDataReader rdrTo = cmdTo.ExecuteReader();

            if (rdrTo.HasRows)
            {
                while (rdrTo.Read())
                {
                    string toName = rdrTo.GetString(0);
                    string toEmail = rdrTo.GetString(1);
                    string toPos = rdrTo.GetString(2);

                    MailAddress toAddress;
                    // Bad addresses are logged and skipped here as they are for contracts, so the
                    // log may show the same entries once per stage.
                    if (MailAddress.TryCreate(toEmail, out toAddress))
                        mailMessage.To.Add(toAddress);
                    else
                        Console.WriteLine("Invalid email address for " + toName + " : " + toEmail);
                }
            }

            // The 90 in this text must be kept equal to the 90 in the license query's where
            // clause.
            string messages = "Hi,<br/><br/>This email is a gentle reminder in regards to the license that will be expired in 90 days." +
                              "<br/><br/>";

            // The comma-separated tables with equality conditions act as inner joins, so a license
            // whose company_id or branch_id has no matching row is not listed. None of these
            // columns is wrapped in ifnull, so a NULL in any of them makes GetString throw in the
            // loop, and the whole license mail for this stage is skipped. With = 90, a run on 1
            // March lists licenses expiring on 30 May.
            string SQL = "select license_no, \n" +
                        "        license_name, \n" +
                        "        company_name, \n" +
                        "        branch_name, \n" +
                        "        issued_by, \n" +
                        "        description, \n" +
                        "        date_format(issued_date, '%d %M %Y'), \n" +
                        "        date_format(exp_date, '%d %M %Y') \n" +
                        " from license, company, branch \n" +
                        " where datediff(exp_date, now()) = 90 \n" +
                        "       and license.company_id = company.company_id \n" +
                        "       and license.branch_id = branch.branch_id \n" +
                        "       and status in (0, 1)";
            MySqlCommand cmd = new MySqlCommand(SQL, conn);
            cmd.CommandTimeout = 3600;

            try
            {
                conn.Open();
                MySqlDataReader rdr = cmd.ExecuteReader();
                // When no license matches, nothing is sent for this stage and the else branch logs
                // it.
                if (rdr.HasRows)
                {
                    int i = 1;
                    // These eight header cells line up with the eight cells appended per license
                    // below. The table shows the expiry date but not the issued date.
                    messages = messages + "<table border='1'>" +
                                          "<tr>" +
                                          "   <td>No.</td>" +
                                          "   <td>License #</td>" +
                                          "   <td>License Name</td>" +
                                          "   <td>Company</td>" +
                                          "   <td>Branch</td>" +
                                          "   <td>Issued By</td>" +
                                          "   <td>Description</td>" +
                                          "   <td>Exp. Date</td>" +
                                          "</tr>";
                    while (rdr.Read())
                    {
                        // The indexes follow the select list: 0 is license_no through 7 for the
                        // formatted expiry date. Changing the select list means updating these
                        // indexes.
                        string licenseNo = rdr.GetString(0);
                        string licenseName = rdr.GetString(1);
                        string companyName = rdr.GetString(2);
                        string branchName = rdr.GetString(3);
                        string issuedBy = rdr.GetString(4);
                        string description = rdr.GetString(5);
                        string issuedDate = rdr.GetString(6);
                        string expDate = rdr.GetString(7);

                        // The row cells mirror the header order above. No value is formatted here,
                        // because every column already arrives as text, with the dates formatted
                        // by date_format.
                        messages = messages + "<tr>" +
                                                  "   <td>" + i + "</td>" +
                                                  "   <td>" + licenseNo + "</td>" +
                                                  "   <td>" + licenseName + "</td>" +
                                                  "   <td>" + companyName + "</td>" +
                                                  "   <td>" + branchName + "</td>" +
                                                  "   <td>" + issuedBy + "</td>" +
                                                  "   <td>" + description + "</td>" +
                                                  "   <td>" + expDate + "</td>" +
                                              "</tr>";
                        i = i + 1;
                    }
                    messages = messages + "</table>";

                    messages = messages + "<br/><br/>" +
                                          "Thank you for your attention.<br/><br/>";

                    // This subject marks the 90-day license stage.
                    mailMessage.Subject = "1st License Reminder";
                    mailMessage.Body = messages;
                    mailMessage.IsBodyHtml = true;
                    mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                    client.Send(mailMessage);

                    Console.WriteLine("First license reminder email sent to : Legal Division");
                }
                else
                {
                    Console.WriteLine("No rows found for 1st license reminder.");
                }
                // This close is reached only when the try block finishes without an exception.
                conn.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the 90-day license step, with 60 days in both the text and the where
        /// clause.
        /// </summary>
        private static void sendSecondLicenseReminder()
        {
            Console.WriteLine("Second license reminder..");

            SmtpClient client = new SmtpClient();
            client.Port = 587;
            client.Host = ConfigurationManager.AppSettings["SmtpHost"];
            client.EnableSsl = true;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential("reminders@contracts.example", ConfigurationManager.AppSettings["SmtpPassword"]);

            string constr = ConfigurationManager.ConnectionStrings["contract_db"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(constr);
            // The separate connection is needed again, because of the open recipient reader on
            // connTo.
            MySqlConnection connTo = new MySqlConnection(constr);

            string getEmployeeSQL = "select emp_name, email, position \n" +
                    "from employee \n" +
                    "where subscribe = 1 ";
            MailMessage mailMessage = new MailMessage();
            MailAddress fromAddress = new MailAddress("reminders@contracts.example");
            mailMessage.From = fromAddress;

            // A recipient-query failure here is not caught and stops the two license steps that
            // follow.
            connTo.Open();
            MySqlCommand cmdTo = new MySqlCommand(getEmployeeSQL, connTo);
            cmdTo.CommandTimeout = 3600;
            MySqlDataReader rdrTo = cmdTo.ExecuteReader();

            if (rdrTo.HasRows)
            {
                while (rdrTo.Read())
                {
                    string toName = rdrTo.GetString(0);
                    string toEmail = rdrTo.GetString(1);
                    string toPos = rdrTo.GetString(2);

                    MailAddress toAddress;
                    if (MailAddress.TryCreate(toEmail, out toAddress))
                        mailMessage.To.Add(toAddress);
                    else
                        Console.WriteLine("Invalid email address for " + toName + " : " + toEmail);
                }
            }

            // This 60 and the query's 60 must be changed together.
            string messages = "Hi,<br/><br/>This email is a gentle reminder in regards to the license that will be expired in 60 days." +
                              "<br/><br/>";

            // With = 60, a run on 1 March lists licenses expiring on 30 April. The join and null
            // rules are the same as in the 90-day license query.
            string SQL = "select license_no, \n" +
                        "        license_name, \n" +
                        "        company_name, \n" +
                        "        branch_name, \n" +
                        "        issued_by, \n" +
                        "        description, \n" +
                        "        date_format(issued_date, '%d %M %Y'), \n" +
                        "        date_format(exp_date, '%d %M %Y') \n" +
                        " from license, company, branch \n" +
                        " where datediff(exp_date, now()) = 60 \n" +
                        "       and license.company_id = company.company_id \n" +
                        "       and license.branch_id = branch.branch_id \n" +
                        "       and status in (0, 1)";
            MySqlCommand cmd = new MySqlCommand(SQL, conn);
            cmd.CommandTimeout = 3600;

            try
            {
                conn.Open();
                MySqlDataReader rdr = cmd.ExecuteReader();
                // No matching licenses means no 60-day license mail.
                if (rdr.HasRows)
                {
                    int i = 1;
                    messages = messages + "<table border='1'>" +
                                          "<tr>" +
                                          "   <td>No.</td>" +
                                          "   <td>License #</td>" +
                                          "   <td>License Name</td>" +
                                          "   <td>Company</td>" +
                                          "   <td>Branch</td>" +
                                          "   <td>Issued By</td>" +
                                          "   <td>Description</td>" +
                                          "   <td>Exp. Date</td>" +
                                          "</tr>";
                    while (rdr.Read())
                    {
                        // The column indexes match the select list of this query. They must stay
                        // identical across the four license steps, because each step repeats the
                        // same select list.
                        string licenseNo = rdr.GetString(0);
                        string licenseName = rdr.GetString(1);
                        string companyName = rdr.GetString(2);
                        string branchName = rdr.GetString(3);
                        string issuedBy = rdr.GetString(4);
                        string description = rdr.GetString(5);
                        string issuedDate = rdr.GetString(6);
                        string expDate = rdr.GetString(7);

                        messages = messages + "<tr>" +
                                                  "   <td>" + i + "</td>" +
                                                  "   <td>" + licenseNo + "</td>" +
                                                  "   <td>" + licenseName + "</td>" +
                                                  "   <td>" + companyName + "</td>" +
                                                  "   <td>" + branchName + "</td>" +
                                                  "   <td>" + issuedBy + "</td>" +
                                                  "   <td>" + description + "</td>" +
                                                  "   <td>" + expDate + "</td>" +
                                              "</tr>";
                        i = i + 1;
                    }
                    messages = messages + "</table>";

                    messages = messages + "<br/><br/>" +
                                          "Thank you for your attention.<br/><br/>";

                    // This subject marks the 60-day license stage.
                    mailMessage.Subject = "2nd License Reminder";
                    mailMessage.Body = messages;
                    mailMessage.IsBodyHtml = true;
                    mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                    client.Send(mailMessage);

                    Console.WriteLine("Second license reminder email sent to : Legal Division");
                }
                else
                {
                    Console.WriteLine("No rows found for 2nd license reminder.");
                }
                // This close is reached only on success.
                conn.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same flow as the other license steps, with the offset set to 30 days.
        /// </summary>
        private static void sendThirdLicenseReminder()
        {
            Console.WriteLine("Third license reminder..");

            SmtpClient client = new SmtpClient();
            client.Port = 587;
            client.Host = ConfigurationManager.AppSettings["SmtpHost"];
            client.EnableSsl = true;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential("reminders@contracts.example", ConfigurationManager.AppSettings["SmtpPassword"]);

            string constr = ConfigurationManager.ConnectionStrings["contract_db"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(constr);
            // The second connection is required because the recipient reader still holds connTo.
            MySqlConnection connTo = new MySqlConnection(constr);

            string getEmployeeSQL = "select emp_name, email, position \n" +
                    "from employee \n" +
                    "where subscribe = 1 ";
            MailMessage mailMessage = new MailMessage();
            MailAddress fromAddress = new MailAddress("reminders@contracts.example");
            mailMessage.From = fromAddress;

            // A failure in this open is outside the try block and ends the run before the
            // expired-license step.
            connTo.Open();
            MySqlCommand cmdTo = new MySqlCommand(getEmployeeSQL, connTo);
            cmdTo.CommandTimeout = 3600;
            MySqlDataReader rdrTo = cmdTo.ExecuteReader();

            if (rdrTo.HasRows)
            {
                while (rdrTo.Read())
                {
                    string toName = rdrTo.GetString(0);
                    string toEmail = rdrTo.GetString(1);
                    string toPos = rdrTo.GetString(2);

                    MailAddress toAddress;
                    if (MailAddress.TryCreate(toEmail, out toAddress))
                        mailMessage.To.Add(toAddress);
                    else
                        Console.WriteLine("Invalid email address for " + toName + " : " + toEmail);
                }
            }

            // This 30 and the query's 30 must stay equal.
            string messages = "Hi,<br/><br/>This email is a gentle reminder in regards to the license that will be expired in 30 days." +
                              "<br/><br/>";

            // With = 30, a run on 1 March lists licenses expiring on 31 March. A license whose
            // company or branch row is missing is never listed at any stage.
            string SQL = "select license_no, \n" +
                        "        license_name, \n" +
                        "        company_name, \n" +
                        "        branch_name, \n" +
                        "        issued_by, \n" +
                        "        description, \n" +
                        "        date_format(issued_date, '%d %M %Y'), \n" +
                        "        date_format(exp_date, '%d %M %Y') \n" +
                        " from license, company, branch \n" +
                        " where datediff(exp_date, now()) = 30 \n" +
                        "       and license.company_id = company.company_id \n" +
                        "       and license.branch_id = branch.branch_id \n" +
                        "       and status in (0, 1)";
            MySqlCommand cmd = new MySqlCommand(SQL, conn);
            cmd.CommandTimeout = 3600;

            try
            {
                conn.Open();
                MySqlDataReader rdr = cmd.ExecuteReader();
                // No matching licenses means no 30-day license mail.
                if (rdr.HasRows)
                {
                    int i = 1;
                    messages = messages + "<table border='1'>" +
                                          "<tr>" +
                                          "   <td>No.</td>" +
                                          "   <td>License #</td>" +
                                          "   <td>License Name</td>" +
                                          "   <td>Company</td>" +
                                          "   <td>Branch</td>" +
                                          "   <td>Issued By</td>" +
                                          "   <td>Description</td>" +
                                          "   <td>Exp. Date</td>" +
                                          "</tr>";
                    while (rdr.Read())
                    {
                        // The read order matches this query's select list.
                        string licenseNo = rdr.GetString(0);
                        string licenseName = rdr.GetString(1);
                        string companyName = rdr.GetString(2);
                        string branchName = rdr.GetString(3);
                        string issuedBy = rdr.GetString(4);
                        string description = rdr.GetString(5);
                        string issuedDate = rdr.GetString(6);
                        string expDate = rdr.GetString(7);

                        messages = messages + "<tr>" +
                                                  "   <td>" + i + "</td>" +
                                                  "   <td>" + licenseNo + "</td>" +
                                                  "   <td>" + licenseName + "</td>" +
                                                  "   <td>" + companyName + "</td>" +
                                                  "   <td>" + branchName + "</td>" +
                                                  "   <td>" + issuedBy + "</td>" +
                                                  "   <td>" + description + "</td>" +
                                                  "   <td>" + expDate + "</td>" +
                                              "</tr>";
                        i = i + 1;
                    }
                    messages = messages + "</table>";

                    messages = messages + "<br/><br/>" +
                                          "Thank you for your attention.<br/><br/>";

                    // This subject marks the 30-day license stage.
                    mailMessage.Subject = "3rd License Reminder";
                    mailMessage.Body = messages;
                    mailMessage.IsBodyHtml = true;
                    mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                    client.Send(mailMessage);

                    Console.WriteLine("Third license reminder email sent to : Legal Division");
                }
                else
                {
                    Console.WriteLine("No rows found for 3rd license reminder.");
                }
                // This close is reached only when nothing above it in the try block threw.
                conn.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Lists licenses whose expiry date is today. It is the last step Main runs, so its log
        /// line ends each run just before the end message.
        /// </summary>
        private static void sendExpiredLicenseReminder()
        {
            Console.WriteLine("Expired license reminder..");

            SmtpClient client = new SmtpClient();
            client.Port = 587;
            client.Host = ConfigurationManager.AppSettings["SmtpHost"];
            client.EnableSsl = true;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
            client.Credentials = new NetworkCredential("reminders@contracts.example", ConfigurationManager.AppSettings["SmtpPassword"]);

            string constr = ConfigurationManager.ConnectionStrings["contract_db"].ConnectionString;
            MySqlConnection conn = new MySqlConnection(constr);
            // As in every step, one connection is kept for the open recipient reader and another
            // for the license query.
            MySqlConnection connTo = new MySqlConnection(constr);

            string getEmployeeSQL = "select emp_name, email, position \n" +
                    "from employee \n" +
                    "where subscribe = 1 ";
            MailMessage mailMessage = new MailMessage();
            MailAddress fromAddress = new MailAddress("reminders@contracts.example");
            mailMessage.From = fromAddress;

            // This open is outside the try block. A failure here propagates out of Main, so the
            // end-of-process line is not printed.
            connTo.Open();
            MySqlCommand cmdTo = new MySqlCommand(getEmployeeSQL, connTo);
            cmdTo.CommandTimeout = 3600;
            MySqlDataReader rdrTo = cmdTo.ExecuteReader();

            if (rdrTo.HasRows)
            {
                while (rdrTo.Read())
                {
                    string toName = rdrTo.GetString(0);
                    string toEmail = rdrTo.GetString(1);
                    string toPos = rdrTo.GetString(2);

                    MailAddress toAddress;
                    if (MailAddress.TryCreate(toEmail, out toAddress))
                        mailMessage.To.Add(toAddress);
                    else
                        Console.WriteLine("Invalid email address for " + toName + " : " + toEmail);
                }
            }

            // This greeting has no day count, which matches the datediff = 0 condition below.
            string messages = "Hi,<br/><br/>This email is a reminder in regards to the license that is expired today." +
                              "<br/><br/>";

            // datediff = 0 matches licenses expiring on today's calendar date only. Licenses
            // already past expiry give negative values and appear in none of the four license
            // stages.
            string SQL = "select license_no, \n" +
                        "        license_name, \n" +
                        "        company_name, \n" +
                        "        branch_name, \n" +
                        "        issued_by, \n" +
                        "        description, \n" +
                        "        date_format(issued_date, '%d %M %Y'), \n" +
                        "        date_format(exp_date, '%d %M %Y') \n" +
                        " from license, company, branch \n" +
                        " where datediff(exp_date, now()) = 0 \n" +
                        "       and license.company_id = company.company_id \n" +
                        "       and license.branch_id = branch.branch_id \n" +
                        "       and status in (0, 1)";
            MySqlCommand cmd = new MySqlCommand(SQL, conn);
            cmd.CommandTimeout = 3600;

            try
            {
                conn.Open();
                MySqlDataReader rdr = cmd.ExecuteReader();
                // No license expiring today means no expired-license email, only the log line.
                if (rdr.HasRows)
                {
                    int i = 1;
                    messages = messages + "<table border='1'>" +
                                          "<tr>" +
                                          "   <td>No.</td>" +
                                          "   <td>License #</td>" +
                                          "   <td>License Name</td>" +
                                          "   <td>Company</td>" +
                                          "   <td>Branch</td>" +
                                          "   <td>Issued By</td>" +
                                          "   <td>Description</td>" +
                                          "   <td>Exp. Date</td>" +
                                          "</tr>";
                    while (rdr.Read())
                    {
                        // The column indexes are the same as in the other three license queries.
                        string licenseNo = rdr.GetString(0);
                        string licenseName = rdr.GetString(1);
                        string companyName = rdr.GetString(2);
                        string branchName = rdr.GetString(3);
                        string issuedBy = rdr.GetString(4);
                        string description = rdr.GetString(5);
                        string issuedDate = rdr.GetString(6);
                        string expDate = rdr.GetString(7);

                        messages = messages + "<tr>" +
                                                  "   <td>" + i + "</td>" +
                                                  "   <td>" + licenseNo + "</td>" +
                                                  "   <td>" + licenseName + "</td>" +
                                                  "   <td>" + companyName + "</td>" +
                                                  "   <td>" + branchName + "</td>" +
                                                  "   <td>" + issuedBy + "</td>" +
                                                  "   <td>" + description + "</td>" +
                                                  "   <td>" + expDate + "</td>" +
                                              "</tr>";
                        i = i + 1;
                    }
                    messages = messages + "</table>";

                    messages = messages + "<br/><br/>" +
                                          "Thank you for your attention.<br/><br/>";

                    // This subject separates the day-of-expiry license mail from the three advance
                    // license reminders.
                    mailMessage.Subject = "Expired License Reminder";
                    mailMessage.Body = messages;
                    mailMessage.IsBodyHtml = true;
                    mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;

                    client.Send(mailMessage);

                    Console.WriteLine("Expired license reminder email sent to : Legal Division");
                }
                else
                {
                    Console.WriteLine("No rows found for expired license reminder.");
                }
                // This close runs only when the try block completes without an exception.
                conn.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
