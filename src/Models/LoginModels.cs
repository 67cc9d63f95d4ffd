using System.Text.Json.Serialization;

namespace SolreRio.Models
{
    /// <summary>
    /// Corpo enviado aos logins de usuário e de escritório.
    /// </summary>
    public class LoginRequest
    {
        [JsonPropertyName("cnpj")]
        public string Cnpj { get; set; } = string.Empty;

        [JsonPropertyName("password")]
        public string Password { get; set; } = string.Empty;
    }

    /// <summary>
    /// Envelope das respostas da API (o backend escreve JSON em camelCase).
    /// </summary>
    public class ApiResponse<T>
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("data")]
        public T? Data { get; set; }
    }

    public class UserDto
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("cnpj")]
        public string Cnpj { get; set; } = string.Empty;
    }

    public class LoginResponse
    {
        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        [JsonPropertyName("user")]
        public UserDto? User { get; set; }

        public string GetToken()
        {
            return Token ?? string.Empty;
        }
    }

    /// <summary>
    /// Dados do login de usuário (lidos sem diferenciar maiúsculas).
    /// </summary>
    public class UsuarioLoginData
    {
        [JsonPropertyName("razaoSocial")]
        public string RazaoSocial { get; set; } = string.Empty;

        [JsonPropertyName("acessoNfe")]
        public bool AcessoNfe { get; set; }

        [JsonPropertyName("acessoCustom")]
        public bool AcessoCustom { get; set; }
    }

    /// <summary>
    /// Empresa vinculada ao escritório; também representa a empresa ativa da sessão.
    /// </summary>
    public class EscritorioEmpresaDto
    {
        [JsonPropertyName("cnpj")]
        public string Cnpj { get; set; } = string.Empty;

        [JsonPropertyName("razaoSocial")]
        public string RazaoSocial { get; set; } = string.Empty;

        [JsonPropertyName("acessoNfe")]
        public bool AcessoNfe { get; set; }

        [JsonPropertyName("acessoCustom")]
        public bool AcessoCustom { get; set; }

        [JsonPropertyName("acessoFiscal")]
        public bool AcessoFiscal { get; set; }

        [JsonPropertyName("ativo")]
        public bool Ativo { get; set; }

        [JsonPropertyName("situacaoUsuario")]
        public string SituacaoUsuario { get; set; } = string.Empty;
    }
}
