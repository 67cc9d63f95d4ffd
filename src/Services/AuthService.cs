/*
 * Calls the login and office-company endpoints of an HTTP API whose base URL comes from AppConfig.
 * Each operation has two forms. The "Detalhado" form returns a tagged string with the raw body.
 * The other form deserializes JSON, first as an ApiResponse envelope and then as the bare type.
 * Both forms catch exceptions instead of throwing. Every call goes through one HttpClient per
 * instance. The company queries set a Bearer token on that client's default headers, so the token
 * stays in place for later requests from the same instance.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using SolreRio.Models;

namespace SolreRio.Services
{
    public class AuthService
    {
        /// <summary>
        /// Created once per AuthService with a fixed BaseAddress. Its DefaultRequestHeaders are
        /// shared by every later call.
        /// </summary>
        private readonly HttpClient _httpClient;

        public AuthService()
        {
            // Config is loaded only when no base URL is set yet. If it is still empty after
            // loading, the hard-coded fallback address is used.
            if (string.IsNullOrEmpty(AppConfig.Instance.ApiBaseUrl))
            {
                AppConfig.Load();
            }
            string apiUrl = !string.IsNullOrEmpty(AppConfig.Instance.ApiBaseUrl) ? AppConfig.Instance.ApiBaseUrl : "https://app.nfe-portal.example";
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(apiUrl)
            };
        }

        /// <summary>
        /// The result is "OK:" plus the body on a 2xx status, "Erro (status): body" otherwise, or
        /// "Exceção: message" if the request or read throws. Callers tell the cases apart by
        /// prefix.
        /// </summary>
        public async Task<string> LoginUsuarioDetalhadoAsync(string cnpj, string senha)
        {
            try
            {
                var request = new LoginRequest { Cnpj = cnpj, Password = senha };
                var resposta = await _httpClient.PostAsJsonAsync("/api/auth/login", request);
                var conteudo = await resposta.Content.ReadAsStringAsync();
                
                if (resposta.IsSuccessStatusCode)
                {
                    return "OK:" + conteudo;
                }
                return $"Erro ({resposta.StatusCode}): {conteudo}";
            }
            catch (Exception ex)
            {
                return "Exceção: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns the envelope's Data when Success is true. Otherwise it reads the same buffered
        /// body again as a bare LoginResponse. A non-2xx status or any exception gives null. Here a
        /// failed envelope parse goes straight to the outer catch, so the bare-type read is
        /// skipped.
        /// </summary>
        public async Task<LoginResponse?> LoginUsuarioAsync(string cnpj, string senha)
        {
            try
            {
                var request = new LoginRequest { Cnpj = cnpj, Password = senha };
                var resposta = await _httpClient.PostAsJsonAsync("/api/auth/login", request);
                if (resposta.IsSuccessStatusCode)
                {
                    var apiResponse = await resposta.Content.ReadFromJsonAsync<ApiResponse<LoginResponse>>();
                    if (apiResponse != null && apiResponse.Success)
                    {
                        return apiResponse.Data;
                    }
                    
                    try
                    {
                        return await resposta.Content.ReadFromJsonAsync<LoginResponse>();
                    }
                    catch { }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same result format as LoginUsuarioDetalhadoAsync, but posted to the office login route.
        /// </summary>
        public async Task<string> LoginEscritorioDetalhadoAsync(string cnpj, string senha)
        {
            try
            {
                var request = new LoginRequest { Cnpj = cnpj, Password = senha };
                var resposta = await _httpClient.PostAsJsonAsync("/api/auth/loginEscritorio", request);
                var conteudo = await resposta.Content.ReadAsStringAsync();
                
                if (resposta.IsSuccessStatusCode)
                {
                    return "OK:" + conteudo;
                }
                return $"Erro ({resposta.StatusCode}): {conteudo}";
            }
            catch (Exception ex)
            {
                return "Exceção: " + ex.Message;
            }
        }

        /// <summary>
        /// Unlike LoginUsuarioAsync, a JSON error in the envelope parse is swallowed, so the bare
        /// LoginResponse read still runs.
        /// </summary>
        public async Task<LoginResponse?> LoginEscritorioAsync(string cnpj, string senha)
        {
            try
            {
                var request = new LoginRequest { Cnpj = cnpj, Password = senha };
                var resposta = await _httpClient.PostAsJsonAsync("/api/auth/loginEscritorio", request);
                if (resposta.IsSuccessStatusCode)
                {
                    try
                    {
                        var apiResponse = await resposta.Content.ReadFromJsonAsync<ApiResponse<LoginResponse>>();
                        if (apiResponse != null && apiResponse.Success)
                        {
                            return apiResponse.Data;
                        }
                    }
                    catch { }
                    
                    try
                    {
                        return await resposta.Content.ReadFromJsonAsync<LoginResponse>();
                    }
                    catch { }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public async Task<string> ObterEmpresasEscritorioDetalhadoAsync(string cnpjResponsavel, string token)
        {
            try
            {
                // The token is set on the shared client, not on this one request. It therefore
                // stays on every later request from this instance until replaced.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var resposta = await _httpClient.GetAsync($"/api/escritorio/{cnpjResponsavel}/empresas");
                var conteudo = await resposta.Content.ReadAsStringAsync();
                
                if (resposta.IsSuccessStatusCode)
                {
                    return "OK:" + conteudo;
                }
                return $"Erro ({resposta.StatusCode}): {conteudo}";
            }
            catch (Exception ex)
            {
                return "Exceção: " + ex.Message;
            }
        }

        /// <summary>
        /// Never returns null. A non-2xx status, an exception, or a null body gives an empty list.
        /// An envelope with Success false or null Data falls through to reading the body as a plain
        /// JSON array.
        /// </summary>
        public async Task<List<EscritorioEmpresaDto>> ObterEmpresasEscritorioAsync(string cnpjResponsavel, string token)
        {
            try
            {
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var resposta = await _httpClient.GetAsync($"/api/escritorio/{cnpjResponsavel}/empresas");
                if (resposta.IsSuccessStatusCode)
                {
                    try
                    {
                        var apiResponse = await resposta.Content.ReadFromJsonAsync<ApiResponse<List<EscritorioEmpresaDto>>>();
                        if (apiResponse != null && apiResponse.Success && apiResponse.Data != null)
                        {
                            return apiResponse.Data;
                        }
                    }
                    catch { }
                    
                    // An exception in this second read is caught by the outer handler, which also
                    // returns an empty list.
                    return await resposta.Content.ReadFromJsonAsync<List<EscritorioEmpresaDto>>() ?? new List<EscritorioEmpresaDto>();
                }
                return new List<EscritorioEmpresaDto>();
            }
            catch (Exception)
            {
                return new List<EscritorioEmpresaDto>();
            }
        }
    }
}
