/*
 * Exercises the CertStore and SignInvoiceXml library against a throwaway certificate store. The
 * static constructor points the current user's stores at a temp folder, makes a self-signed RSA
 * certificate with openssl, imports its key with certmgr and adds the certificate to the "my"
 * store, so every test shares one certificate. InvoiceFolder writes small invoice files to sign,
 * and the signing tests check the copies in a "signed" subfolder with SignedXml.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace LoadCertStoreLib.Tests
{
    public class CertStoreTests
    {
        // Mono keeps the current user's stores under $XDG_CONFIG_HOME/.mono, so pointing it at a
        // temp folder gives the tests an empty "my" store of their own, never the user's.
        static readonly string Home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Loaded from cert.pem, so it holds only the public certificate; the tests use it for its
        /// serial, dates and signature checks.
        /// </summary>
        static readonly X509Certificate2 Cert;

        /// <summary>
        /// The variable must be set before any store is opened; child processes started by Run
        /// inherit it, so certmgr writes to the same temp store.
        /// </summary>
        static CertStoreTests()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=Invoice-Signer");
            Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:pw"
                + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            // The password pw must match -passout above.
            Run("certmgr", "-importKey -c -p pw My cert.pfx");
            Cert = new X509Certificate2(Path.Combine(Home, "cert.pem"));
            // The store receives only the public certificate here; the key pair reached it through
            // the certmgr import.
            X509Store store = new X509Store("my");
            store.Open(OpenFlags.ReadWrite);
            store.Add(Cert);
            store.Close();
        }

        /// <summary>
        /// A failed assertion here, inside the static constructor, surfaces as a
        /// TypeInitializationException in every test.
        /// </summary>
        static void Run(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { WorkingDirectory = Home, UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        static string InvoiceFolder(params string[] names)
        {
            // A fresh random folder per call keeps one test's "signed" output away from another's.
            string folder = Path.Combine(Home, Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            foreach (string name in names)
            {
                // For name "inv1" this writes DLHDon with Id "_inv1" and an empty NBan element to
                // hold the signature.
                File.WriteAllText(Path.Combine(folder, name + ".xml"),
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><HDon><DLHDon Id=\"_" + name + "\"><SHDon>" + name
                    + "</SHDon></DLHDon><DSCKS><NBan/></DSCKS></HDon>");
            }
            return folder;
        }

        [Fact]
        public void ProgramListsTheStoreAndExitsZero()
        {
            // A boxed 0 equals the expected 0; an entry point returning void would give null and
            // fail.
            object exitCode = typeof(CertStore).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            Assert.Equal(0, exitCode);
            Assert.Equal("hello", CertStore.test());
        }

        [Fact]
        public void GetCertsListsTheCertificateAndCountCertsCountsThem()
        {
            var certs = CertStore.getCerts();
            // Single only passes because the temp store holds just the one certificate.
            var entry = Assert.Single(certs);
            Assert.Equal(Cert.SerialNumber, entry["serialNumber"]);
            Assert.Equal("CN=Invoice-Signer", entry["issuerName"]);
            Assert.Equal("CN=Invoice-Signer", entry["subjectName"]);
            Assert.Equal("CN=Invoice-Signer", entry["uid"]);
            Assert.Equal(Cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"), entry["effectiveDate"]);
            Assert.Equal(Cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"), entry["expireDate"]);
            Assert.Equal(certs.Count, CertStore.CountCerts());
        }

        [Fact]
        public void ExecuteSignXmlSignsEveryInvoiceInTheFolder()
        {
            string folder = InvoiceFolder("inv1", "inv2");
            // The serial is passed in lower case, so lookup must not depend on case.
            var result = CertStore.ExecuteSignXml(folder, "/HDon/DSCKS/NBan", "2026-12-13 09:30:00", Cert.SerialNumber.ToLower());
            Assert.Equal("Y", result["success"]);
            foreach (string name in new[] { "inv1", "inv2" })
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(folder, "signed", name + ".xml"));
                // local-name() finds Signature whatever namespace it carries.
                XmlElement signature = (XmlElement)doc.SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature']");
                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml(signature);
                // The true argument checks only the signature, skipping chain validation that a
                // self-signed certificate would fail.
                Assert.True(signedXml.CheckSignature(Cert, true));
                Assert.Equal("2026-12-13T09:30:00", signature.SelectSingleNode(".//SigningTime").InnerText);
            }
        }

        [Fact]
        public void ExecuteSignXmlReportsErrors()
        {
            string folder = InvoiceFolder("inv1");
            var unknown = CertStore.ExecuteSignXml(folder, "/HDon/DSCKS/NBan", "2026-12-13 09:30:00", "0badc0de");
            Assert.Equal("N", unknown["success"]);
            // The serial in the error is upper-cased from the given "0badc0de".
            Assert.Contains("certSN=0BADC0DE", unknown["errors"]);

            // A day-first time is rejected before anything is written, so no "signed" folder
            // appears.
            var badTime = CertStore.ExecuteSignXml(folder, "/HDon/DSCKS/NBan", "13/12/2026 09:30", Cert.SerialNumber);
            Assert.Equal("N", badTime["success"]);
            Assert.False(Directory.Exists(Path.Combine(folder, "signed")));

            // The signing error itself reaches "errors": here inv1.xml holds no element with Id "_inv1".
            File.WriteAllText(Path.Combine(folder, "inv1.xml"), "<HDon><DLHDon Id=\"_other\"/><DSCKS><NBan/></DSCKS></HDon>");
            var noReference = CertStore.ExecuteSignXml(folder, "/HDon/DSCKS/NBan", "2026-12-13 09:30:00", Cert.SerialNumber);
            Assert.Equal("N", noReference["success"]);
            Assert.Contains("reference", noReference["errors"]);
        }

        [Fact]
        public void ExecSignDataThrowsWhenTheNodePathMatchesNothing()
        {
            byte[] data = File.ReadAllBytes(Path.Combine(InvoiceFolder("inv1"), "inv1.xml"));
            // A fresh RSA key is enough, as the path lookup fails before it is used.
            Assert.Throws<NullReferenceException>(() => SignInvoiceXml.ExecSignData(data, "inv1", "/HDon/Missing", DateTime.Now, RSA.Create(), Cert));
        }
    }
}
