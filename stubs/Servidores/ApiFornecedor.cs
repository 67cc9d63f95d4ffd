// Stands in for the vendor's own API (the sign-in service at the app's ApiBaseUrl: user login,
// accounting-office login and the office's company list). It is a stand-in used by the tests and
// for trying the app by hand; accounts come from {dados}/usuarios.json, re-read on every request.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Servidores
{
    internal static class ApiFornecedor
    {
        private sealed class Arquivo
        {
            public List<Usuario> Usuarios { get; set; } = new();
            public List<Escritorio> Escritorios { get; set; } = new();
        }

        private sealed class Usuario
        {
            public string Cnpj { get; set; } = "";
            public string Senha { get; set; } = "";
            public string RazaoSocial { get; set; } = "";
            public bool AcessoNfe { get; set; }
            public bool AcessoCustom { get; set; }
        }

        private sealed class Escritorio
        {
            public string Cnpj { get; set; } = "";
            public string Senha { get; set; } = "";
            public string Nome { get; set; } = "";
            public List<Empresa> Empresas { get; set; } = new();
        }

        private sealed class Empresa
        {
            public string Cnpj { get; set; } = "";
            public string RazaoSocial { get; set; } = "";
            public bool AcessoNfe { get; set; }
            public bool AcessoCustom { get; set; }
            public bool AcessoFiscal { get; set; }
            public bool Ativo { get; set; }
            public string SituacaoUsuario { get; set; } = "";
        }

        private sealed class Login
        {
            public string? Cnpj { get; set; }
            public string? Password { get; set; }
        }

        // Web defaults: camelCase and case-insensitive property names.
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public static void Mapear(WebApplication app, string dados)
        {
            var tokens = new ConcurrentDictionary<string, string>(); // token -> office CNPJ (digits)
            string arquivo = Path.Combine(dados, "usuarios.json");
            IResult Negado(string msg) => Results.Json(new { message = msg }, statusCode: StatusCodes.Status401Unauthorized);

            app.MapPost("/api/auth/login", async (HttpRequest req) =>
            {
                Login? login = await LerLogin(req);
                Usuario? u = Ler(arquivo).Usuarios.FirstOrDefault(x => Confere(x.Cnpj, x.Senha, login));
                return u == null ? Negado("Usuário ou senha inválidos.")
                    : Results.Json(new { success = true, data = new { razaoSocial = u.RazaoSocial, acessoNfe = u.AcessoNfe, acessoCustom = u.AcessoCustom } });
            });

            app.MapPost("/api/auth/loginEscritorio", async (HttpRequest req) =>
            {
                Login? login = await LerLogin(req);
                Escritorio? e = Ler(arquivo).Escritorios.FirstOrDefault(x => Confere(x.Cnpj, x.Senha, login));
                if (e == null) return Negado("Escritório ou senha inválidos.");
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                tokens[token] = Dados.SoDigitos(e.Cnpj);
                return Results.Json(new { success = true, data = new { token, user = new { name = e.Nome, cnpj = e.Cnpj } } });
            });

            app.MapGet("/api/escritorio/{cnpj}/empresas", (string cnpj, HttpRequest req) =>
            {
                string cab = req.Headers.Authorization.ToString();
                string token = cab.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? cab.Substring(7).Trim() : "";
                string alvo = Dados.SoDigitos(cnpj);
                if (token == "" || !tokens.TryGetValue(token, out string? dono) || dono != alvo)
                    return Negado("Token ausente, inválido ou de outro escritório.");
                Escritorio? e = Ler(arquivo).Escritorios.FirstOrDefault(x => Dados.SoDigitos(x.Cnpj) == alvo);
                if (e == null) return Negado("Escritório não encontrado.");
                return Results.Json(new { success = true, data = e.Empresas });
            });
        }

        private static bool Confere(string cnpj, string senha, Login? login) =>
            login != null && Dados.SoDigitos(cnpj) != "" && Dados.SoDigitos(cnpj) == Dados.SoDigitos(login.Cnpj) && senha == login.Password;

        private static async System.Threading.Tasks.Task<Login?> LerLogin(HttpRequest req)
        {
            try { return await JsonSerializer.DeserializeAsync<Login>(req.Body, Json); }
            catch (JsonException) { return null; }
        }

        private static Arquivo Ler(string arquivo) =>
            File.Exists(arquivo) ? JsonSerializer.Deserialize<Arquivo>(File.ReadAllText(arquivo), Json) ?? new Arquivo() : new Arquivo();
    }
}
