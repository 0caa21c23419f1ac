/*
 * Reads certificates from the "my" X509 store, listing each one's serial number, names and
 * validity dates as string dictionaries, and signs every .xml file in a folder with the private
 * key of the certificate whose serial number matches. getCerts stores the size of its list in a
 * static counter that CountCerts returns, so CountCerts gives 0 until getCerts has run.
 * ExecuteSignXml reports its outcome in a dictionary ("success" Y or N, plus "errors" on failure)
 * rather than throwing. It reads each file with ReadFile and hands the bytes to
 * SignInvoiceXml.ExecSignData.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Globalization;
namespace LoadCertStoreLib
{
    public class CertStore
    {
        /// <summary>
        /// Shared by all callers and written only by getCerts, so it holds the count from the most
        /// recent call.
        /// </summary>
        private static int totalCerts = 0;
        /// <summary>
        /// Calls getCerts and discards the list, always returning exit code 0.
        /// </summary>
        static int Main(String[] args)
        {
            CertStore.getCerts();

            return 0;
        }
        //GetCerts
        public static List<Dictionary<string, string>> getCerts()
        {
            X509Store store = new X509Store("my");
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certificates = store.Certificates;
            List<Dictionary<string, string>> collection = new List<Dictionary<string, string>>();
            // A certificate whose fields throw while being read is skipped, so the list holds one
            // entry per certificate that was read completely.
            foreach (X509Certificate2 item in certificates)
            {
                try
                {
                    Dictionary<string, string> container = new Dictionary<string, string>();
                    string serialNumber = item.SerialNumber;
                    string issuer = item.IssuerName.Name;
                    string subject = item.SubjectName.Name;
                    // The invariant culture and the fixed 24-hour pattern keep the text the same
                    // on any machine locale.
                    string effDate = item.NotBefore.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    string expDate = item.NotAfter.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    container.Add("serialNumber", serialNumber);
                    container.Add("issuerName", issuer);
                    container.Add("subjectName", subject);
                    // "uid" carries the same subject name as "subjectName".
                    container.Add("uid", subject);
                    container.Add("effectiveDate", effDate);
                    container.Add("expireDate", expDate);
                    collection.Add(container);

                }
                catch (Exception)
                {
                }
            }
            store.Close();
            totalCerts = collection.Count;
            return collection;
        }

      public static Dictionary<string, string> ExecuteSignXml(string folder, string signingNodePath,
            string signedTimeFormat, string certSn)
        {

            // Starts as "Y" and is switched to "N" only in the catch block.
            Dictionary<string, string> collection = new Dictionary<string, string>();
            collection.Add("success", "Y");
            X509Store store = new X509Store("my");
            store.Open(OpenFlags.ReadOnly);
            try
            {
              // Both serial numbers are upper-cased, so hex digits match in either case; a null
              // certSn throws here and is reported as an error.
              certSn = certSn.ToUpper();
              X509Certificate2Collection certificates = store.Certificates;
              //TIM CERT CO SERIALNUMBER = CO CERT SERIAL NUMBER
              RSACryptoServiceProvider key = null;
              X509Certificate2 cert = null;

              // The loop does not stop at a match, so if several certificates share the serial,
              // the last one wins; a match with no private key leaves key null and leads to the
              // not-found error.
              foreach (X509Certificate2 mscert in certificates)
              {
                string serialNumber = mscert.SerialNumber;
                if ((serialNumber != null) && serialNumber.ToUpper().Equals(certSn))
                {
                  key = (RSACryptoServiceProvider)mscert.PrivateKey;
                  cert = mscert;
                }
              }

              if (key == null)
              {
                throw new Exception(String.Format("Không tìm thấy CTS có certSN={0}", certSn));
              }

              // Parsed before any file is touched, so a time that does not match "yyyy-MM-dd
              // HH:mm:ss" exactly fails the whole call with no output written.
              DateTime signingDate = DateTime.ParseExact(signedTimeFormat, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);


              DirectoryInfo di = new DirectoryInfo(folder);
              // Only files directly in the folder are signed, not those in subfolders.
              FileInfo[] filesArray = di.GetFiles("*.xml");
              string signedFolder = Path.Combine(folder, "signed");
              if (!Directory.Exists(signedFolder))
              {
                Directory.CreateDirectory(signedFolder);
              }
              foreach (FileInfo file in filesArray)
              {
                // The name without extension is both the reference id and the output name:
                // "INV01.xml" is signed against "#_INV01" and written to signed/INV01.xml,
                // replacing any earlier file.
                string uri = Path.GetFileNameWithoutExtension(file.Name);
                using (FileStream inputStream = file.OpenRead())
                {
                  byte[] dataXml = CertStore.ReadFile(inputStream);

                  byte[] signedData = SignInvoiceXml.ExecSignData(dataXml, uri, signingNodePath, signingDate, key, cert);
                  string filePath = Path.Combine(signedFolder, String.Format("{0}.xml", uri));
                  File.WriteAllBytes(filePath, signedData);
                }
              }


            }
            catch (Exception e)
            {
              // Files signed before the failure stay in the signed folder.
              collection["success"] = "N";

              collection.Add("errors", e.Message);
            }
            finally
            {
              // Runs on both the success and the failure path.
              store.Close();
            }
            return collection;

        }

    public static byte[] ReadFile(Stream input)
    {
      // Copies in 16 KB chunks until Read returns 0, so the stream's length need not be known in
      // advance.
      byte[] buffer = new byte[16 * 1024];
      using (MemoryStream ms = new MemoryStream())
      {
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
          ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
      }
    }

        public static int CountCerts()
        {
            return totalCerts;
        }
        public static String test()
        {
            return "hello";
        }

    }



}
