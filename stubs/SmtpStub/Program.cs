// SmtpStub: a stand-in for the outside mail server that PlanNotification sends its reminders through, which
// can't be reached here. It is not part of the program. It listens on localhost port 587, offers STARTTLS
// with a self-signed certificate for localhost (also written as localhost.pem, for SSL_CERT_FILE), requires
// AUTH LOGIN as reminders@contracts.example with the SmtpPassword of the App.config named by its argument,
// and writes each message it receives, whole, as a .eml file into outbox/.
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpStub
{
    class Program
    {
        static async Task Main(string[] args)
        {
            string password = XDocument.Load(args[0]).Descendants("add")
                .Single(e => (string)e.Attribute("key") == "SmtpPassword").Attribute("value").Value;

            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
            File.WriteAllText("localhost.pem", certificate.ExportCertificatePem());
            Directory.CreateDirectory("outbox");

            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(endpoint => endpoint
                    .Endpoint(new IPEndPoint(IPAddress.Loopback, 587))
                    .Certificate(certificate)
                    .AllowUnsecureAuthentication(false)
                    .AuthenticationRequired())
                .Build();

            var services = new ServiceProvider();
            services.Add(new OutboxStore());
            services.Add(new DelegatingUserAuthenticator((user, pass) => user == "reminders@contracts.example" && pass == password));

            Console.WriteLine("SmtpStub listening on localhost:587");
            await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
        }
    }

    class OutboxStore : MessageStore
    {
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            byte[] message = buffer.ToArray();
            string path = Path.Combine("outbox", DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + ".eml");
            await File.WriteAllBytesAsync(path, message, cancellationToken);

            string subject = Encoding.UTF8.GetString(message).Split("\r\n")
                .TakeWhile(line => line != "").FirstOrDefault(line => line.StartsWith("Subject: "));
            Console.WriteLine("To " + string.Join(", ", transaction.To.Select(to => to.User + "@" + to.Host)) + ": " + subject?.Substring(9));
            // Every message is answered Ok and only written to outbox; nothing is relayed to the
            // recipients, as a real outside server would.
            return SmtpResponse.Ok;
        }
    }
}
