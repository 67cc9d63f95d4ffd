/*
 * Downloads fiscal documents in the background for the active company, or for every client of an
 * accounting office, and records them locally. NF-e come from the SEFAZ NFeDistribuicaoDFe SOAP
 * service and NFS-e from the national ADN REST API, each through a client certificate picked from
 * the Windows store. StartMonitor launches an hourly loop, and a manual call can also start a run;
 * every run goes through ExecutarSincronizacaoSilenciosaAsync, which lets only one run go at a
 * time and then chooses the office or single-company path. Those paths call the Processar*
 * methods, which page through documents by NSU, write each XML under the application folder and
 * pass the parsed fields to DatabaseService. The NSU cursors and last-success times are stored per
 * CNPJ, so each run resumes where the previous one stopped. ManifestarNfeAsync separately sends a
 * signed recipient-manifestation event for one note.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Authentication;
using SolreRio.Models;

namespace SolreRio.Services
{
    /// <summary>
    /// Process-wide singleton, reached only through Instance because the constructor is private, so
    /// the timer loop and manual requests share one semaphore, one set of flags and one set of
    /// event subscribers.
    /// </summary>
    public class NfeMonitorService
    {
        /// <summary>
        /// Created once when the class is first used; every caller gets this same object.
        /// </summary>
        public static NfeMonitorService Instance { get; } = new NfeMonitorService();

        /// <summary>
        /// Source for the running background loop only. It is replaced on each StartMonitor and
        /// disposed and cleared on StopMonitor; manual syncs never use it.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Guards StartMonitor and StopMonitor against double calls; it says nothing about whether
        /// a sync is in progress.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// True from the moment a run takes the semaphore until its finally block, including runs
        /// that skip early because nobody is logged in.
        /// </summary>
        private bool _isSyncing = false;
        /// <summary>
        /// Static, so every append to the daily log file is serialized across all threads in the
        /// process.
        /// </summary>
        private static readonly object _logLock = new object();

        public bool IsRunning => _isRunning;
        public bool IsSyncing => _isSyncing;

        /// <summary>
        /// Receives each message already prefixed with its timestamp. When a run comes from the
        /// background loop, handlers run on a thread-pool thread.
        /// </summary>
        public event Action<string>? OnLogMessage;
        /// <summary>
        /// For office runs the first argument is the literal "Escritorio" rather than a CNPJ.
        /// </summary>
        public event Action<string, string>? OnSincronizacaoSucesso; // cnpj, message
        /// <summary>
        /// Raised with true when a run takes the semaphore and with false in its finally, so each
        /// true is followed by exactly one false.
        /// </summary>
        public event Action<bool>? OnSyncStateChanged;

        /// <summary>
        /// Single slot shared by timer runs and manual runs. It is taken with a zero timeout, so a
        /// second request is dropped rather than queued.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);

        private NfeMonitorService() { }

        /// <summary>
        /// Starts the hourly loop on the thread pool and returns at once. The first sync begins
        /// immediately inside the loop, not here.
        /// </summary>
        public void StartMonitor()
        {
            // A second call while running would otherwise overwrite _cts and leave the first loop
            // with a source that can no longer be cancelled.
            if (_isRunning) return;
            _isRunning = true;
            _cts = new CancellationTokenSource();
            
            Log("Monitor de notas em segundo plano inicializado.");

            // Fire-and-forget. Exceptions inside the loop are only logged, so the caller never
            // observes them. The token is taken now, so a StopMonitor or a new StartMonitor before
            // the task starts cannot hand this loop a null or another loop's source.
            var token = _cts.Token;
            Task.Run(() => MonitorLoopAsync(token));
        }

        /// <summary>
        /// Cancels the loop's token. A sync already in progress stops at its next cancellation
        /// check or awaited call, while a manual sync keeps going because it uses
        /// CancellationToken.None.
        /// </summary>
        public void StopMonitor()
        {
            if (!_isRunning) return;
            _isRunning = false;
            // Cancel comes before Dispose so the loop sees the cancellation. The loop holds only
            // the token, which stays readable after the source is disposed.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            Log("Monitor de notas em segundo plano parado.");
        }

        /// <summary>
        /// Runs one sync at once and then one per hourly tick until the token is cancelled. Sync
        /// failures are logged inside ExecutarSincronizacaoSilenciosaAsync, so only timer or
        /// cancellation problems reach the catches below.
        /// </summary>
        private async Task MonitorLoopAsync(CancellationToken token)
        {
            // Intervalo de 1 hora obrigatório pela SEFAZ
            using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            
            // Executa a primeira vez imediatamente
            await ExecutarSincronizacaoSilenciosaAsync(token);

            try
            {
                // Returns false or throws OperationCanceledException once the token is cancelled.
                // That ends the loop, and the using disposes the timer.
                while (await timer.WaitForNextTickAsync(token))
                {
                    await ExecutarSincronizacaoSilenciosaAsync(token);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelado normalmente
            }
            catch (Exception ex)
            {
                Log($"Erro fatal no loop de monitoramento: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs a sync on request. If a run already holds the semaphore, this returns after logging
        /// a warning instead of waiting.
        /// </summary>
        public async Task SincronizarNotasManualAsync()
        {
            Log("Sincronização manual solicitada.");
            // isManual makes per-company auto-sync settings be ignored. CancellationToken.None
            // means StopMonitor cannot interrupt this run.
            await ExecutarSincronizacaoSilenciosaAsync(CancellationToken.None, isManual: true);
        }

        /// <summary>
        /// Common entry for timer and manual runs. It takes the semaphore without waiting, picks
        /// the office or single-company path from App state, and logs any exception instead of
        /// throwing, so the hourly loop survives failures.
        /// </summary>
        private async Task ExecutarSincronizacaoSilenciosaAsync(CancellationToken token, bool isManual = false)
        {
            // A timeout of zero makes WaitAsync return false at once when another run holds the
            // slot. Only manual callers are told why nothing happened.
            if (!await _semaphore.WaitAsync(0))
            {
                if (isManual)
                    Log("Uma sincronização já está em andamento. Aguarde.");
                return;
            }

            try
            {
                // These are set inside the try so the finally always clears the flag and raises
                // the false event, even on the early return below.
                _isSyncing = true;
                OnSyncStateChanged?.Invoke(true);

                // Se nenhum usuário estiver logado (redundância de segurança)
                if (App.CurrentCompany == null && (!App.IsEscritorio || string.IsNullOrEmpty(App.CnpjEscritorio)))
                {
                    // Reached when there is no current company and no office session with a CNPJ.
                    // The return still passes through finally, which releases the semaphore.
                    Log("Nenhum usuário ou escritório logado. Sincronização ignorada.");
                    return;
                }

                // Office mode wins even if App.CurrentCompany is set, so an office session never
                // takes the single-company path.
                if (App.IsEscritorio)
                {
                    await SincronizarEmpresasEscritorioAsync(token, isManual);
                }
                else
                {
                    await SincronizarEmpresaComumAsync(token, isManual);
                }
            }
            catch (Exception ex)
            {
                // Also catches OperationCanceledException thrown by Task.Delay in the office
                // loops, so a stopped monitor shows up as a logged error message.
                Log($"Erro geral durante a sincronização: {ex.Message}");
            }
            finally
            {
                // The semaphore is released last, after listeners have been told the run ended, so
                // a new run cannot start before the false event.
                _isSyncing = false;
                OnSyncStateChanged?.Invoke(false);
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Walks the office's client list. With an e-CPF office certificate, NF-e come from one
        /// query for all clients and NFS-e are handled per client. Otherwise each client is handled
        /// in turn with its own certificate or the office's. Only the totals decide whether the
        /// success event is raised.
        /// </summary>
        private async Task SincronizarEmpresasEscritorioAsync(CancellationToken token, bool isManual)
        {
            string cnpjEscritorio = App.CnpjEscritorio;
            if (string.IsNullOrEmpty(cnpjEscritorio))
            {
                Log("CNPJ do Escritório não identificado. Sincronização abortada.");
                return;
            }

            // Initialize is called for a CNPJ before that CNPJ's local parameters are read. The
            // same order is repeated for each client below.
            DatabaseService.Initialize(cnpjEscritorio);
            string thumbprintEscritorio = DatabaseService.ObterParametroLocal(cnpjEscritorio, "Monitor_CertificadoThumbprint", "");
            X509Certificate2? certEscritorio = null;

            // With no configured thumbprint the office certificate stays null, so in the
            // per-client loop a client without its own certificate is skipped.
            if (!string.IsNullOrEmpty(thumbprintEscritorio))
            {
                certEscritorio = CarregarCertificadoPeloThumbprint(thumbprintEscritorio);
            }

            // An empty list returns before any network call and without a summary message or
            // success event.
            var empresas = App.EmpresasEscritorio;
            if (empresas == null || empresas.Count == 0)
            {
                Log("Lista de clientes do escritório está vazia.");
                return;
            }

            Log($"Iniciando varredura para {empresas.Count} clientes do escritório...");

            // Totals across all clients; clientesProcessados counts only clients that actually
            // reached a query.
            int totalNfeBaixados = 0;
            int totalNfseBaixados = 0;
            int clientesProcessados = 0;

            // Verificar se o certificado do escritório é e-CPF → usar consulta unificada
            if (certEscritorio != null && CertificadoHelper.EhCertificadoCpf(certEscritorio))
            {
                // The unified query below sends the certificate's CPF once instead of once per
                // client.
                Log($"[Monitor] Certificado do escritório é e-CPF. Usando consulta unificada (uma query por CPF) para evitar Rejeição 656.");

                // Only clients with AcessoCustom take part in NF-e distribution. Their CNPJs
                // become the match set that decides which client owns each returned note.
                var clientesComNfseAtivo = empresas.Where(e => e.AcessoCustom).ToList();

                // ===== NF-e: Uma única consulta para TODOS os clientes =====
                int nfeUnificado = await ProcessarNfeEscritorioECpfAsync(
                    cnpjEscritorio, certEscritorio, clientesComNfseAtivo, token);
                // The unified query ignores each client's Monitor_SincronismoAutomatico setting;
                // that setting applies only in the NFS-e loop below.
                totalNfeBaixados = nfeUnificado;

                // ===== NFS-e: Continua individual por cliente (sem restrição de rejeição) =====
                foreach (var dist in empresas)
                {
                    // The loop stops between clients; a client already being processed finishes
                    // unless its own calls see the token.
                    if (token.IsCancellationRequested) break;

                    string cnpjCliente = dist.Cnpj;
                    string cnpjClienteLimpo = new string(dist.Cnpj.Where(char.IsDigit).ToArray());
                    DatabaseService.Initialize(cnpjCliente);

                    // Missing settings default to "True", so clients auto-sync unless the
                    // parameter is set to something else. The comparison ignores case.
                    bool autoSync = DatabaseService.ObterParametroLocal(cnpjCliente, "Monitor_SincronismoAutomatico", "True")
                                               .Equals("True", StringComparison.OrdinalIgnoreCase);
                    if (!autoSync && !isManual)
                        continue;

                    // The office's e-CPF certificate is used for every client here. Clients
                    // without their own certificate are not looked up on this branch.
                    if (dist.AcessoCustom)
                    {
                        int nfse = await ProcessarNfseClienteAsync(cnpjClienteLimpo, certEscritorio, token);
                        totalNfseBaixados += nfse;
                        clientesProcessados++;
                        // A 500 ms pause between clients. A cancelled token makes the delay throw
                        // instead of waiting.
                        await Task.Delay(500, token);
                    }
                }
            }
            else
            {
                // Certificado e-CNPJ ou sem certificado → loop individual (fluxo original)
                foreach (var empresa in empresas)
                {
                    // Same stop-between-clients rule as the e-CPF branch.
                    if (token.IsCancellationRequested) break;

                    string cnpjCliente = empresa.Cnpj;
                    string cnpjClienteLimpo = new string(empresa.Cnpj.Where(char.IsDigit).ToArray());
                    DatabaseService.Initialize(cnpjCliente);
                    
                    bool autoSync = DatabaseService.ObterParametroLocal(cnpjCliente, "Monitor_SincronismoAutomatico", "True")
                                               .Equals("True", StringComparison.OrdinalIgnoreCase);
                    if (!autoSync && !isManual)
                    {
                        Log($"[Cliente: {cnpjCliente}] Ignorado - Sincronização automática desativada para este cliente.");
                        continue;
                    }

                    // Certificate priority: the client's own thumbprint first, then the office
                    // certificate, and with neither the client is skipped. A thumbprint that is
                    // configured but not found in the store also falls back to the office
                    // certificate.
                    string thumbprintCliente = DatabaseService.ObterParametroLocal(cnpjCliente, "Monitor_CertificadoThumbprint", "");
                    X509Certificate2? certParaUso = null;

                    if (!string.IsNullOrEmpty(thumbprintCliente))
                    {
                        certParaUso = CarregarCertificadoPeloThumbprint(thumbprintCliente);
                    }

                    if (certParaUso == null)
                    {
                        certParaUso = certEscritorio;
                    }

                    if (certParaUso == null)
                    {
                        Log($"[Cliente: {cnpjCliente}] Ignorado - Certificado do cliente ou do escritório não configurado.");
                        continue;
                    }

                    Log($"[Cliente: {cnpjCliente}] Iniciando verificação...");
                    // Counted before the queries, so a client whose queries fail or are in
                    // cooldown still counts as processed.
                    clientesProcessados++;

                    int nfeBaixados = 0;
                    // The same AcessoCustom flag gates both NF-e and NFS-e, so a client either
                    // gets both queries or neither.
                    if (empresa.AcessoCustom)
                    {
                        nfeBaixados = await ProcessarNfeClienteAsync(cnpjClienteLimpo, certParaUso, token);
                        totalNfeBaixados += nfeBaixados;
                    }
                    else
                    {
                        Log($"[Cliente: {cnpjCliente}] Sem permissão para o módulo NF-e. Sincronização ignorada.");
                    }

                    int nfseBaixados = 0;
                    if (empresa.AcessoCustom)
                    {
                        nfseBaixados = await ProcessarNfseClienteAsync(cnpjClienteLimpo, certParaUso, token);
                        totalNfseBaixados += nfseBaixados;
                    }
                    else
                    {
                        Log($"[Cliente: {cnpjCliente}] Sem permissão para o módulo NFS-e. Sincronização ignorada.");
                    }

                    // A one-second pause after each processed client. Skipped clients continue
                    // without it.
                    await Task.Delay(1000, token);

                    // IMPORTANTE: Anular a referência ao certificado do cliente da memória para permitir
                    // que o GC feche o handle do CryptoAPI e libere a sessão do token USB
                    // antes de carregar o próximo certificado.
                    certParaUso = null;
                }
            }

            // Example: 3 clients processed, 5 NF-e and 0 NFS-e new, gives a success event whose
            // message has both counts. With both totals at zero only a log line is written.
            if (totalNfeBaixados > 0 || totalNfseBaixados > 0)
            {
                string msg = $"Sincronização concluída para {clientesProcessados} clientes.\nNovas notas: {totalNfeBaixados} NF-e e {totalNfseBaixados} NFS-e.";
                TriggerSincronizacaoSucesso("Escritorio", msg);
            }
            else
            {
                Log("Sincronização finalizada. Nenhuma nota nova encontrada.");
            }
        }

        /// <summary>
        /// Same per-company sequence as the office loop but for App.CurrentCompany only, and
        /// without an office certificate to fall back on. Any missing setting or certificate ends
        /// the run with a log line.
        /// </summary>
        private async Task SincronizarEmpresaComumAsync(CancellationToken token, bool isManual)
        {
            var emp = App.CurrentCompany;
            if (emp == null) return;

            string cnpjEmpresa = emp.Cnpj;
            string cnpjEmpresaLimpo = new string(emp.Cnpj.Where(char.IsDigit).ToArray());
            DatabaseService.Initialize(cnpjEmpresa);

            bool autoSync = DatabaseService.ObterParametroLocal(cnpjEmpresa, "Monitor_SincronismoAutomatico", "True")
                                       .Equals("True", StringComparison.OrdinalIgnoreCase);
            if (!autoSync && !isManual)
            {
                Log($"[Empresa: {cnpjEmpresa}] Ignorado - Sincronização automática desativada nas configurações.");
                return;
            }

            string thumbprintEmpresa = DatabaseService.ObterParametroLocal(cnpjEmpresa, "Monitor_CertificadoThumbprint", "");
            // Unlike office clients, a company without a thumbprint has no fallback and is skipped
            // outright.
            if (string.IsNullOrEmpty(thumbprintEmpresa))
            {
                Log("Certificado digital não configurado no monitor em background para a empresa ativa.");
                return;
            }

            // The store search does not filter by validity (validOnly is false), so null here
            // means no matching certificate or a store error.
            var cert = CarregarCertificadoPeloThumbprint(thumbprintEmpresa);
            if (cert == null)
            {
                Log("Certificado configurado não foi encontrado ou está expirado no Windows.");
                return;
            }

            // Executar buscas
            Log($"Iniciando verificação para a empresa {emp.RazaoSocial}...");

            // Each count stays 0 when its query is gated off, fails, or is in cooldown, because
            // the Processar methods return 0 in those cases.
            int nfeBaixados = 0;
            if (emp.AcessoCustom)
            {
                nfeBaixados = await ProcessarNfeClienteAsync(cnpjEmpresaLimpo, cert, token);
            }
            else
            {
                Log($"[Empresa: {cnpjEmpresa}] Sem permissão para o módulo NF-e. Sincronização ignorada.");
            }

            int nfseBaixados = 0;
            if (emp.AcessoCustom)
            {
                nfseBaixados = await ProcessarNfseClienteAsync(cnpjEmpresaLimpo, cert, token);
            }
            else
            {
                Log($"[Empresa: {cnpjEmpresa}] Sem permissão para o módulo NFS-e. Sincronização ignorada.");
            }

            // cnpjEmpresa is passed as written, not digits-only, as the event's first argument.
            if (nfeBaixados > 0 || nfseBaixados > 0)
            {
                string msg = $"Novas notas baixadas com sucesso: {nfeBaixados} NF-e e {nfseBaixados} NFS-e.";
                TriggerSincronizacaoSucesso(cnpjEmpresa, msg);
            }
            else
            {
                Log("Verificação finalizada. Sem novas notas.");
            }
        }

        /// <summary>
        /// Consulta Unificada para Escritório com e-CPF: faz UMA única query ao SEFAZ
        /// usando o CPF do e-CPF, descompacta todo o lote e distribui as notas para
        /// cada CNPJ de cliente correspondente no banco de dados.
        /// </summary>
        private async Task<int> ProcessarNfeEscritorioECpfAsync(
            string cnpjEscritorio,
            X509Certificate2 cert,
            List<EscritorioEmpresaDto> clientes,
            CancellationToken token)
        {
            try
            {
                // Any failure in this method, including a failed HTTP call or malformed XML, ends
                // in the catch below, which logs and returns 0. Documents saved before the failure
                // stay saved, along with the NSU already recorded.
                string cpfCert = CertificadoHelper.ExtrairCpf(cert);
                // A CPF is 11 digits; anything else aborts NF-e for all clients at once, since
                // there is no per-client query to fall back to.
                if (string.IsNullOrEmpty(cpfCert) || cpfCert.Length != 11)
                {
                    Log($"[Monitor e-CPF] Não foi possível extrair o CPF do certificado. Sincronização NF-e abortada.");
                    return 0;
                }

                // Montar HashSet com todos os CNPJs dos clientes (para matching rápido por nota)
                var cnpjsClientes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Keys are stored digits-only, so note CNPJs are cleaned the same way before
                // lookup. A formatted "12.345.678/0001-90" and a plain "12345678000190" match.
                foreach (var cli in clientes)
                    cnpjsClientes.Add(new string(cli.Cnpj.Where(char.IsDigit).ToArray()));

                // Cooldown, NSU and maxNSU are all kept under the office's CNPJ, not the clients'.
                // Example: last success at 10:15 and now 10:40 gives 25 minutes elapsed, so the
                // query is skipped and the log says to wait 35 minutes.
                DateTime? lastSuccess = DatabaseService.ObterNfeUltimaConsultaSucesso(cnpjEscritorio);
                if (lastSuccess.HasValue && (DateTime.Now - lastSuccess.Value).TotalMinutes < 60)
                {
                    Log($"[Monitor e-CPF] Cooldown ativo (última consulta: {lastSuccess.Value:HH:mm:ss}). " +
                        $"Aguarde {60 - (int)(DateTime.Now - lastSuccess.Value).TotalMinutes} min.");
                    return 0;
                }

                // With no saved cursor but a saved maxNSU, the query starts at maxNSU, so
                // documents below it are not requested again.
                long nsuBase = DatabaseService.ObterNfeUltimoNsu(cnpjEscritorio);
                long maxSalvo = DatabaseService.ObterNfeMaxNsu(cnpjEscritorio);
                if (nsuBase == 0 && maxSalvo > 0) nsuBase = maxSalvo;

                Log($"[Monitor e-CPF] Iniciando consulta unificada com CPF {cpfCert} (NSU: {nsuBase}). " +
                    $"Clientes para distribuição: {cnpjsClientes.Count}");

                // Only the allowed TLS versions depend on the key type: hardware keys get TLS 1.2
                // alone, other keys TLS 1.2 or 1.3.
                bool isHardware = EhCertificadoHardware(cert);
                SslProtocols tlsProtocols = isHardware
                    ? SslProtocols.Tls12
                    : (SslProtocols.Tls12 | SslProtocols.Tls13);

                // The certificate is added manually so the handshake always presents it.
                // Revocation lists are not checked for the server's chain.
                var handler = new HttpClientHandler
                {
                    SslProtocols = tlsProtocols,
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    CheckCertificateRevocationList = false
                };

                // Re-reads the certificate from CurrentUser\My by thumbprint and uses the store
                // instance when found. Any store error is swallowed and the certificate passed in
                // is used.
                X509Store? storeConsulta = null;
                var storeCert = cert;
                if (!string.IsNullOrEmpty(cert.Thumbprint))
                {
                    try
                    {
                        storeConsulta = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        storeConsulta.Open(OpenFlags.OpenExistingOnly);
                        var found = storeConsulta.Certificates.Find(
                            X509FindType.FindByThumbprint, cert.Thumbprint!, false);
                        if (found.Count > 0) storeCert = found[0];
                    }
                    catch { }
                }

                // The leaf goes first, then every other element of the built chain, since element
                // 0 is the leaf already added. The chain is built with revocation checking off,
                // and Build's result is not checked, so whatever elements were found are sent.
                handler.ClientCertificates.Add(storeCert);
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.Build(storeCert);
                    for (int i = 1; i < chain.ChainElements.Count; i++)
                        handler.ClientCertificates.Add(chain.ChainElements[i].Certificate);
                }

                // One client serves every page of this query. It uses HTTP/1.1 exactly, with no
                // upgrade or downgrade, and a 120-second timeout per request.
                using var client = new HttpClient(handler);
                client.DefaultRequestVersion = HttpVersion.Version11;
                client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
                client.Timeout = TimeSpan.FromSeconds(120);
                client.DefaultRequestHeaders.Add("User-Agent", "SolreRio/1.0");

                // A configured NfeDistribuicaoDFeUrl overrides both environments; otherwise
                // Ambiente "Producao" picks the production host and any other value the
                // homologation host.
                string baseUrl = !string.IsNullOrEmpty(AppConfig.Instance.NfeDistribuicaoDFeUrl) ? AppConfig.Instance.NfeDistribuicaoDFeUrl : AppConfig.Instance.Ambiente == "Producao"
                    ? "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx"
                    : "https://hom1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx";

                string tpAmb = AppConfig.Instance.Ambiente == "Producao" ? "1" : "2";
                // Derived from the certificate subject's state, with "35" as the fallback; see
                // ObterCodigoIbgeUf.
                string cUfAutor = ObterCodigoIbgeUf(storeCert);
                // Keeps homologation downloads in separate folders, e.g.
                // "12345678000190_homologacao" beside "12345678000190".
                string sufixo = AppConfig.Instance.Ambiente == "Producao" ? "" : "_homologacao";

                long currentNsu = nsuBase;
                bool temMaisDFe = true;
                int totalBaixados = 0;

                // One request per page. Each page moves currentNsu forward, and the loop ends on
                // cStat 137, on any cStat other than 138, on a page without docZip, or once
                // currentNsu reaches maxNSU. An exception ends it through the outer catch.
                while (temMaisDFe)
                {
                    token.ThrowIfCancellationRequested();

                    // ultNSU is zero-padded to 15 digits, so an NSU of 1234 is sent as
                    // 000000000001234.
                    string soapBody = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
  <soap:Body>
    <nfeDistDFeInteresse xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe"">
      <nfeDadosMsg>
        <distDFeInt xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""1.01"">
          <tpAmb>{tpAmb}</tpAmb>
          <cUFAutor>{cUfAutor}</cUFAutor>
          <CPF>{cpfCert}</CPF>
          <distNSU><ultNSU>{currentNsu:D15}</ultNSU></distNSU>
        </distDFeInt>
      </nfeDadosMsg>
    </nfeDistDFeInteresse>
  </soap:Body>
</soap:Envelope>";

                    var content = new StringContent(soapBody, Encoding.UTF8, "text/xml");
                    content.Headers.Add("SOAPAction", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe/nfeDistDFeInteresse");

                    // A cancelled token makes PostAsync throw, which the outer catch logs as a
                    // query failure.
                    var response = await client.PostAsync(baseUrl, content, token);
                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"Erro HTTP da SEFAZ: {(int)response.StatusCode}");

                    string responseStr = await response.Content.ReadAsStringAsync();

                    var soapDoc = new XmlDocument { XmlResolver = null };
                    soapDoc.LoadXml(responseStr);
                    // Looked up by element name anywhere in the envelope; a response without it is
                    // treated as an error.
                    var nodeResult = soapDoc.GetElementsByTagName("nfeDistDFeInteresseResult")[0];
                    if (nodeResult == null) throw new Exception("Resposta não contém nfeDistDFeInteresseResult.");

                    // The result may arrive as escaped text or as child elements. If the text form
                    // does not contain the retDistDFeInt root, the element's inner XML is parsed
                    // instead.
                    string resultInner = nodeResult.InnerText;
                    if (string.IsNullOrWhiteSpace(resultInner) || !resultInner.Contains("<retDistDFeInt"))
                        resultInner = nodeResult.InnerXml;

                    var distDoc = new XmlDocument { XmlResolver = null };
                    distDoc.LoadXml(resultInner);

                    // Missing elements come back as "", so a response without cStat falls into the
                    // non-138 branch below and ends the loop.
                    string cStat = ObterTextoNo(distDoc, "cStat");
                    string xMotivo = ObterTextoNo(distDoc, "xMotivo");
                    string ultNSU = ObterTextoNo(distDoc, "ultNSU");
                    string maxNSUStr = ObterTextoNo(distDoc, "maxNSU");

                    // maxNSU and ultNSU are saved before cStat is checked, so even a rejected page
                    // moves the stored cursor.
                    if (!string.IsNullOrEmpty(maxNSUStr) && long.TryParse(maxNSUStr, out long returnedMaxNsu))
                        DatabaseService.SalvarNfeMaxNsu(cnpjEscritorio, returnedMaxNsu);

                    if (!string.IsNullOrEmpty(ultNSU) && long.TryParse(ultNSU, out long returnedUltimoNsu))
                    {
                        currentNsu = returnedUltimoNsu;
                        DatabaseService.SalvarNfeUltimoNsu(cnpjEscritorio, currentNsu);
                    }

                    // 137 is treated as "nothing new". It is the only stop besides reaching maxNSU
                    // that records a success time and so starts the 60-minute cooldown.
                    if (cStat == "137")
                    {
                        DatabaseService.SalvarNfeUltimaConsultaSucesso(cnpjEscritorio, DateTime.Now);
                        Log("[Monitor e-CPF] Nenhuma nota nova localizada.");
                        break;
                    }

                    // Any other status ends this run without a success time, so the next hourly
                    // run tries again with the saved NSU.
                    if (cStat != "138")
                    {
                        Log($"[Monitor e-CPF] SEFAZ cStat {cStat}: {xMotivo}");
                        break;
                    }

                    var docZips = distDoc.GetElementsByTagName("docZip");
                    if (docZips.Count == 0) break;

                    // Each docZip carries its NSU and schema as attributes and a base64 gzip
                    // payload as text.
                    foreach (XmlNode docZip in docZips)
                    {
                        string itemNsuStr = docZip.Attributes?["NSU"]?.Value ?? "0";
                        string schema = docZip.Attributes?["schema"]?.Value ?? "";
                        string b64 = docZip.InnerText.Trim();
                        // A missing NSU attribute becomes 0. A non-numeric one makes long.Parse
                        // throw, which ends the whole query through the outer catch.
                        long itemNsu = long.Parse(itemNsuStr);

                        // The cursor is saved per item, so an interruption mid-page resumes after
                        // the last item seen.
                        if (itemNsu > currentNsu)
                        {
                            currentNsu = itemNsu;
                            DatabaseService.SalvarNfeUltimoNsu(cnpjEscritorio, currentNsu);
                        }

                        // An empty payload still advances the cursor but saves nothing.
                        if (string.IsNullOrEmpty(b64)) continue;

                        string decompressedXml = DescompactarGzipBase64(b64);

                        // The document type is decided from the schema attribute or from markers
                        // in the XML. A document that is neither a note nor an event is skipped
                        // after its NSU is recorded.
                        bool isNFe   = schema.Contains("procNFe") || schema.Contains("resNFe") ||
                                       decompressedXml.Contains("<resNFe") || decompressedXml.Contains("<nfeProc");
                        bool isEvento = schema.Contains("procEvento") || decompressedXml.Contains("<procEventoNFe");

                        if (isNFe)
                        {
                            // An empty company CNPJ is passed because the owner is not known yet;
                            // the tipo and status returned here are set again below once the owner
                            // is found.
                            ParseNfeXml(decompressedXml, string.Empty, out string chave, out string numero, out string dataEmissao,
                                out string emitenteCnpj, out string emitenteNome, out string destinCnpj, out string destinNome,
                                out decimal valor, out string tipo, out string status);

                            // O XML pode ter sido baixado com um certificado de um cliente diferente
                            // (a SEFAZ retorna todas as notas do CPF). Descobrimos o dono pelo destinatário/emitente.
                            string cnpjDono = string.Empty;
                            // Fields that are missing come back as "---" and become "" after
                            // keeping digits only, which never matches a client.
                            string destLimpo = new string(destinCnpj.Where(char.IsDigit).ToArray());
                            string emitLimpo = new string(emitenteCnpj.Where(char.IsDigit).ToArray());

                            // The emitter is checked before the recipient. If both are clients,
                            // the note goes to the emitter as "Saída"; a match on the recipient
                            // alone makes it "Entrada".
                            if (cnpjsClientes.Contains(emitLimpo)) cnpjDono = emitLimpo;
                            else if (cnpjsClientes.Contains(destLimpo)) cnpjDono = destLimpo;

                            if (string.IsNullOrEmpty(cnpjDono))
                            {
                                Log($"[Monitor e-CPF] NSU {itemNsu}: nota {chave} sem cliente correspondente " +
                                    $"(emit:{emitLimpo} dest:{destLimpo}). Ignorada.");
                                continue;
                            }

                            // Redefine tipo e status com o cliente correto em mãos
                            tipo   = emitLimpo.Equals(cnpjDono, StringComparison.OrdinalIgnoreCase) ? "Saída" : "Entrada";
                            // The cancellation lookup uses the owner CNPJ, so a cancellation event
                            // stored earlier for that client turns the note to "Cancelado".
                            status = DatabaseService.ExisteNfeChaveCancelada(chave, cnpjDono) ? "Cancelado" : status;

                            // Initialize for the owner comes before the file write and the
                            // database save for that note.
                            DatabaseService.Initialize(cnpjDono);
                            // Example path:
                            // Downloads_NFe/12345678000190_homologacao/Saída/XML/{chave}.xml under
                            // the application directory. A note saved again overwrites its file.
                            string baseDir  = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe", cnpjDono + sufixo, tipo, "XML");
                            if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);

                            string xmlPath  = Path.Combine(baseDir, chave + ".xml");
                            await File.WriteAllTextAsync(xmlPath, decompressedXml, Encoding.UTF8);

                            // Parsed a second time to tell a summary (resNFe) from a full
                            // document. Only summaries carry a cSitConf, and any code outside 1–4
                            // keeps "Sem Manifestação".
                            var docCsit = new XmlDocument();
                            docCsit.LoadXml(decompressedXml);
                            bool isSchemaResNfe = docCsit.SelectSingleNode("//*[local-name()='resNFe']") != null;
                            string situacaoManifestacao = "Sem Manifestação";
                            if (isSchemaResNfe)
                            {
                                string cSitConf = ObterTextoNo(docCsit, "cSitConf");
                                switch (cSitConf)
                                {
                                    case "1": situacaoManifestacao = "Confirmada"; break;
                                    case "2": situacaoManifestacao = "Desconhecida"; break;
                                    case "3": situacaoManifestacao = "Nao Realizada"; break;
                                    case "4": situacaoManifestacao = "Ciencia"; break;
                                }
                            }

                            // The last argument is true for a full document and false for a
                            // summary.
                            DatabaseService.SalvarNfeNota(
                                chave, cnpjDono, numero, dataEmissao,
                                emitenteCnpj, emitenteNome, destinCnpj, destinNome,
                                valor, tipo, status, xmlPath, "", itemNsu,
                                situacaoManifestacao, 0, "", "", !isSchemaResNfe);

                            // Counted only after the database save, so a note that throws while
                            // saving is not counted.
                            totalBaixados++;
                            Log($"[Monitor e-CPF] NSU {itemNsu}: nota {chave} → cliente {cnpjDono} ({tipo}).");
                        }
                        else if (isEvento)
                        {
                            // The owner comes from the key's emitter CNPJ, characters 6 to 19 of a
                            // 44-character key. A shorter or missing key gives "", which matches
                            // no client, so that event is skipped.
                            ParseEventoXml(decompressedXml, out string chaveEvt, out string tpEvento, out bool ehCancEvt);
                            // O dono do evento é identificado pelo CNPJ do emitente contido na chave de acesso.
                            string? cnpjClienteDoEvt = chaveEvt.Length == 44
                                ? chaveEvt.Substring(6, 14)
                                : "";
                            // Events for notes whose emitter is not in the match set are dropped
                            // with no log entry.
                            string cnpjDonoEvento = cnpjsClientes.Contains(cnpjClienteDoEvt) ? cnpjClienteDoEvt : "";

                            if (!string.IsNullOrEmpty(cnpjDonoEvento))
                            {
                                DatabaseService.Initialize(cnpjDonoEvento);
                                string tipoEvento = !string.IsNullOrEmpty(cnpjClienteDoEvt) && cnpjClienteDoEvt.Equals(cnpjDonoEvento, StringComparison.OrdinalIgnoreCase)
                                    ? "Saída" : "Entrada";
                                string baseDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                    "Downloads_NFe", cnpjDonoEvento + sufixo, tipoEvento, "Eventos");
                                if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);

                                // The NSU is part of the file name, so several events for one note
                                // get separate files.
                                string xmlPath = Path.Combine(baseDir, chaveEvt + "_" + itemNsuStr + ".xml");
                                await File.WriteAllTextAsync(xmlPath, decompressedXml, Encoding.UTF8);

                                DatabaseService.SalvarNfeEvento(chaveEvt, itemNsu, tpEvento, xmlPath, ehCancEvt, cnpjDonoEvento);
                            }
                        }
                    }

                    // Example: after a page currentNsu is 100 and maxNSU is 120, so another page
                    // is requested from 100. At 120 the loop stops and the success time is stored.
                    // If maxNSU cannot be parsed, the loop keeps going until a cStat stop.
                    if (long.TryParse(maxNSUStr, out long checkMaxNsu))
                    {
                        if (currentNsu >= checkMaxNsu)
                        {
                            temMaisDFe = false;
                            DatabaseService.SalvarNfeUltimaConsultaSucesso(cnpjEscritorio, DateTime.Now);
                        }
                    }
                }

                // Reached only on the normal exit; an exception skips this Close.
                storeConsulta?.Close();
                Log($"[Monitor e-CPF] Consulta unificada concluída. {totalBaixados} notas baixadas.");
                return totalBaixados;
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation, returns 0 for the office's NF-e total.
                Log($"[Monitor e-CPF] Falha na consulta unificada: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Pages through NF-e distribution for one CNPJ and saves each note and event under that
        /// CNPJ. It shares its paging, cursor and cooldown rules with the unified e-CPF query, but
        /// its state is kept per CNPJ rather than per office.
        /// </summary>
        private async Task<int> ProcessarNfeClienteAsync(string cnpj, X509Certificate2 cert, CancellationToken token)
        {
            try 
            {
                // Os certificados e-CPF são rejeitados pela SEFAZ se usarmos o CNPJ da empresa.
                // A SEFAZ exige que a pesquisa atencha o CPF associado ao certificado.
                string cnpjConsulta = cnpj;
                // With an e-CPF certificate the request identifies the CPF; if extraction fails
                // the CNPJ is sent and only a warning is logged.
                if (CertificadoHelper.EhCertificadoCpf(cert))
                {
                    string? cpf = CertificadoHelper.ExtrairCpf(cert);
                    if (!string.IsNullOrEmpty(cpf) && cpf.Length == 11)
                    {
                        cnpjConsulta = cpf;
                        // Em modo escritório, o e-CPF funciona como "procuração" para consultar as NF-es dos clientes.
                        if (App.IsEscritorio)
                        {
                            // The office CNPJ is compared digits-only, so a formatted value still
                            // matches. This choice changes only the log text, not the request.
                            if (cnpj != new string(App.CnpjEscritorio?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>()))
                            {
                                Log($"[Monitor] e-CPF em modo escritório consultando cliente {cnpj}. " +
                                    $"Usando CPF {cpf} no XML (procuração eletrônica). " +
                                    $"Notas retornadas serão filtradas pelo CNPJ do cliente.");
                            }
                            else
                            {
                                Log($"[Monitor] e-CPF detectado. Usando CPF {cpf} no XML da SEFAZ (evita Rejeição 472).");
                            }
                        }
                        else
                        {
                            Log($"[Monitor] e-CPF detectado. Usando CPF {cpf} no XML da SEFAZ (evita Rejeição 472).");
                        }
                    }
                    else
                    {
                        Log($"[Monitor] ALERTA: Certificado identificado como e-CPF, mas a extração do CPF falhou.");
                    }
                }

                // Controle de Cooldown de 60 minutos desde a última consulta de sucesso (cStat 137 ou novas notas)
                var lastSuccess = DatabaseService.ObterNfeUltimaConsultaSucesso(cnpj);
                // The cooldown and NSU cursors are kept under the company CNPJ even when the
                // request is sent with a CPF.
                if (lastSuccess != null && (DateTime.Now - lastSuccess.Value).TotalMinutes < 60)
                {
                    Log($"[NF-e: {cnpj}] Consulta ignorada. Cooldown ativo (última consulta: {lastSuccess.Value:HH:mm:ss}).");
                    return 0;
                }

                long nsuBase = DatabaseService.ObterNfeUltimoNsu(cnpj);
                long maxSalvo = DatabaseService.ObterNfeMaxNsu(cnpj);
                
                if (nsuBase == 0 && maxSalvo > 0) nsuBase = maxSalvo;

                // The key type affects only the allowed TLS versions below.
                bool isHardware = EhCertificadoHardware(cert);

                // Hardware USB: restringe a TLS 1.2 para evitar problemas de TLS 1.3 com a sessão do token USB.
                // Demais certificados: usa TLS 1.2 | 1.3 sem TLS 1.0/1.1.
                SslProtocols tlsProtocols;
                if (isHardware)
                {
                    tlsProtocols = SslProtocols.Tls12;
                }
                else
                {
                    tlsProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                }

                var handler = new HttpClientHandler
                {
                    SslProtocols = tlsProtocols,
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    CheckCertificateRevocationList = false
                };

                // Reabre o certificado a partir do repositório pessoal do usuário atual,
                // garantindo o acesso à chave privada.
                X509Store? storeConsulta = null;
                X509Certificate2 storeCert = cert;
                if (!string.IsNullOrEmpty(cert.Thumbprint))
                {
                    try
                    {
                        storeConsulta = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        storeConsulta.Open(OpenFlags.OpenExistingOnly);
                        var found = storeConsulta.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint!, false);
                        if (found.Count > 0) storeCert = found[0];
                    }
                    catch { }
                }
                // The handler presents the store certificate when the lookup found it, otherwise
                // the certificate passed in.
                handler.ClientCertificates.Add(storeCert);

                // Adicionar certificados da cadeia intermediária (AC Intermediária, AC raiz) para evitar timeouts de conexão SSL TCP
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.Build(storeCert);
                    for (int i = 1; i < chain.ChainElements.Count; i++)
                    {
                        handler.ClientCertificates.Add(chain.ChainElements[i].Certificate);
                    }
                }

                using var client = new HttpClient(handler);
                client.DefaultRequestVersion = HttpVersion.Version11;
                client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
                client.Timeout = TimeSpan.FromSeconds(120);
                client.DefaultRequestHeaders.Add("User-Agent", "SolreRio/1.0");

                // Unlike the e-CPF path, xmlsBaixados counts each written note file, including
                // notes whose later database save throws.
                long currentNsu = nsuBase;
                bool temMaisDFe = true;
                int xmlsBaixados = 0;

                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string rootDir = Path.Combine(appDir, "Downloads_NFe");
                string sufixo = AppConfig.Instance.Ambiente == "Producao" ? "" : "_homologacao";
                // Example: cnpj "12345678000190" in production gives Downloads_NFe/12345678000190
                // under the application directory.
                string baseDir = Path.Combine(rootDir, cnpj + sufixo);
                
                string baseUrl = !string.IsNullOrEmpty(AppConfig.Instance.NfeDistribuicaoDFeUrl) ? AppConfig.Instance.NfeDistribuicaoDFeUrl : AppConfig.Instance.Ambiente == "Producao" 
                    ? "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx"
                    : "https://hom1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx";

                string tpAmb = AppConfig.Instance.Ambiente == "Producao" ? "1" : "2";
                // Uses the store certificate's subject, which has the same subject as the
                // certificate passed in since both share the thumbprint.
                string cUfAutor = ObterCodigoIbgeUf(storeCert);

                // Same stop conditions as the unified query: cStat 137, any other non-138 cStat, a
                // page without docZip, or currentNsu reaching maxNSU.
                while (temMaisDFe)
                {
                    token.ThrowIfCancellationRequested();

                    // An 11-character value is sent as CPF and anything else as CNPJ, so a CPF
                    // replacement above switches the element automatically.
                    string soapBody = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<soap:Envelope xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
  <soap:Body>
    <nfeDistDFeInteresse xmlns=""http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe"">
      <nfeDadosMsg>
        <distDFeInt xmlns=""http://www.portalfiscal.inf.br/nfe"" versao=""1.01"">
          <tpAmb>{tpAmb}</tpAmb>
          <cUFAutor>{cUfAutor}</cUFAutor>
          {(cnpjConsulta.Length == 11 ? $"<CPF>{cnpjConsulta}</CPF>" : $"<CNPJ>{cnpjConsulta}</CNPJ>")}
          <distNSU>
            <ultNSU>{currentNsu:D15}</ultNSU>
          </distNSU>
        </distDFeInt>
      </nfeDadosMsg>
    </nfeDistDFeInteresse>
  </soap:Body>
</soap:Envelope>";
                    var content = new StringContent(soapBody, Encoding.UTF8, "text/xml");
                    content.Headers.Add("SOAPAction", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe/nfeDistDFeInteresse");

                    var response = await client.PostAsync(baseUrl, content, token);
                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"Erro de resposta HTTP da Sefaz: {(int)response.StatusCode}");

                    string responseStr = await response.Content.ReadAsStringAsync();
                    
                    var soapDoc = new XmlDocument { XmlResolver = null };
                    soapDoc.LoadXml(responseStr);
                    var nodeResult = soapDoc.GetElementsByTagName("nfeDistDFeInteresseResult")[0];
                    if (nodeResult == null)
                        throw new Exception("Resposta não contém nfeDistDFeInteresseResult.");

                    // Same fallback to the inner XML when the result text does not contain the
                    // retDistDFeInt root.
                    string resultInner = nodeResult.InnerText;
                    if (string.IsNullOrWhiteSpace(resultInner) || !resultInner.Contains("<retDistDFeInt"))
                        resultInner = nodeResult.InnerXml;

                    var distDoc = new XmlDocument { XmlResolver = null };
                    distDoc.LoadXml(resultInner);

                    string cStat = ObterTextoNo(distDoc, "cStat");
                    string xMotivo = ObterTextoNo(distDoc, "xMotivo");
                    string ultNSU = ObterTextoNo(distDoc, "ultNSU");
                    string maxNSUStr = ObterTextoNo(distDoc, "maxNSU");

                    if (!string.IsNullOrEmpty(maxNSUStr) && long.TryParse(maxNSUStr, out long returnedMaxNsu))
                        DatabaseService.SalvarNfeMaxNsu(cnpj, returnedMaxNsu);
                    
                    // The returned ultNSU replaces the cursor and is saved before cStat is
                    // checked, even on a rejected page.
                    if (!string.IsNullOrEmpty(ultNSU) && long.TryParse(ultNSU, out long returnedUltimoNsu))
                    {
                        currentNsu = returnedUltimoNsu;
                        DatabaseService.SalvarNfeUltimoNsu(cnpj, currentNsu);
                    }

                    // Only 137 and reaching maxNSU store a success time; other statuses end the
                    // run without one, so the next run retries.
                    if (cStat == "137")
                    {
                        DatabaseService.SalvarNfeUltimaConsultaSucesso(cnpj, DateTime.Now);
                        break;
                    }

                    if (cStat != "138")
                    {
                        Log($"[NF-e: {cnpj}] SEFAZ cStat {cStat}: {xMotivo}");
                        break;
                    }

                    var docZips = distDoc.GetElementsByTagName("docZip");
                    if (docZips.Count == 0) break;

                    foreach (XmlNode docZip in docZips)
                    {
                        string itemNsuStr = docZip.Attributes?["NSU"]?.Value ?? "0";
                        string schema = docZip.Attributes?["schema"]?.Value ?? "";
                        string b64 = docZip.InnerText.Trim();

                        // A non-numeric NSU throws here and ends the whole query through the outer
                        // catch, which returns 0 even if notes were already written.
                        long itemNsu = long.Parse(itemNsuStr);
                        if (itemNsu > currentNsu)
                        {
                            currentNsu = itemNsu;
                            DatabaseService.SalvarNfeUltimoNsu(cnpj, currentNsu);
                        }

                        if (string.IsNullOrEmpty(b64)) continue;

                        string decompressedXml = DescompactarGzipBase64(b64);

                        bool isNFe = schema.Contains("procNFe") || schema.Contains("resNFe") || decompressedXml.Contains("<resNFe") || decompressedXml.Contains("<nfeProc");
                        bool isEvento = schema.Contains("procEvento") || decompressedXml.Contains("<procEventoNFe");

                        if (isNFe)
                        {
                            // With the company CNPJ passed in, ParseNfeXml sets tipo to "Saída"
                            // when the emitter is this company, and that tipo picks the folder
                            // below.
                            ParseNfeXml(decompressedXml, cnpj, out string chave, out string numero, out string dataEmissao,
                                out string prestadorCnpj, out string prestadorNome, out string tomadorCnpj, out string tomadorNome,
                                out decimal valor, out string tipo, out string status);

                            // A summary (resNFe) has its cSitConf code turned into a manifestation
                            // status; full documents keep "Sem Manifestação".
                            var doc = new XmlDocument();
                            doc.LoadXml(decompressedXml);
                            bool isResumo = doc.SelectSingleNode("//*[local-name()='resNFe']") != null;
                            string situacaoManifestacao = "Sem Manifestação";
                            if (isResumo)
                            {
                                string cSitConf = ObterTextoNo(doc, "cSitConf");
                                switch (cSitConf)
                                {
                                    case "1": situacaoManifestacao = "Confirmada"; break;
                                    case "2": situacaoManifestacao = "Desconhecida"; break;
                                    case "3": situacaoManifestacao = "Nao Realizada"; break;
                                    case "4": situacaoManifestacao = "Ciencia"; break;
                                }
                            }

                            // Determinar diretório baseado em Entrada ou Saída
                            string xmlDir = Path.Combine(baseDir, tipo, "XML");
                            if (!Directory.Exists(xmlDir)) Directory.CreateDirectory(xmlDir);

                            string fileName = chave + ".xml";
                            string xmlPath = Path.Combine(xmlDir, fileName);
                            await File.WriteAllTextAsync(xmlPath, decompressedXml, Encoding.UTF8);
                            xmlsBaixados++;

                            // Garante matching do status cancelado caso a NF-e cancelada tenha sido baixada primeiro
                            if (DatabaseService.ExisteNfeChaveCancelada(chave, cnpj))
                            {
                                status = "Cancelado";
                            }

                            // The last argument is true for a full document and false for a
                            // summary.
                            DatabaseService.SalvarNfeNota(
                                chave, cnpj, numero, dataEmissao,
                                prestadorCnpj, prestadorNome, tomadorCnpj, tomadorNome,
                                valor, tipo, status, xmlPath, "", itemNsu,
                                situacaoManifestacao, 0, "", "", !isResumo);
                        }
                        else if (isEvento)
                        {
                            // An event's folder depends on the emitter CNPJ taken from characters
                            // 6 to 19 of its 44-character key.
                            ParseEventoXml(decompressedXml, out string chaveEvt, out string tpEvento, out bool ehCancEvt);
                            
                            // Deduz a subpasta através da chave
                            string? cnpjEmitente = chaveEvt.Length == 44 ? chaveEvt.Substring(6, 14) : "";
                            string tipoEvento = "Entrada";
                            // Example: a key whose positions 6–19 are "12345678000190", queried
                            // for that same CNPJ, files the event under Saída/Eventos; any other
                            // emitter, or a key that is not 44 characters, goes under
                            // Entrada/Eventos.
                            if (!string.IsNullOrEmpty(cnpjEmitente) && cnpjEmitente.Equals(cnpj, StringComparison.OrdinalIgnoreCase))
                            {
                                tipoEvento = "Saída";
                            }

                            string eventoDir = Path.Combine(baseDir, tipoEvento, "Eventos");
                            if (!Directory.Exists(eventoDir)) Directory.CreateDirectory(eventoDir);

                            // Adding the NSU keeps several events for one key in separate files.
                            string fileName = chaveEvt + "_" + itemNsuStr + ".xml";
                            string xmlPath = Path.Combine(eventoDir, fileName);
                            await File.WriteAllTextAsync(xmlPath, decompressedXml, Encoding.UTF8);

                            DatabaseService.SalvarNfeEvento(chaveEvt, itemNsu, tpEvento, xmlPath, ehCancEvt, cnpj);
                        }
                    }

                    // When maxNSU is missing or unparsable the loop continues until a cStat stop.
                    if (long.TryParse(maxNSUStr, out long checkMaxNsu))
                    {
                        if (currentNsu >= checkMaxNsu)
                        {
                            temMaisDFe = false;
                            DatabaseService.SalvarNfeUltimaConsultaSucesso(cnpj, DateTime.Now);
                        }
                    }
                }

                storeConsulta?.Close();
                return xmlsBaixados;
            }
            catch (Exception ex)
            {
                Log($"[NF-e: {cnpj}] Falha na consulta de NF-e: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Pages through the national NFS-e distribution API for one CNPJ. It saves notes under
        /// Prestados or Tomados by who provided the service and events under a shared Eventos
        /// folder. Its NSU cursor comes from different DatabaseService methods than the NF-e
        /// cursor, and it has no cooldown.
        /// </summary>
        private async Task<int> ProcessarNfseClienteAsync(string cnpj, X509Certificate2 cert, CancellationToken token)
        {
            try
            {
                // Proteção contra e-CPF na NFS-e Nacional
                // O ADN Contribuintes extrai o CNPJ do CONTEÚDO do certificado. Se o certificado
                // for e-CPF, não existe CNPJ para se extrair e a requisição falha.
                // Para e-CPF, devemos pular a NFS-e Nacional.
                if (CertificadoHelper.EhCertificadoCpf(cert))
                {
                    // Returns before any network call for every e-CPF certificate.
                    Log($"[NFS-e: {cnpj}] Consulta de NFS-e ignorada. Certificado e-CPF não é suportado para download de NFS-e Nacional.");
                    return 0;
                }

                // This cursor is separate from the NF-e cursor kept for the same CNPJ.
                long nsu = DatabaseService.ObterUltimoNsu(cnpj);

                // TLS 1.2 obrigatório para contornar falhas do Windows Schannel com hardware keys
                bool isHardware = EhCertificadoHardware(cert);
                SslProtocols tlsProtocols;
                if (isHardware)
                {
                    tlsProtocols = SslProtocols.Tls12;
                }
                else
                {
                    tlsProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
                }

                var handler = new HttpClientHandler
                {
                    SslProtocols = tlsProtocols,
                    ClientCertificateOptions = ClientCertificateOption.Manual,
                    CheckCertificateRevocationList = false
                };

                X509Store? storeConsulta = null;
                X509Certificate2 storeCert = cert;
                if (!string.IsNullOrEmpty(cert.Thumbprint))
                {
                    try
                    {
                        storeConsulta = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        storeConsulta.Open(OpenFlags.OpenExistingOnly);
                        var found = storeConsulta.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint!, false);
                        if (found.Count > 0) storeCert = found[0];
                    }
                    catch { }
                }
                handler.ClientCertificates.Add(storeCert);

                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.Build(storeCert);
                    for (int i = 1; i < chain.ChainElements.Count; i++)
                    {
                        handler.ClientCertificates.Add(chain.ChainElements[i].Certificate);
                    }
                }

                using var client = new HttpClient(handler);
                client.DefaultRequestVersion = HttpVersion.Version11;
                client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
                client.Timeout = TimeSpan.FromSeconds(120);
                client.DefaultRequestHeaders.Add("User-Agent", "SolreRio/1.0");

                long currentNsu = nsu;
                bool temMaisDFe = true;
                int xmlsBaixados = 0;

                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string rootDir = Path.Combine(appDir, "Downloads_NFSe");
                
                string sufixo = AppConfig.Instance.Ambiente == "Producao" ? "" : "_homologacao";
                string baseDir = Path.Combine(rootDir, cnpj + sufixo);

                // A configured AdnBaseUrl overrides both environments, as with the NF-e URL.
                string baseUrl = !string.IsNullOrEmpty(AppConfig.Instance.AdnBaseUrl) ? AppConfig.Instance.AdnBaseUrl : AppConfig.Instance.Ambiente == "Producao" 
                    ? "https://adn.nfse.gov.br" 
                    : "https://adn.producaorestrita.nfse.gov.br";

                // The loop ends on 204 No Content, on a 404 that reports no documents, or on an
                // empty batch. Any other failure throws to the outer catch.
                while (temMaisDFe)
                {
                    token.ThrowIfCancellationRequested();

                    // Example: cursor 250 for "12345678000190" requests
                    // {baseUrl}/contribuintes/DFe/250?cnpjConsulta=12345678000190&lote=true.
                    string url = $"{baseUrl}/contribuintes/DFe/{currentNsu}?cnpjConsulta={cnpj}&lote=true";
                    var response = await client.GetAsync(url, token);
                    
                    if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                    {
                        temMaisDFe = false;
                        break;
                    }

                    // The error body is read first so it can be checked for a no-documents reply
                    // and otherwise put in the exception message.
                    if (!response.IsSuccessStatusCode)
                    {
                        string errBody = await response.Content.ReadAsStringAsync();
                        // Se for 404 com código E2220 é simplesmente "sem documentos"
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            try
                            {
                                // A 404 whose JSON says NENHUM_DOCUMENTO_LOCALIZADO or carries
                                // error E2220 ends paging normally. A body that fails to
                                // deserialize falls through to the throw.
                                var errTest = System.Text.Json.JsonSerializer.Deserialize<LoteDistribuicaoNSUResponse>(errBody, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                                if (errTest != null && (errTest.StatusProcessamento == "NENHUM_DOCUMENTO_LOCALIZADO" || (errTest.Erros != null && errTest.Erros.Any(e => e.Codigo == "E2220"))))
                                {
                                    temMaisDFe = false;
                                    break;
                                }
                            }
                            catch { }
                        }
                        // Any other failing status aborts the query. The outer catch logs the body
                        // and returns 0, and the cursor keeps the last batch saved.
                        throw new Exception($"Erro na API NFS-e ({response.StatusCode}): {errBody}");
                    }

                    string jsonStr = await response.Content.ReadAsStringAsync();
                    // Property names are matched without regard to case, so camelCase and
                    // PascalCase JSON both bind.
                    var dados = System.Text.Json.JsonSerializer.Deserialize<LoteDistribuicaoNSUResponse>(jsonStr, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // An empty or null batch is treated like "no documents", so a 200 with nothing
                    // in it also ends paging.
                    if (dados == null || dados.LoteDFe == null || dados.LoteDFe.Count == 0 || dados.StatusProcessamento == "NENHUM_DOCUMENTO_LOCALIZADO")
                    {
                        temMaisDFe = false;
                        break;
                    }

                    foreach (var dfe in dados.LoteDFe)
                    {
                        // The cursor takes the highest NSU in the batch, whatever order the items
                        // arrive in.
                        if (dfe.NSU > currentNsu) currentNsu = dfe.NSU;

                        // NFSE and DPS are notes. Any other type containing EVENTO or CANCEL, in
                        // any letter case, is an event. Other types only advance the cursor.
                        bool isXml = dfe.TipoDocumento.Equals("NFSE", StringComparison.OrdinalIgnoreCase) || 
                                       dfe.TipoDocumento.Equals("DPS", StringComparison.OrdinalIgnoreCase);
                        bool isEvento = !isXml && (dfe.TipoDocumento.Equals("EVENTO", StringComparison.OrdinalIgnoreCase) || 
                                       dfe.TipoDocumento.Contains("EVENTO", StringComparison.OrdinalIgnoreCase) || 
                                       dfe.TipoDocumento.Contains("CANCEL", StringComparison.OrdinalIgnoreCase));

                        if ((isXml || isEvento) && !string.IsNullOrEmpty(dfe.ArquivoXml))
                        {
                            // Invalid base64 or gzip data throws and ends the whole query through
                            // the outer catch.
                            string xmlConteudo = DescompactarGzipBase64(dfe.ArquivoXml);

                            if (isXml)
                            {
                                // valor comes back as currency text formatted in the current
                                // culture, or as the raw text if it could not be parsed, and
                                // tipoNota is "Prestados" or "Tomados".
                                ExtrairDadosXmlNfse(xmlConteudo, out string numero, out string dataEmissaoStr, out string valor, out string prestadorCnpj, out string prestadorNome, out string tomadorCnpj, out string tomadorNome, out string tipoNota, out string notaSubstituida, cnpj);

                                // Ex: Downloads_NFSe/{cnpj}/Prestados/XML/{chave}.xml
                                string xmlDir = Path.Combine(baseDir, tipoNota, "XML");
                                if (!Directory.Exists(xmlDir)) Directory.CreateDirectory(xmlDir);

                                // A null ChaveAcesso gives the file name ".xml", while the
                                // database save below uses "" as the key.
                                string fileName = dfe.ChaveAcesso + ".xml";
                                string xmlPath = Path.Combine(xmlDir, fileName);
                                await File.WriteAllTextAsync(xmlPath, xmlConteudo, Encoding.UTF8);
                                xmlsBaixados++;

                                decimal valorDecimal = 0;
                                // Strips "R$" and parses in the current culture with
                                // NumberStyles.Any, which also accepts that culture's currency
                                // symbol and grouping. This reverses the "C2" formatting done in
                                // ExtrairDadosXmlNfse; a failed parse leaves 0.
                                decimal.TryParse((valor ?? "0,00").Replace("R$", "").Trim(), System.Globalization.NumberStyles.Any, null, out valorDecimal);

                                // A cancellation event stored earlier for this key makes the note
                                // "Cancelado"; otherwise it is "Concluído".
                                string status = (DatabaseService.ExisteChaveCancelada(dfe.ChaveAcesso ?? "", cnpj)) ? "Cancelado" : "Concluído";
                                DatabaseService.SalvarNota(dfe.ChaveAcesso ?? "", cnpj, numero, dataEmissaoStr, prestadorCnpj, prestadorNome, tomadorCnpj, tomadorNome, valorDecimal, tipoNota, status, xmlPath, "", dfe.NSU, notaSubstituida);
                            }
                            else if (isEvento)
                            {
                                string chaveEvt = dfe.ChaveAcesso ?? "";
                                // Unlike notes, NFS-e events are not split by direction; they
                                // share one Eventos folder per CNPJ.
                                string eventoDir = Path.Combine(baseDir, "Eventos");
                                if (!Directory.Exists(eventoDir)) Directory.CreateDirectory(eventoDir);

                                string fileName = $"{chaveEvt}_{dfe.NSU}.xml";
                                string xmlPath = Path.Combine(eventoDir, fileName);
                                await File.WriteAllTextAsync(xmlPath, xmlConteudo, Encoding.UTF8);

                                // Cancellation is decided from the event XML content, not from
                                // dfe.TipoDocumento.
                                bool isCanc = EhEventoCancelamento(xmlConteudo);

                                DatabaseService.SalvarEvento(chaveEvt, dfe.NSU, dfe.TipoDocumento, xmlPath, isCanc, cnpj);
                            }
                        }
                    }

                    // The cursor is saved once per batch, after all its items. An interruption
                    // mid-batch therefore fetches the whole batch again and rewrites its files.
                    DatabaseService.SalvarUltimoNsu(cnpj, currentNsu);
                }

                storeConsulta?.Close();
                // Only note files are counted; events are not.
                return xmlsBaixados;
            }
            catch (Exception ex)
            {
                // Cancellation also lands here, so a stopped monitor returns 0 for this client.
                Log($"[NFS-e: {cnpj}] Falha na consulta de NFS-e: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Envia à SEFAZ (NFeRecepcaoEvento4) um evento de manifestação do destinatário para a nota,
        /// assinado com o certificado informado. Com cStat 135 ou 136 a manifestação é gravada no
        /// banco da empresa; qualquer outro cStat não altera nada e volta no resultado.
        /// </summary>
        public async Task<(bool Sucesso, string CStat, string XMotivo, string Protocolo)> ManifestarNfeAsync(string chaveAcesso, string cnpjEmpresa, X509Certificate2 certificado, int tpEvento, string justificativa = "")
        {
            // Descrição do evento (sem acentos, como o leiaute exige) e situação gravada no banco,
            // com as mesmas palavras que a sincronização grava a partir do cSitConf.
            (string descEvento, string situacao) = tpEvento switch
            {
                210200 => ("Confirmacao da Operacao", "Confirmada"),
                210210 => ("Ciencia da Operacao", "Ciencia"),
                210220 => ("Desconhecimento da Operacao", "Desconhecida"),
                210240 => ("Operacao nao Realizada", "Nao Realizada"),
                _ => throw new ArgumentException($"Tipo de evento de manifestação inválido: {tpEvento}.")
            };

            // Any tpEvento outside the four cases above has already thrown ArgumentException,
            // before anything is built or sent.
            string tpAmb = AppConfig.Instance.Ambiente == "Producao" ? "1" : "2";
            string cnpjLimpo = new string(cnpjEmpresa.Where(char.IsDigit).ToArray());
            // Com e-CPF o autor do evento é o CPF do certificado, não o CNPJ da empresa.
            string cpfCert = CertificadoHelper.ExtrairCpf(certificado);
            // The author is the CPF whenever one can be extracted, whatever the certificate type;
            // otherwise it is the company CNPJ as digits only.
            string autor = !string.IsNullOrEmpty(cpfCert) ? $"<CPF>{cpfCert}</CPF>" : $"<CNPJ>{cnpjLimpo}</CNPJ>";
            // A justification is sent only for 210240. It is trimmed and XML-escaped, so
            // characters such as "&" and "<" cannot break the envelope.
            string xJust = tpEvento == 210240 ? $"<xJust>{System.Security.SecurityElement.Escape(justificativa.Trim())}</xJust>" : "";

            // The Id is "ID" + tpEvento + the 44-character key + "01", matching the fixed
            // nSeqEvento of 1. The lot id is 15 digits taken from the current time down to
            // milliseconds.
            string envEvento = $"<envEvento xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\"><idLote>{DateTime.Now:yyMMddHHmmssfff}</idLote>" +
                $"<evento versao=\"1.00\"><infEvento Id=\"ID{tpEvento}{chaveAcesso}01\"><cOrgao>91</cOrgao><tpAmb>{tpAmb}</tpAmb>{autor}<chNFe>{chaveAcesso}</chNFe>" +
                $"<dhEvento>{DateTime.Now:yyyy-MM-ddTHH:mm:sszzz}</dhEvento><tpEvento>{tpEvento}</tpEvento><nSeqEvento>1</nSeqEvento><verEvento>1.00</verEvento>" +
                $"<detEvento versao=\"1.00\"><descEvento>{descEvento}</descEvento>{xJust}</detEvento></infEvento></evento></envEvento>";
            // The infEvento element is signed with the same certificate that authenticates the TLS
            // connection.
            string envEventoAssinado = AssinadorDigital.Assinar(envEvento, "infEvento", certificado);

            // The service takes SOAP 1.2, so the action goes in the content type below instead of
            // a SOAPAction header.
            string soapBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap12:Envelope xmlns:soap12=\"http://www.w3.org/2003/05/soap-envelope\"><soap12:Body>" +
                $"<nfeDadosMsg xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4\">{envEventoAssinado}</nfeDadosMsg></soap12:Body></soap12:Envelope>";

            // A configured NfeRecepcaoEventoUrl overrides both environments.
            string url = !string.IsNullOrEmpty(AppConfig.Instance.NfeRecepcaoEventoUrl) ? AppConfig.Instance.NfeRecepcaoEventoUrl : AppConfig.Instance.Ambiente == "Producao"
                ? "https://www.nfe.fazenda.gov.br/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx"
                : "https://hom1.nfe.fazenda.gov.br/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx";

            // Mesmo cliente das consultas de distribuição: TLS conforme o tipo de chave e o
            // certificado com sua cadeia apresentados no handshake.
            var handler = new HttpClientHandler
            {
                SslProtocols = EhCertificadoHardware(certificado) ? SslProtocols.Tls12 : (SslProtocols.Tls12 | SslProtocols.Tls13),
                ClientCertificateOptions = ClientCertificateOption.Manual,
                CheckCertificateRevocationList = false
            };
            // The certificate passed in is used directly, without the store lookup the
            // distribution queries do.
            handler.ClientCertificates.Add(certificado);
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(certificado);
                for (int i = 1; i < chain.ChainElements.Count; i++)
                    handler.ClientCertificates.Add(chain.ChainElements[i].Certificate);
            }

            using var client = new HttpClient(handler);
            client.DefaultRequestVersion = HttpVersion.Version11;
            client.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact;
            client.Timeout = TimeSpan.FromSeconds(120);
            client.DefaultRequestHeaders.Add("User-Agent", "SolreRio/1.0");

            var content = new StringContent(soapBody, Encoding.UTF8, "application/soap+xml");
            // The action value is sent with surrounding quotes as a parameter of the
            // application/soap+xml content type.
            content.Headers.ContentType!.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue("action", "\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4/nfeRecepcaoEvento\""));

            // No cancellation token is passed, and nothing here catches failures: HTTP errors,
            // timeouts and malformed replies reach the caller as exceptions.
            var response = await client.PostAsync(url, content);
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Erro HTTP da SEFAZ: {(int)response.StatusCode}");

            var retDoc = new XmlDocument { XmlResolver = null };
            retDoc.LoadXml(await response.Content.ReadAsStringAsync());
            // O resultado do evento vem em retEvento; sem ele, vale o cStat do lote.
            XmlNode? retEvento = retDoc.GetElementsByTagName("retEvento")[0] ?? retDoc.DocumentElement;
            // GetNodeText searches descendants only, so missing elements give "" rather than
            // "---".
            string cStat = GetNodeText(retEvento, "cStat", "");
            string xMotivo = GetNodeText(retEvento, "xMotivo", "");
            string nProt = GetNodeText(retEvento, "nProt", "");

            // 135 and 136 are the only statuses counted as accepted; only then is the database
            // updated, with the protocol and registration time.
            if (cStat == "135" || cStat == "136")
            {
                DatabaseService.AtualizarManifestacaoNota(chaveAcesso, cnpjEmpresa, situacao, tpEvento, nProt, GetNodeText(retEvento, "dhRegEvento", ""));
                Log($"[NF-e: {cnpjLimpo}] Manifestação {tpEvento} registrada para a nota {chaveAcesso}. Protocolo {nProt}.");
                return (true, cStat, xMotivo, nProt);
            }

            // A rejection changes nothing locally; the caller receives the status and reason.
            Log($"[NF-e: {cnpjLimpo}] Manifestação {tpEvento} rejeitada para a nota {chaveAcesso}. cStat {cStat}: {xMotivo}");
            return (false, cStat, xMotivo, nProt);
        }

        /// <summary>
        /// Looks up a certificate in CurrentUser\My by thumbprint. It returns the first match, or
        /// null for an empty thumbprint, no match, or any store error.
        /// </summary>
        private X509Certificate2? CarregarCertificadoPeloThumbprint(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint)) return null;

            X509Store? store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                // validOnly is false, so expired or untrusted certificates are returned too.
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (found.Count > 0)
                    return found[0];
            }
            catch (Exception) { }
            finally { store?.Close(); }

            return null;
        }

        /// <summary>
        /// Turns the certificate subject's state into the two-digit state code used in cUFAutor.
        /// Example: subject "…, S=São Paulo, C=BR" captures "São Paulo", which becomes "SAO PAULO"
        /// and then "35".
        /// </summary>
        private static string ObterCodigoIbgeUf(X509Certificate2 cert)
        {
            try
            {
                string subject = cert.Subject;
                // The "S=" form is tried first and then "ST="; the value runs up to the next
                // comma.
                var stMatch = System.Text.RegularExpressions.Regex.Match(subject, @"\bS\s*=\s*([^,]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (!stMatch.Success)
                {
                    stMatch = System.Text.RegularExpressions.Regex.Match(subject, @"\bST\s*=\s*([^,]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }

                if (stMatch.Success)
                {
                    // Uppercased before the accent removal, so both "Goiás" and "GOIÁS" reach the
                    // dictionary as "GOIAS".
                    string state = stMatch.Groups[1].Value.Trim().ToUpper();
                    var ufDict = new Dictionary<string, string>
                    {
                        {"RO", "11"}, {"RONDONIA", "11"},
                        {"AC", "12"}, {"ACRE", "12"},
                        {"AM", "13"}, {"AMAZONAS", "13"},
                        {"RR", "14"}, {"RORAIMA", "14"},
                        {"PA", "15"}, {"PARA", "15"},
                        {"AP", "16"}, {"AMAPA", "16"},
                        {"TO", "17"}, {"TOCANTINS", "17"},
                        {"MA", "21"}, {"MARANHAO", "21"},
                        {"PI", "22"}, {"PIAUI", "22"},
                        {"CE", "23"}, {"CEARA", "23"},
                        {"RN", "24"}, {"RIO GRANDE DO NORTE", "24"},
                        {"PB", "25"}, {"PARAIBA", "25"},
                        {"PE", "26"}, {"PERNAMBUCO", "26"},
                        {"AL", "27"}, {"ALAGOAS", "27"},
                        {"SE", "28"}, {"SERGIPE", "28"},
                        {"BA", "29"}, {"BAHIA", "29"},
                        {"MG", "31"}, {"MINAS GERAIS", "31"}, {"MINAS", "31"},
                        {"ES", "32"}, {"ESPIRITO SANTO", "32"},
                        {"RJ", "33"}, {"RIO DE JANEIRO", "33"},
                        {"SP", "35"}, {"SAO PAULO", "35"},
                        {"PR", "41"}, {"PARANA", "41"},
                        {"SC", "42"}, {"SANTA CATARINA", "42"},
                        {"RS", "43"}, {"RIO GRANDE DO SUL", "43"},
                        {"MS", "50"}, {"MATO GROSSO DO SUL", "50"},
                        {"MT", "51"}, {"MATO GROSSO", "51"},
                        {"GO", "52"}, {"GOIAS", "52"},
                        {"DF", "53"}, {"DISTRITO FEDERAL", "53"}
                    };

                    string stateAsciiUpper = RemoverAcentos(state);
                    if (ufDict.TryGetValue(stateAsciiUpper, out string? cUF) && cUF != null)
                    {
                        return cUF;
                    }
                }
            }
            catch { }
            // Reached when no state attribute is found, the name is not in the table, or anything
            // throws.
            return "35"; // Fallback padrão SP
        }

        /// <summary>
        /// Removes accents by splitting each letter into base and combining mark (FormD), dropping
        /// the marks and recombining. Example: "PARANÁ" becomes "PARANA". Null or empty input
        /// returns "".
        /// </summary>
        private static string RemoverAcentos(string texto)
        {
            if (string.IsNullOrEmpty(texto)) return "";
            var normalized = texto.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (var c in normalized)
            {
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Guesses whether the private key lives on a smart card or USB token. It returns false
        /// when there is no RSA key, when the key is of any other type, or when inspection throws.
        /// The result only narrows the TLS versions offered.
        /// </summary>
        private static bool EhCertificadoHardware(X509Certificate2 cert)
        {
            if (cert == null) return false;
            try
            {
                // The using disposes only this key handle, not the certificate.
                using var rsa = cert.GetRSAPrivateKey();
                if (rsa == null) return false;

                // Tenta obter informações da chave via CryptoAPI/CNG
                if (rsa is RSACng rsaCng)
                {
                    // For CNG keys the decision rests only on substrings of the storage provider's
                    // name, compared without regard to case.
                    var keyInfo = rsaCng.Key;
                    string providerName = keyInfo.Provider?.Provider ?? "";
                    
                    // Hardwares costumam usar providers como "ePass2003 CSP (SafeSign)", "Microsoft Smart Card Key Storage Provider", etc.
                    if (providerName.Contains("Smart Card", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("Reader", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("ePass", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("SafeSign", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("Token", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("Gemplus", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("Gemalto", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("Card", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("SCard", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("SafeNet", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("Watchdata", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("GD Burti", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("eToken", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                else if (rsa is RSACryptoServiceProvider rsaCsp)
                {
                    // For CryptoAPI keys the container's own HardwareDevice flag is checked first,
                    // then the same kind of provider-name match.
                    if (rsaCsp.CspKeyContainerInfo.HardwareDevice)
                    {
                        return true;
                    }

                    string providerName = rsaCsp.CspKeyContainerInfo.ProviderName ?? "";
                    if (providerName.Contains("Smart Card", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("ePass", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("SafeSign", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("Token", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("Card", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("SCard", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("SafeNet", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("Watchdata", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("GD Burti", StringComparison.OrdinalIgnoreCase) ||
                        providerName.Contains("eToken", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Valida o dígito verificador do CPF executando o algoritmo oficial.
        /// </summary>
        private static bool ValidarCpf(string cpf)
        {
            // Anything that is not exactly 11 characters fails, so the CPF must already be digits
            // only; a non-digit character makes int.Parse throw.
            if (string.IsNullOrEmpty(cpf) || cpf.Length != 11) return false;
            // Repeated-digit strings such as "11111111111" are rejected, even though they would
            // pass the check-digit arithmetic.
            if (new string(cpf[0], 11) == cpf) return false;

            int[] multiplicador1 = new int[] { 10, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] multiplicador2 = new int[] { 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 };
            string tempCpf = cpf.Substring(0, 9);
            int soma = 0;

            for (int i = 0; i < 9; i++)
                soma += int.Parse(tempCpf[i].ToString()) * multiplicador1[i];

            // Example: the digits 111444777 give a weighted sum of 162, and 162 % 11 = 8, so the
            // first check digit is 11 - 8 = 3. A remainder of 0 or 1 gives 0.
            int mod1 = soma % 11;
            if (mod1 < 2) mod1 = 0; else mod1 = 11 - mod1;

            string digito = mod1.ToString();
            tempCpf = tempCpf + digito;
            soma = 0;

            for (int i = 0; i < 10; i++)
                soma += int.Parse(tempCpf[i].ToString()) * multiplicador2[i];

            // Continuing the example, 1114447773 weighted 11 down to 2 sums to 204, and 204 % 11 =
            // 6, so the second digit is 5 and "11144477735" is valid.
            int mod2 = soma % 11;
            if (mod2 < 2) mod2 = 0; else mod2 = 11 - mod2;

            digito = digito + mod2.ToString();
            return cpf.EndsWith(digito);
        }

        /// <summary>
        /// Verifica se o certificado é um e-CPF.
        /// </summary>
        private static bool EhCertificadoCpf(X509Certificate2 cert)
        {
            return CertificadoHelper.EhCertificadoCpf(cert);
        }

        /// <summary>
        /// Extrai o CPF do certificado e-CPF.
        /// </summary>
        private static string? ExtrairCpfDoCertificado(X509Certificate2 cert)
        {
            return CertificadoHelper.ExtrairCpf(cert);
        }

        /// <summary>
        /// Returns the trimmed text of the first element with this name, or "". It matches the name
        /// as written, prefix included, unlike GetNode, which ignores namespaces through
        /// local-name().
        /// </summary>
        private static string ObterTextoNo(XmlDocument doc, string localName)
        {
            var nodes = doc.GetElementsByTagName(localName);
            if (nodes.Count > 0)
            {
                return nodes[0]?.InnerText?.Trim() ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Decodes base64 and then gunzips. The reader detects the text encoding from a byte-order
        /// mark and otherwise uses UTF-8. Invalid base64 or gzip data throws to the caller.
        /// </summary>
        private static string DescompactarGzipBase64(string base64Gzip)
        {
            byte[] gzipBytes = Convert.FromBase64String(base64Gzip);
            using var ms = new MemoryStream(gzipBytes);
            using var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
            using var sr = new StreamReader(gzip);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Pulls display fields from either a full NF-e (nfeProc) or a summary (resNFe). Each out
        /// value keeps its default ("---", 0, "Entrada", "Concluído") when its element is missing.
        /// tipo depends on cnpjEmpresa, which may be empty when the caller decides ownership
        /// itself.
        /// </summary>
        private void ParseNfeXml(string xml, string cnpjEmpresa, out string chave, out string numero, out string dataEmissao, out string prestadorCnpj, out string prestadorNome, out string tomadorCnpj, out string tomadorNome, out decimal valor, out string tipo, out string status)
        {
            chave = "---";
            numero = "---";
            dataEmissao = "---";
            prestadorCnpj = "---";
            prestadorNome = "---";
            tomadorCnpj = "---";
            tomadorNome = "---";
            valor = 0;
            tipo = "Entrada";
            status = "Concluído";

            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);

            // Se for resNFe (resumo)
            if (GetNode("resNFe", ref doc) != null)
            {
                // A summary has no recipient block, so the counterparty fields are filled from the
                // company passed in and from App.CurrentCompany.
                var resNode = GetNode("resNFe", ref doc);
                chave = GetNodeText(resNode, "chNFe", "---");
                // The fallback is evaluated first, so the CPF is used only when the summary has no
                // CNPJ.
                prestadorCnpj = GetNodeText(resNode, "CNPJ", GetNodeText(resNode, "CPF", "---"));
                prestadorNome = GetNodeText(resNode, "xNome", "---");
                
                string dtEmi = GetNodeText(resNode, "dhEmi", "---");
                if (DateTimeOffset.TryParse(dtEmi, out var dt)) dataEmissao = dt.ToString("dd/MM/yyyy");
                
                // The dot is replaced with a comma before parsing as pt-BR, so "1234.56" becomes
                // "1234,56" whatever the machine's culture. A failed parse leaves valor at 0.
                decimal.TryParse(GetNodeText(resNode, "vNF", "0").Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out valor);
                string cSit = GetNodeText(resNode, "cSitNFe", "---");
                // "3" is the only summary situation mapped to a status here; every other value
                // stays "Concluído".
                if (cSit == "3") status = "Cancelado";
                
                // resNFe é inerentemente a visão do destinatário/emitente, mas a SEFAZ diz que somos o DEST.
                // Isso pode confundir na tela, mas é o padrão da API.
                tomadorCnpj = cnpjEmpresa;
                // Falls back to the literal "Minha Empresa" when no company is active.
                tomadorNome = App.CurrentCompany?.RazaoSocial ?? "Minha Empresa";
                tipo = "Entrada";
                return;
            }

            // GetNode searches the whole document and takes the first match, and GetNodeText
            // searches below it; a missing ide gives "---" for the number.
            var ide = GetNode("ide", ref doc);
            numero = GetNodeText(ide, "nNF", "---");

            string dtEmissao = GetNodeText(ide, "dhEmi", GetNodeText(ide, "dEmi", ""));
            // dhEmi is tried before dEmi. Full timestamps are parsed as a whole, and otherwise the
            // first 10 characters are parsed as a date; if both fail, "---" stays.
            if (DateTimeOffset.TryParse(dtEmissao, out var dtFull)) dataEmissao = dtFull.ToString("dd/MM/yyyy");
            else if (dtEmissao.Length >= 10 && DateTime.TryParse(dtEmissao.Substring(0, 10), out var dtOnlyDate)) dataEmissao = dtOnlyDate.ToString("dd/MM/yyyy");

            var infNFe = GetNode("infNFe", ref doc);
            // The key comes from the infNFe Id attribute; an Id without the "NFe" prefix leaves
            // the key as "---".
            if (infNFe?.Attributes?["Id"] != null)
            {
                string idAttr = infNFe.Attributes["Id"]?.Value ?? "";
                if (idAttr.StartsWith("NFe")) chave = idAttr.Substring(3);
            }

            var emit = GetNode("emit", ref doc);
            prestadorNome = GetNodeText(emit, "xNome", "---");
            prestadorCnpj = GetNodeText(emit, "CNPJ", GetNodeText(emit, "CPF", "---"));

            var dest = GetNode("dest", ref doc);
            tomadorNome = GetNodeText(dest, "xNome", "---");
            tomadorCnpj = GetNodeText(dest, "CNPJ", GetNodeText(dest, "CPF", "---"));

            // total is preferred over ICMSTot; vNF is read from the first match below whichever is
            // found.
            var total = GetNode("total", ref doc) ?? GetNode("ICMSTot", ref doc);
            decimal.TryParse(GetNodeText(total, "vNF", "0").Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out valor);

            string cnpjLimpoEmpresa = new string(cnpjEmpresa.Where(char.IsDigit).ToArray());
            string emitCnpjLimpo = new string(prestadorCnpj.Where(char.IsDigit).ToArray());
            
            // Both sides are compared digits-only. Example: emitter "12.345.678/0001-90" and
            // company "12345678000190" give "Saída". An empty company CNPJ only matches an emitter
            // with no digits.
            if (emitCnpjLimpo.Equals(cnpjLimpoEmpresa, StringComparison.OrdinalIgnoreCase))
            {
                tipo = "Saída";
            }
            else
            {
                tipo = "Entrada";
            }

            // Only a protocol status of "101" marks the note "Cancelado"; documents without
            // protNFe keep "Concluído".
            var protNFe = GetNode("protNFe", ref doc);
            if (protNFe != null)
            {
                string cSt = GetNodeText(protNFe, "cStat", "---");
                if (cSt == "101") status = "Cancelado";
            }
        }

        /// <summary>
        /// Reads the note key and event type from an NF-e event. A missing element gives "" because
        /// ObterTextoNo is used, so the "---" defaults survive only until the XML loads.
        /// </summary>
        private void ParseEventoXml(string xml, out string chave, out string tipoDoc, out bool ehCancelamento)
        {
            chave = "---";
            tipoDoc = "EVENTO";
            ehCancelamento = false;

            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);

            chave = ObterTextoNo(doc, "chNFe");
            tipoDoc = ObterTextoNo(doc, "tpEvento");

            // The type code check is exact, while the other two checks look for the text anywhere
            // in the raw XML, with "CANCEL" matched case-sensitively.
            if (tipoDoc == "110111" || xml.Contains("101101") || xml.Contains("CANCEL"))
            {
                ehCancelamento = true;
            }
        }

        /// <summary>
        /// Pulls display fields from an NFS-e trying several layout names for each field; the first
        /// name found wins. The whole body is in a catch-all, so a parse failure leaves the
        /// defaults, or whatever was set before the failure. tipoNota is "Prestados" only when the
        /// provider's CNPJ equals cnpjConsulta.
        /// </summary>
        private static void ExtrairDadosXmlNfse(string xmlContent, out string numero, out string dataEmissao, out string valor, out string prestadorCnpj, out string prestadorNome, out string tomadorCnpj, out string tomadorNome, out string tipoNota, out string notaSubstituida, string cnpjConsulta)
        {
            numero = "?"; dataEmissao = "?"; valor = "0,00"; prestadorCnpj = ""; prestadorNome = "Desconhecido";
            tomadorCnpj = ""; tomadorNome = "Desconhecido"; tipoNota = "Tomados"; notaSubstituida = "";

            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xmlContent);

                // The first match anywhere in the document is used, in the order listed.
                var nNFSeNode = GetNode("nNFSe", ref doc) ?? GetNode("nDPS", ref doc) ?? GetNode("numero", ref doc);
                if (nNFSeNode != null) numero = nNFSeNode.InnerText.Trim();

                var dhNode = GetNode("dhEmi", ref doc) ?? GetNode("dhEmit", ref doc) ?? GetNode("dhGer", ref doc) ?? GetNode("dataEmissao", ref doc);
                if (dhNode != null) 
                {
                    string dt = dhNode.InnerText.Trim();
                    // Full timestamps become dd/MM/yyyy. If parsing fails, the first 10 characters
                    // are tried, and if that also fails the raw text is kept.
                    if (DateTimeOffset.TryParse(dt, out var dtFull)) dataEmissao = dtFull.ToString("dd/MM/yyyy");
                    else if (dt.Length >= 10) 
                    {
                        if (DateTime.TryParse(dt.Substring(0, 10), out var dtOnlyDate)) dataEmissao = dtOnlyDate.ToString("dd/MM/yyyy");
                        else dataEmissao = dt;
                    }
                    else dataEmissao = dt;
                }

                var vServNode = GetNode("vServ", ref doc) ?? GetNode("vServico", ref doc) ?? GetNode("valServicos", ref doc);
                if (vServNode != null) 
                {
                    string v = vServNode.InnerText.Trim();
                    // Tries the comma form as pt-BR first, then the invariant culture. A successful
                    // parse is reformatted with "C2" in the current culture; otherwise the raw text
                    // is kept.
                    if (decimal.TryParse(v.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out decimal valorDecimal) || decimal.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out valorDecimal))
                        valor = valorDecimal.ToString("C2");
                    else
                        valor = v;
                }

                // emit is tried before prest, so the name fallback below runs only when there is
                // no emit element at all.
                var prestNode = doc.SelectSingleNode("//*[local-name()='emit']") ?? doc.SelectSingleNode("//*[local-name()='prest']") ?? doc.SelectSingleNode("//*[local-name()='prestador']");
                if (prestNode != null)
                {
                    prestadorCnpj = prestNode.SelectSingleNode(".//*[local-name()='CNPJ']")?.InnerText.Trim() ?? "";
                    var prestNomeNode = prestNode.SelectSingleNode(".//*[local-name()='xNome']") ?? prestNode.SelectSingleNode(".//*[local-name()='razSocial']") ?? prestNode.SelectSingleNode(".//*[local-name()='nome']");
                    // This branch only runs when there is no emit element, so the lookup inside it
                    // finds nothing and the name stays "Desconhecido".
                    if (prestNomeNode == null && prestNode.LocalName == "prest")
                    {
                        var emitNode = doc.SelectSingleNode("//*[local-name()='emit']");
                        if (emitNode != null)
                        {
                            prestNomeNode = emitNode.SelectSingleNode(".//*[local-name()='xNome']") ?? emitNode.SelectSingleNode(".//*[local-name()='razSocial']") ?? emitNode.SelectSingleNode(".//*[local-name()='nome']");
                        }
                    }
                    prestadorNome = prestNomeNode?.InnerText.Trim() ?? "Desconhecido";
                }
                else
                {
                    // With no provider block the first CNPJ anywhere in the document is used,
                    // which can belong to another party.
                    prestadorCnpj = GetNode("CNPJ", ref doc)?.InnerText.Trim() ?? "";
                }

                var tomaNode = doc.SelectSingleNode("//*[local-name()='toma']") ?? doc.SelectSingleNode("//*[local-name()='tomador']");
                if (tomaNode != null)
                {
                    // The taker may be a CNPJ or a CPF; the provider above is read as a CNPJ only.
                    tomadorCnpj = (tomaNode.SelectSingleNode(".//*[local-name()='CNPJ']") ?? tomaNode.SelectSingleNode(".//*[local-name()='CPF']"))?.InnerText.Trim() ?? "";
                    var tomaNomeNode = tomaNode.SelectSingleNode(".//*[local-name()='xNome']") ?? tomaNode.SelectSingleNode(".//*[local-name()='razSocial']") ?? tomaNode.SelectSingleNode(".//*[local-name()='nome']");
                    tomadorNome = tomaNomeNode?.InnerText.Trim() ?? "Desconhecido";
                }

                string cnpjLimpoConsulta = new string(cnpjConsulta.Where(char.IsDigit).ToArray());
                string prestLimpo = new string(prestadorCnpj.Where(char.IsDigit).ToArray());
                
                // An empty provider CNPJ never counts as a match, so notes without one are filed
                // under Tomados.
                if (!string.IsNullOrEmpty(prestLimpo) && prestLimpo.Equals(cnpjLimpoConsulta, StringComparison.OrdinalIgnoreCase))
                {
                    tipoNota = "Prestados";
                }
                else
                {
                    tipoNota = "Tomados";
                }

                // The replaced note's key is stored as text; "" means none was found.
                var substNode = ObterNoNotaSubstituida(doc);
                if (substNode != null) notaSubstituida = substNode.InnerText.Trim();
            }
            catch (Exception) { }
        }

        /// <summary>The replaced note's key, under any of the names the NFS-e layouts give it; the DANFSe reads it the same way.</summary>
        internal static XmlNode? ObterNoNotaSubstituida(XmlDocument doc)
        {
            // Returns null when none of the names is present.
            return GetNode("chNFSeSubst", ref doc) ?? doc.SelectSingleNode("//*[local-name()='subst']/*[local-name()='chNFSeSubst']") ?? GetNode("NfseSubstituida", ref doc) ?? GetNode("chNfseSubst", ref doc) ?? GetNode("chSubstda", ref doc) ?? doc.SelectSingleNode("//*[local-name()='subst']/*[local-name()='chSubstda']");
        }

        /// <summary>
        /// Decides whether an NFS-e event is a cancellation from its type code or its event
        /// element. Empty input, input without any of the four codes, or unparsable XML gives
        /// false.
        /// </summary>
        private static bool EhEventoCancelamento(string xmlContent)
        {
            if (string.IsNullOrEmpty(xmlContent)) return false;

            try
            {
                // A cheap text check skips XML parsing for events that cannot match any of the
                // codes.
                if (!xmlContent.Contains("101101") && !xmlContent.Contains("101102") && !xmlContent.Contains("101103") && !xmlContent.Contains("105102"))
                {
                    return false;
                }

                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xmlContent);

                // The type element may be named tpEvento, tpEvt or cEvt, and only the first one
                // found is compared.
                var tpEventoNode = doc.SelectSingleNode("//*[local-name()='tpEvento']") ?? doc.SelectSingleNode("//*[local-name()='tpEvt']") ?? doc.SelectSingleNode("//*[local-name()='cEvt']");
                if (tpEventoNode != null)
                {
                    string val = tpEventoNode.InnerText.Trim();
                    if (val == "101101" || val == "101102" || val == "101103" || val == "105102")
                    {
                        return true;
                    }
                }

                // If the type element is missing or holds another code, the presence of an element
                // named after one of the codes is enough.
                var e101101 = doc.SelectSingleNode("//*[local-name()='e101101']");
                var e101102 = doc.SelectSingleNode("//*[local-name()='e101102']");
                var e101103 = doc.SelectSingleNode("//*[local-name()='e101103']");
                var e105102 = doc.SelectSingleNode("//*[local-name()='e105102']");

                if (e101101 != null || e101102 != null || e101103 != null || e105102 != null)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Sends the timestamped entry to subscribers and appends it to a per-day file under the
        /// user's application-data folder. Any file error is swallowed, so logging never throws.
        /// </summary>
        private void Log(string message)
        {
            string entry = $"[{DateTime.Now:dd/MM/yyyy HH:mm:ss}] {message}";
            // Subscribers run synchronously on the calling thread, before the file write.
            OnLogMessage?.Invoke(entry);

            // Adiciona log em disco silenciosamente em background
            try
            {
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalmeVo", "SolreRio", "Logs");
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                
                // The file name comes from the current date, so entries roll over to a new file at
                // midnight.
                string logFile = Path.Combine(logDir, $"monitor_log_{DateTime.Now:yyyyMMdd}.txt");
                // Serializes appends from the loop, manual runs and other threads so their lines
                // do not interleave.
                lock (_logLock)
                {
                    File.AppendAllText(logFile, entry + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs and then raises the success event; the event fires only when at least one document
        /// was downloaded.
        /// </summary>
        private void TriggerSincronizacaoSucesso(string cnpj, string message)
        {
            Log($"Sincronização com sucesso: {message}");
            OnSincronizacaoSucesso?.Invoke(cnpj, message);
        }

        /// <summary>
        /// Returns the first element anywhere in the document whose local name matches, whatever
        /// its namespace. The ref parameter is never reassigned.
        /// </summary>
        private static XmlNode? GetNode(string localName, ref XmlDocument doc)
        {
            return doc.SelectSingleNode($"//*[local-name()='{localName}']");
        }

        /// <summary>
        /// Only descendants of parent are searched, never parent itself. A null parent or a missing
        /// element returns defaultVal, and a found element returns its trimmed text, which may be
        /// "".
        /// </summary>
        internal static string GetNodeText(XmlNode? parent, string localName, string defaultVal = "---")
        {
            var node = GetDescendantNode(parent, localName);
            return node?.InnerText?.Trim() ?? defaultVal;
        }

        /// <summary>
        /// Uses ".//" so the search stays below xmlNode. A null node gives null.
        /// </summary>
        internal static XmlNode? GetDescendantNode(XmlNode? xmlNode, string localName)
        {
            return xmlNode?.SelectSingleNode($".//*[local-name()='{localName}']");
        }
    }
}
