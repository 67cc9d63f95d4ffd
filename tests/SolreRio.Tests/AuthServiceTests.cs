using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using SolreRio.Models;
using SolreRio.Services;
using Xunit;

namespace SolreRio.Tests
{
    public class AuthServiceTests
    {
        private const string Usuarios = @"{
  ""usuarios"": [ { ""cnpj"": ""11222333000181"", ""senha"": ""segredo"", ""razaoSocial"": ""EMPRESA USUARIO LTDA"", ""acessoNfe"": true, ""acessoCustom"": true } ],
  ""escritorios"": [ { ""cnpj"": ""88999000000198"", ""senha"": ""contabil"", ""nome"": ""Escritório Contábil"",
      ""empresas"": [ { ""cnpj"": ""99000111000165"", ""razaoSocial"": ""CLIENTE UM LTDA"", ""acessoNfe"": true, ""acessoCustom"": true, ""acessoFiscal"": true, ""ativo"": true, ""situacaoUsuario"": ""1"" },
                      { ""cnpj"": ""10111213000144"", ""razaoSocial"": ""CLIENTE DOIS LTDA"", ""acessoNfe"": false, ""acessoCustom"": false, ""acessoFiscal"": false, ""ativo"": false, ""situacaoUsuario"": ""2"" } ] } ]
}";

        [Fact]
        public async Task LoginDeUsuarioDevolveOsDadosQueATelaDeLoginLe()
        {
            await using var servidor = await ServidorDeTeste.IniciarAsync();
            File.WriteAllText(Path.Combine(servidor.Pasta, "usuarios.json"), Usuarios);

            string resultado = await new AuthService().LoginUsuarioDetalhadoAsync("11222333000181", "segredo");

            Assert.StartsWith("OK:", resultado);
            // Lido como AppLoginWindow lê: sem diferenciar maiúsculas.
            var resposta = JsonSerializer.Deserialize<ApiResponse<UsuarioLoginData>>(resultado.Substring(3), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            Assert.True(resposta!.Success);
            Assert.Equal("EMPRESA USUARIO LTDA", resposta.Data!.RazaoSocial);
            Assert.True(resposta.Data.AcessoCustom);
        }

        [Fact]
        public async Task SenhaErradaDevolveOErroComAMensagemQueTratarErroLoginLe()
        {
            await using var servidor = await ServidorDeTeste.IniciarAsync();
            File.WriteAllText(Path.Combine(servidor.Pasta, "usuarios.json"), Usuarios);

            string resultado = await new AuthService().LoginUsuarioDetalhadoAsync("11222333000181", "errada");

            Assert.StartsWith("Erro (Unauthorized): ", resultado);
            using var erro = JsonDocument.Parse(resultado.Substring(resultado.IndexOf("): ") + 3));
            Assert.False(string.IsNullOrEmpty(erro.RootElement.GetProperty("message").GetString()));
        }

        [Fact]
        public async Task LoginDeEscritorioDaUmTokenQueListaSuasEmpresas()
        {
            await using var servidor = await ServidorDeTeste.IniciarAsync();
            File.WriteAllText(Path.Combine(servidor.Pasta, "usuarios.json"), Usuarios);
            var auth = new AuthService();

            string login = await auth.LoginEscritorioDetalhadoAsync("88999000000198", "contabil");
            Assert.StartsWith("OK:", login);
            // O login e a lista de empresas do escritório são lidos sem opções, como na tela de login.
            var resposta = JsonSerializer.Deserialize<ApiResponse<LoginResponse>>(login.Substring(3))!;
            Assert.True(resposta.Success);
            string token = resposta.Data!.GetToken();
            Assert.False(string.IsNullOrEmpty(token));
            Assert.Equal("Escritório Contábil", resposta.Data.User!.Name);

            string empresas = await auth.ObterEmpresasEscritorioDetalhadoAsync("88999000000198", token);
            Assert.StartsWith("OK:", empresas);
            var lista = JsonSerializer.Deserialize<ApiResponse<List<EscritorioEmpresaDto>>>(empresas.Substring(3))!.Data!;
            Assert.Equal(new[] { "99000111000165", "10111213000144" }, lista.ConvertAll(e => e.Cnpj));
            Assert.True(lista[0].AcessoCustom && lista[0].AcessoFiscal && lista[0].Ativo);
            Assert.Equal("CLIENTE DOIS LTDA", lista[1].RazaoSocial);

            Assert.StartsWith("Erro (Unauthorized)", await new AuthService().ObterEmpresasEscritorioDetalhadoAsync("88999000000198", "token-invalido"));
        }
    }
}
