/*
 * Builds an enveloped XML digital signature over the element whose Id is "_" plus signDataId, and
 * adds a signed Object that carries a SigningTime property. It embeds the certificate and its
 * subject in KeyInfo. The Signature element is appended under the node that the signPathNode XPath
 * selects. The result is the document re-serialized as UTF-8 with the XML declaration removed.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace LoadCertStoreLib {
  public class SignInvoiceXml {
    /// <summary>
    /// Any failure is thrown on to the caller with its own message.
    /// </summary>
    public static byte[] ExecSignData(byte[] data, String signDataId, String signPathNode,
        DateTime signedDateTime, RSA Key, X509Certificate MSCert) {
      XmlDocument doc = new XmlDocument();
      // With whitespace not preserved, the signed output is the reformatted document, not the
      // original bytes.
      doc.PreserveWhitespace = false;
      // With a null resolver, external DTDs and entities are not fetched during Load.
      doc.XmlResolver = null;
      using (MemoryStream memStream = new MemoryStream(data)) {
        doc.Load(memStream);
      }
      //Signer
      XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
      SignedXml signedXml = new SignedXml(doc);
      signedXml.SigningKey = Key;
      signedXml.Signature.Id = "SignatureId";
      Reference reference = new Reference();
      // For signDataId "INV01", this resolves to the element whose Id attribute is "_INV01".
      reference.Uri = "#_" + signDataId;
      // Leaves the Signature element out of the digest, which is required because the signature is
      // later placed inside the signed document.
      XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
      reference.AddTransform(env);
      signedXml.AddReference(reference);

      KeyInfo keyInfo = new KeyInfo();
      KeyInfoX509Data keyInfoData = new KeyInfoX509Data(MSCert);
      keyInfoData.AddSubjectName(MSCert.Subject);
      keyInfo.AddClause(keyInfoData);
      signedXml.KeyInfo = keyInfo;

      XmlElement signatureProperties = doc.CreateElement("SignatureProperties", "");

      DataObject dataObject = new DataObject();
      dataObject.Id = "SigningTimeId";
      dataObject.Data = signatureProperties.SelectNodes(".");
      signedXml.AddObject(dataObject);

      // Reference the signing time object
      Reference signingTimeReference = new Reference();
      // A second reference points at the Object by its Id, so the signing-time content is covered
      // by the signature too.
      signingTimeReference.Uri = "#SigningTimeId";

      signedXml.AddReference(signingTimeReference);


      XmlElement signingPropertyNode = doc.CreateElement("SignatureProperty");
      signingPropertyNode.SetAttribute("Id", "SignatureProperty");
      signingPropertyNode.SetAttribute("Target", "#" + signedXml.Signature.Id);
      signatureProperties.AppendChild(signingPropertyNode);

      XmlElement signingTimeNode = doc.CreateElement("SigningTime");
      // The "s" format writes the sortable form yyyy-MM-ddTHH:mm:ss with no time-zone offset.
      signingTimeNode.InnerText = String.Format("{0:s}", signedDateTime);
      signingPropertyNode.AppendChild(signingTimeNode);

      // Must come after both references, KeyInfo and the Object are added, because all of them are
      // digested or signed here.
      signedXml.ComputeSignature();
      XmlElement signatureElement = signedXml.GetXml();
      // The namespace manager has no prefixes added, so the path must use names that resolve
      // without them and must select an existing node.
      XmlNode signedParentNode = doc.SelectSingleNode(signPathNode, nsMgr);
      signedParentNode.AppendChild(doc.ImportNode(signatureElement, true));

      //remove xml declaration
      if (doc.FirstChild is XmlDeclaration) {
        doc.RemoveChild(doc.FirstChild);
      }

      String wholeTextInvoice = doc.OuterXml;
      return Encoding.UTF8.GetBytes(wholeTextInvoice);
    }
  }


}
