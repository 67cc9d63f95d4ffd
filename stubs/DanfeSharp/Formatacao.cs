// Stand-in for the DanfeSharp library, written from its caller in this project.
using System;
using System.Globalization;
using System.Linq;

namespace DanfeSharp
{
    /// <summary>
    /// Brazilian display formats, fixed to pt-BR whatever the current culture is. Separators are
    /// set by hand so the result is the same with or without ICU culture data.
    /// </summary>
    internal static class Formatacao
    {
        private static readonly NumberFormatInfo Numeros = CriarNumeros();

        private static NumberFormatInfo CriarNumeros()
        {
            var formato = (NumberFormatInfo)new CultureInfo("pt-BR").NumberFormat.Clone();
            formato.NumberDecimalSeparator = ",";
            formato.NumberGroupSeparator = ".";
            formato.NegativeSign = "-";
            return formato;
        }

        /// <summary>1234.56 → "R$ 1.234,56".</summary>
        internal static string Moeda(decimal valor) => "R$ " + valor.ToString("#,##0.00", Numeros);

        /// <summary>Quantity with up to four decimals: 2 → "2,00", 1.5 → "1,50", 0.125 → "0,125".</summary>
        internal static string Quantidade(decimal valor) => valor.ToString("#,##0.00##", Numeros);

        /// <summary>Unit price with two to four decimals.</summary>
        internal static string ValorUnitario(decimal valor) => "R$ " + valor.ToString("#,##0.00##", Numeros);

        /// <summary>14 digits as 00.000.000/0000-00, 11 digits as 000.000.000-00, anything else as given.</summary>
        internal static string CnpjCpf(string valor)
        {
            var d = Digitos(valor);
            if (d.Length == 14) return $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}";
            if (d.Length == 11) return $"{d[..3]}.{d[3..6]}.{d[6..9]}-{d[9..]}";
            return valor;
        }

        /// <summary>8 digits as 00000-000, anything else as given.</summary>
        internal static string Cep(string valor)
        {
            var d = Digitos(valor);
            return d.Length == 8 ? $"{d[..5]}-{d[5..]}" : valor;
        }

        /// <summary>The key in blocks of four characters separated by spaces.</summary>
        internal static string Chave(string chave)
            => string.Join(" ", Enumerable.Range(0, (chave.Length + 3) / 4)
                .Select(i => chave.Substring(i * 4, Math.Min(4, chave.Length - i * 4))));

        /// <summary>The date and time as written in the XML (its own offset, not converted).</summary>
        internal static string DataHora(DateTimeOffset? data)
            => data?.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) ?? "---";

        internal static string OuTraco(string valor) => string.IsNullOrWhiteSpace(valor) ? "---" : valor;

        private static string Digitos(string valor) => new string((valor ?? "").Where(char.IsDigit).ToArray());
    }
}
