/*
 * Finds and checks Brazilian CPF (11-digit) and CNPJ (14-digit) numbers in X.509 certificates.
 * ExtrairDocumento looks for extensions with the OIDs 2.16.76.1.3.1 and 2.16.76.1.3.3 to decide
 * which kind to prefer. It then searches the Subject's CN, its SERIALNUMBER, the raw bytes of
 * those extensions, and finally the whole Subject text. It returns the first candidate that passes
 * the check-digit test. The CPF and CNPJ wrappers and the type test only compare the length of
 * that result.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace SolreRio.Services
{
    public static class CertificadoHelper
    {
        /// <summary>
        /// Valida se o documento é um CPF válido.
        /// </summary>
        public static bool ValidarCpf(string? cpf)
        {
            // The input must be exactly 11 digit characters. Any non-digit makes int.Parse throw,
            // and every caller here passes digits only.
            if (string.IsNullOrEmpty(cpf) || cpf.Length != 11) return false;
            // Repeated-digit strings would pass the checksum otherwise. For 11111111111 the first
            // sum is 54, 54 % 11 = 10, giving check digit 1, and the second step also gives 1.
            if (new string(cpf[0], 11) == cpf) return false;

            int[] multiplicador1 = { 10, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] multiplicador2 = { 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 };
            string tempCpf = cpf.Substring(0, 9);
            int soma = 0;

            // Example 52998224725: the weighted sum of 529982247 is 295. 295 % 11 = 9, so the
            // first check digit is 11 − 9 = 2.
            for (int i = 0; i < 9; i++) soma += int.Parse(tempCpf[i].ToString()) * multiplicador1[i];
            int resto = soma % 11;
            // Remainders 0 and 1 both map to digit 0. Every other remainder maps to 11 − r, so the
            // digit is always a single character.
            if (resto < 2) resto = 0;
            else resto = 11 - resto;
            string digito = resto.ToString();
            tempCpf += digito;

            soma = 0;
            // The second pass weights the first check digit too. For 5299822472 the sum is 347,
            // 347 % 11 = 6, and the digit is 5, giving "25".
            for (int i = 0; i < 10; i++) soma += int.Parse(tempCpf[i].ToString()) * multiplicador2[i];
            resto = soma % 11;
            if (resto < 2) resto = 0;
            else resto = 11 - resto;
            digito += resto.ToString();

            // The length is already fixed at 11, so this compares only the last two characters
            // with the computed pair.
            return cpf.EndsWith(digito);
        }

        /// <summary>
        /// Valida se o documento é um CNPJ válido.
        /// </summary>
        public static bool ValidarCnpj(string? cnpj)
        {
            // Same length and all-digit rules as ValidarCpf, with 14 characters.
            if (string.IsNullOrEmpty(cnpj) || cnpj.Length != 14) return false;
            if (new string(cnpj[0], 14) == cnpj) return false;

            // Example 11222333000181: the first sum is 102, 102 % 11 = 3, giving digit 8. The
            // second sum is 120, 120 % 11 = 10, giving digit 1, so "81" matches.
            int[] multiplicador1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] multiplicador2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            string tempCnpj = cnpj.Substring(0, 12);
            int soma = 0;

            for (int i = 0; i < 12; i++) soma += int.Parse(tempCnpj[i].ToString()) * multiplicador1[i];
            int resto = soma % 11;
            if (resto < 2) resto = 0;
            else resto = 11 - resto;
            string digito = resto.ToString();
            tempCnpj += digito;

            soma = 0;
            for (int i = 0; i < 13; i++) soma += int.Parse(tempCnpj[i].ToString()) * multiplicador2[i];
            resto = soma % 11;
            if (resto < 2) resto = 0;
            else resto = 11 - resto;
            digito += resto.ToString();

            return cnpj.EndsWith(digito);
        }

        /// <summary>
        /// Verifica se o certificado é de pessoa física (CPF).
        /// </summary>
        public static bool EhCertificadoCpf(X509Certificate2? cert)
        {
            if (cert == null) return false;
            var doc = ExtrairDocumento(cert);
            // A certificate with no recognizable document, or one holding a CNPJ, returns false.
            return doc.Length == 11;
        }

        /// <summary>
        /// Extrai o CPF da Subject ou OIDs do certificado.
        /// </summary>
        public static string ExtrairCpf(X509Certificate2? cert)
        {
            if (cert == null) return string.Empty;
            var doc = ExtrairDocumento(cert);
            return doc.Length == 11 ? doc : string.Empty;
        }

        /// <summary>
        /// Extrai o CNPJ da Subject ou OIDs do certificado.
        /// </summary>
        public static string ExtrairCnpj(X509Certificate2? cert)
        {
            if (cert == null) return string.Empty;
            var doc = ExtrairDocumento(cert);
            return doc.Length == 14 ? doc : string.Empty;
        }

        /// <summary>
        /// Extrai o CPF ou CNPJ presente na Subject ou OIDs do certificado usando padrões ICP-Brasil.
        /// </summary>
        public static string ExtrairDocumento(X509Certificate2? cert)
        {
            if (cert == null) return string.Empty;

            try
            {
                // These flags only choose which document type is tried first. With neither flag,
                // each search below still accepts either type.
                bool isPerson = false;
                bool isCompany = false;
                
                try
                {
                    // If reading the extensions throws, both flags stay false and the search goes
                    // on using the Subject alone.
                    foreach (var ext in cert.Extensions)
                    {
                        if (ext.Oid?.Value == "2.16.76.1.3.1") isPerson = true;
                        else if (ext.Oid?.Value == "2.16.76.1.3.3") isCompany = true;
                    }
                }
                catch { }

                // 1. Procurar dentro da Subject (CN=Nome:CPF ou CN=Nome:CNPJ)
                string subject = cert.Subject ?? "";
                string cnValue = string.Empty;
                
                // Procurar CN=...
                var matchCn = Regex.Match(subject, @"(?:^|,\s*)CN=([^,]+)", RegexOptions.IgnoreCase);
                // The CN value runs up to the next comma, so a name that contains a comma is cut
                // short at that point.
                if (matchCn.Success)
                {
                    cnValue = matchCn.Groups[1].Value;
                    
                    // Primeiro: Tentar pegar o último campo após ':' (padrão ICP-Brasil)
                    var parts = cnValue.Split(':');
                    // Only the digits of the text after the last colon are used. For
                    // "NOME:11222333000181" this gives the 14-digit candidate, and a valid check
                    // returns it straight away.
                    if (parts.Length > 1)
                    {
                        var docPart = new string(parts[^1].Where(char.IsDigit).ToArray());
                        if (isPerson && docPart.Length == 11 && ValidarCpf(docPart)) return docPart;
                        if (isCompany && docPart.Length == 14 && ValidarCnpj(docPart)) return docPart;
                        
                        // Para ambiguidades ou certificados sem extensões
                        if (docPart.Length == 14 && ValidarCnpj(docPart)) return docPart;
                        if (docPart.Length == 11 && ValidarCpf(docPart)) return docPart;
                    }
                    
                    // Segundo: Extrair todos os números do valor do CN
                    var digitsInCn = Regex.Matches(cnValue, @"\d+");
                    // Each separate run of digits in the CN is tried in order. The first run that
                    // validates wins, with the flagged type taking priority within each run.
                    foreach (Match m in digitsInCn)
                    {
                        if (isPerson && m.Value.Length == 11 && ValidarCpf(m.Value)) return m.Value;
                        if (isCompany && m.Value.Length == 14 && ValidarCnpj(m.Value)) return m.Value;
                        if (m.Value.Length == 14 && ValidarCnpj(m.Value)) return m.Value;
                        if (m.Value.Length == 11 && ValidarCpf(m.Value)) return m.Value;
                    }
                }

                // Tentar SERIALNUMBER=
                var matchSerial = Regex.Match(subject, @"(?:^|,\s*)SERIALNUMBER=([^,]+)", RegexOptions.IgnoreCase);
                if (matchSerial.Success)
                {
                    // Digits are gathered from the whole SERIALNUMBER value, so punctuation or
                    // letter prefixes in it are ignored.
                    var docPart = new string(matchSerial.Groups[1].Value.Where(char.IsDigit).ToArray());
                    if (isPerson && docPart.Length == 11 && ValidarCpf(docPart)) return docPart;
                    if (isCompany && docPart.Length == 14 && ValidarCnpj(docPart)) return docPart;
                    if (docPart.Length == 14 && ValidarCnpj(docPart)) return docPart;
                    if (docPart.Length == 11 && ValidarCpf(docPart)) return docPart;
                }

                // 2. Procurar dentro das extensões OIDs do certificado
                // 2.16.76.1.3.1: Pessoa Física (CPF)
                if (isPerson)
                {
                    foreach (var ext in cert.Extensions)
                    {
                        if (ext.Oid?.Value == "2.16.76.1.3.1")
                        {
                            // Only the bytes 48–57, the ASCII digit codes, are kept. All other
                            // encoding bytes of the extension are dropped before searching.
                            var bytes = ext.RawData;
                            var sb = new System.Text.StringBuilder();
                            foreach (var b in bytes)
                            {
                                if (b >= 48 && b <= 57) sb.Append((char)b);
                            }
                            var decStr = sb.ToString();
                            // Every 11-character window is tried, from left to right. A digit
                            // string of length 20 gives windows starting at 0 to 9. Fewer than 11
                            // digits means no window is tried.
                            for (int i = 0; i <= decStr.Length - 11; i++)
                            {
                                var sub = decStr.Substring(i, 11);
                                if (ValidarCpf(sub)) return sub;
                            }
                        }
                    }
                }

                // 2.16.76.1.3.3: Pessoa Jurídica (CNPJ)
                if (isCompany)
                {
                    foreach (var ext in cert.Extensions)
                    {
                        if (ext.Oid?.Value == "2.16.76.1.3.3")
                        {
                            var bytes = ext.RawData;
                            var sb = new System.Text.StringBuilder();
                            foreach (var b in bytes)
                            {
                                if (b >= 48 && b <= 57) sb.Append((char)b);
                            }
                            var decStr = sb.ToString();
                            // Same window scan as above, with a width of 14 for CNPJ.
                            for (int i = 0; i <= decStr.Length - 14; i++)
                            {
                                var sub = decStr.Substring(i, 14);
                                if (ValidarCnpj(sub)) return sub;
                            }
                        }
                    }
                }

                // Se for Pessoa Física (1.3.1), procurar o CPF por regex matching 11 dígitos na Subject
                if (isPerson)
                {
                    // Regex matches do not overlap, so a longer digit run yields only 11-digit
                    // slices taken from its start.
                    foreach (Match m in Regex.Matches(subject, @"\d{11}"))
                    {
                        if (ValidarCpf(m.Value)) return m.Value;
                    }
                }
                // Se for Pessoa Jurídica (1.3.3), procurar o CNPJ por regex matching 14 dígitos na Subject
                else if (isCompany)
                {
                    foreach (Match m in Regex.Matches(subject, @"\d{14}"))
                    {
                        if (ValidarCnpj(m.Value)) return m.Value;
                    }
                }
                // Fallback: procurar o primeiro CNPJ e depois CPF em geral na Subject
                else
                {
                    // With neither OID present, a valid CNPJ anywhere in the Subject is preferred
                    // over a CPF.
                    foreach (Match m in Regex.Matches(subject, @"\d{14}"))
                    {
                        if (ValidarCnpj(m.Value)) return m.Value;
                    }
                    foreach (Match m in Regex.Matches(subject, @"\d{11}"))
                    {
                        if (ValidarCpf(m.Value)) return m.Value;
                    }
                }
            }
            catch
            {
                // Ignora extração em caso de erro de parse do certificado
            }

            // Reached when no candidate validates or certificate parsing threw. Callers treat the
            // empty string as "not found".
            return string.Empty;
        }
    }
}
