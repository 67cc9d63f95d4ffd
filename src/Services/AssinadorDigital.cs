/*
 * Signs XML elements in place with XML-DSig using an X.509 certificate's RSA private key. Every
 * element with the given tag name gets its own enveloped signature over the whole document,
 * referenced by the element's Id attribute with RSA-SHA1 and a SHA-1 digest. Each Signature
 * element is appended as the last child of the signed element's parent, and the full document is
 * returned as a string.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace SolreRio.Services
{
    public static class AssinadorDigital
    {
        public static string Assinar(string xmlString, string tagAssinar, X509Certificate2 certificado)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Whitespace is kept so the signed text matches the returned text byte for byte.
            xmlDoc.PreserveWhitespace = true;
            xmlDoc.LoadXml(xmlString);

            XmlNodeList elementos = xmlDoc.GetElementsByTagName(tagAssinar);
            if (elementos.Count == 0)
            {
                throw new Exception("Tag " + tagAssinar + " não encontrada para assinatura.");
            }
            
            // GetElementsByTagName returns a live list, so the matches are copied before appending
            // Signature nodes changes the document.
            List<XmlElement> elementosParaAssinar = new List<XmlElement>();
            foreach (XmlNode node in elementos)
            {
                if (node is XmlElement elem)
                {
                    elementosParaAssinar.Add(elem);
                }
            }

            foreach (XmlElement elementoAssinar in elementosParaAssinar)
            {
                string idAtributo = elementoAssinar.GetAttribute("Id");
                if (string.IsNullOrEmpty(idAtributo))
                {
                    throw new Exception("Atributo Id obrigatório para assinatura.");
                }

                // A new SignedXml is built for each element. Each signature is computed over the
                // document as it stands at that moment, including any Signature nodes already
                // appended.
                SignedXml signedXml = new SignedXml(xmlDoc)
                {
                    SigningKey = certificado.GetRSAPrivateKey(),
                    SignedInfo = { SignatureMethod = SignedXml.XmlDsigRSASHA1Url }
                };

                Reference reference = new Reference { Uri = "#" + idAtributo };
                // The enveloped transform drops any Signature inside the referenced element before
                // digesting, and C14N then canonicalizes what remains.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
                signedXml.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();

                XmlElement xmlDigitalSignature = signedXml.GetXml();
                XmlNode parentNode = elementoAssinar.ParentNode ?? throw new Exception("Nó pai não encontrado.");
                // GetXml builds the element in another document, so ImportNode copies it into
                // xmlDoc before it is appended.
                parentNode.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
            }

            return xmlDoc.OuterXml;
        }
    }
}
