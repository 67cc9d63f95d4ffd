/*
 * Builds a fixed user manual as an A4 PDF with QuestPDF and writes it to the path it is given.
 * GerarManualPdf declares one page template with a footer that repeats on every page and a single
 * content column. Each manual section is one item of that column, so the text flows onto as many
 * pages as it needs. The sections are built only through the small helpers at the end (headings,
 * paragraphs, numbered or bulleted steps, labeled answers and colored callout boxes), and these
 * share the color constants declared at the top. No state is kept between calls, and each call
 * rebuilds the whole document from literal text.
 */
using System;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SolreRio.Services;

/// <summary>
/// Holds no mutable state: every member is either a string constant or a static method that appends
/// items to a ColumnDescriptor it receives.
/// </summary>
public static class ManualPdfGenerator
{
    // ══════════════════════════════════════════════════════════════
    // Paleta de cores — identidade do aplicativo
    // ══════════════════════════════════════════════════════════════
    private const string Azul      = "#2563EB";
    /// <summary>
    /// AzulTitulo styles section headings, the summary header, the cover subtitle and the labels
    /// written by Q. Azul, just above, styles the cover title, the summary numbers and step
    /// markers.
    /// </summary>
    private const string AzulTitulo= "#1E40AF";
    /// <summary>
    /// Cinza1 is the page-wide default text color, and the helpers also set it explicitly on body
    /// text.
    /// </summary>
    private const string Cinza1    = "#334155";
    /// <summary>
    /// Cinza2 is reserved for secondary text such as the footer and the cover's small captions.
    /// </summary>
    private const string Cinza2    = "#64748B";

    /// <summary>
    /// Each palette group is a background, border and text triple that is passed together to Box;
    /// this amber group is the one used by W.
    /// </summary>
    private const string AmBg  = "#FFFBEB";   // âmbar suave
    private const string AmBd  = "#F59E0B";
    private const string AmTx  = "#92400E";

    /// <summary>
    /// Red triple, used only by X for irreversible-operation warnings.
    /// </summary>
    private const string VmBg  = "#FEF2F2";   // vermelho suave
    private const string VmBd  = "#EF4444";
    private const string VmTx  = "#991B1B";

    /// <summary>
    /// Green triple, used only by Win for recommendation boxes.
    /// </summary>
    private const string VdBg  = "#ECFDF5";   // verde suave
    private const string VdBd  = "#059669";
    private const string VdTx  = "#065F46";

    // ══════════════════════════════════════════════════════════════
    // Entrypoint
    // ══════════════════════════════════════════════════════════════
    public static void GerarManualPdf(string pdfCaminho)
    {
        // The license is assigned before the document is built, because QuestPDF refuses to render
        // without a configured license type.
        QuestPDF.Settings.License = LicenseType.Community;

        // Document.Create only records the layout lambdas. They run when GeneratePdf at the end
        // renders the file, so any layout error or any failure to write pdfCaminho surfaces from
        // that final call.
        Document.Create(container =>
        {
            // A single page template is enough: QuestPDF repeats it, footer included, for as many
            // pages as the content column overflows into.
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // Margins use explicit centimetres, while every other size in this file uses
                // QuestPDF's default unit of points.
                page.MarginTop(1.8f, Unit.Centimetre);
                page.MarginBottom(1.5f, Unit.Centimetre);
                page.MarginHorizontal(1.8f, Unit.Centimetre);
                page.PageColor(Colors.White);
                // This default style applies to any text that does not override it. Most helpers
                // set size and color again explicitly, so editing this line mainly affects text
                // built without a helper.
                page.DefaultTextStyle(x => x.FontSize(9.5f).FontFamily("Arial").FontColor(Cinza1));

                // ── Rodapé minimalista ────────────────────────────
                page.Footer().PaddingTop(6).Row(r =>
                {
                    // The footer row is split into two equal relative halves: the manual title on
                    // the left and a right-aligned page counter on the right.
                    r.RelativeItem(1).Text("Manual do Usuário — Peldenor NFe/NFSe")
                        .FontSize(7.5f).FontColor(Cinza2);
                    r.RelativeItem(1).AlignRight().Text(t =>
                    {
                        // The counter is built from spans, and CurrentPageNumber and TotalPages
                        // are placeholders that QuestPDF fills in per page while rendering, giving
                        // text such as "Página 3 de 7". Each span repeats the size and color so
                        // the counter matches the left half.
                        t.Span("Página ").FontSize(7.5f).FontColor(Cinza2);
                        t.CurrentPageNumber().FontSize(7.5f).FontColor(Cinza2);
                        t.Span(" de ").FontSize(7.5f).FontColor(Cinza2);
                        t.TotalPages().FontSize(7.5f).FontColor(Cinza2);
                    });
                });

                // Every section below is one direct item of this column, so the 14-point spacing
                // set next separates the cover, the summary and each section from one another.
                page.Content().Column(doc =>
                {
                    doc.Spacing(14f);

                    // ──────────────────────────────────────────────
                    // CAPA
                    // ──────────────────────────────────────────────
                    doc.Item().Border(1).BorderColor(Colors.Grey.Darken2).Background("#F8FAFC").Padding(20).Column(c =>
                    {
                        // The cover row gives the text block on the left all the width left over
                        // after the fixed 80-point cell on the right.
                        c.Item().Row(r =>
                        {
                            r.RelativeItem(1).Column(col =>
                            {
                                col.Item().Text("Peldenor NFe/NFSe").FontSize(24).Bold().FontColor(Azul);
                                col.Item().Text("Manual do Usuário").FontSize(13).Bold().FontColor(AzulTitulo);
                                col.Item().PaddingTop(4).Text("Extrator e Gerenciador de Notas Fiscais Eletrônicas")
                                          .FontSize(9).FontColor(Cinza2);
                            });
                            // ConstantItem(80) reserves a fixed width for the version label and
                            // caption, centered both ways inside that cell.
                            r.ConstantItem(80).AlignCenter().AlignMiddle().Column(col =>
                            {
                                col.Item().AlignCenter().Text("v1.1.0").Bold().FontSize(12).FontColor(Azul);
                                col.Item().AlignCenter().Text("TalmeVo").FontSize(7.5f).FontColor(Cinza2);
                            });
                        });
                    });

                    // ──────────────────────────────────────────────
                    // SUMÁRIO
                    // ──────────────────────────────────────────────
                    doc.Item().Border(1).BorderColor(Colors.Grey.Lighten1).Column(s =>
                    {
                        // Tinted header strip of the summary box. The bordered item below draws a
                        // top rule that separates it from the list.
                        s.Item().Background("#EFF6FF").PaddingHorizontal(12).PaddingVertical(6)
                         .Text("SUMÁRIO").Bold().FontSize(8f).FontColor(AzulTitulo);
                        s.Item().BorderTop(1).BorderColor(Colors.Grey.Lighten1).Padding(12).Column(c =>
                        {
                            // A 3-point spacing keeps the summary lines compact compared with the
                            // 14-point gap between sections.
                            c.Spacing(3);
                            // Summary entries are plain literals with no link to the sections.
                            // Each number and title here must be kept in step by hand with the
                            // matching H call: for example, renaming section 6 means editing both
                            // this list and the H call of section 6.
                            Lin(c, "1", "Instalação do Aplicativo");
                            Lin(c, "2", "Acesso ao Sistema (Login)");
                            Lin(c, "3", "Tela Principal e Navegação");
                            Lin(c, "4", "Módulo de NF-e (Notas de Produtos)");
                            Lin(c, "5", "Módulo de NFS-e (Notas de Serviços)");
                            Lin(c, "6", "Configurações e Ambiente");
                            Lin(c, "7", "Rotina de Backup e Restauração");
                            Lin(c, "8", "Resolução de Problemas Comuns");
                            Lin(c, "9", "Monitor de Sincronismo Automático e Logs");
                        });
                    });

                    // ──────────────────────────────────────────────
                    // 1. INSTALAÇÃO
                    // ──────────────────────────────────────────────
                    doc.Item().Column(sec =>
                    {
                        // Each section opens with H, which prints the number and title and a rule
                        // beneath them.
                        H(sec, "1", "Instalação do Aplicativo");
                        B(sec, "");

                        // Step numbers are literal markers passed to St; nothing numbers them
                        // automatically, so inserting a step means renumbering the following
                        // calls.
                        St(sec, "1.", "Obtenha o arquivo instalador SolreRio_Setup.exe.");
                        St(sec, "2.", "Dê um duplo clique para iniciar o assistente de instalação.");
                        St(sec, "3.", "Escolha o diretório de destino. A pasta padrão recomendada é C:\\TalmeVo\\SolreRio, garantindo que o sistema tenha permissão total de gravação para os arquivos de notas e o banco de dados local.");
                        St(sec, "4.", "Marque a opção de criar atalho na Área de Trabalho e clique em Instalar.");
                        St(sec, "5.", "Ao finalizar, clique em Concluir. O sistema iniciará automaticamente.");
                    });

                    // ──────────────────────────────────────────────
                    // 2. ACESSO AO SISTEMA (LOGIN)
                    // ──────────────────────────────────────────────
                    doc.Item().Column(sec =>
                    {
                        H(sec, "2", "Acesso ao Sistema (Login)");
                        B(sec, "");
                        B(sec, "");

                        // Bullets and numbers share the same 22-point marker cell in St, so
                        // bulleted and numbered text start at the same left edge.
                        St(sec, "•", "Clique no campo CNPJ para abrir a lista suspensa e selecione um CNPJ cadastrado anteriormente, ou");
                        St(sec, "•", "Digite um novo CNPJ (a máscara de pontuação será aplicada automaticamente).");
                        P(sec, "");
                        B(sec, "");

                        St(sec, "1.", "Selecione a opção Usuário.");
                        St(sec, "2.", "Digite ou selecione o CNPJ da empresa a partir do histórico.");
                        St(sec, "3.", "Insira a Senha de acesso fornecida pela TalmeVo.");
                        St(sec, "4.", "Clique em Entrar.");
                        P(sec, "");
                        B(sec, "");

                        St(sec, "1.", "Selecione a opção Escritório.");
                        St(sec, "2.", "Digite ou selecione o CNPJ do escritório e insira a Senha.");
                        St(sec, "3.", "Clique em Entrar.");
                        St(sec, "4.", "Uma nova janela listando todas as empresas vinculadas ao escritório será aberta.");
                        St(sec, "5.", "Selecione a empresa desejada (duplo clique ou selecione e clique em Acessar).");

                        // The embedded newline in the body string becomes a line break inside the
                        // callout, which gives two separate statements in one box.
                        W(sec, "Segurança contra Acesso Não Autorizado",
                            "Validação de CNPJ: O sistema valida matematicamente o CNPJ antes de conectar à API.\nBloqueio Temporário (Força Bruta): Após 5 senhas erradas consecutivas, o login fica bloqueado por 60 segundos.");
                    });

                    // ──────────────────────────────────────────────
                    // 3. TELA PRINCIPAL E NAVEGAÇÃO
                    // ──────────────────────────────────────────────
                    doc.Item().Column(sec =>
                    {
                        H(sec, "3", "Tela Principal e Navegação");
                        B(sec, "");

                        St(sec, "1.", "NF-e (Notas de Produtos): Abre o painel de gerenciamento de Notas Fiscais Eletrônicas (Modelo 55).");
                        St(sec, "2.", "NFS-e (Notas de Serviços): Abre o painel de gerenciamento de Notas Fiscais de Serviços Eletrônicas (Padrão Nacional).");
                        St(sec, "3.", "Configurações: Abre a central de backups e alteração de ambiente (Produção/Homologação).");
                        P(sec, "");

                        St(sec, "•", "Logado como Cliente: Ao fechar a janela principal, a sessão é encerrada e o sistema retorna à tela de Login.");
                        St(sec, "•", "Logado como Escritório: Ao fechar, o sistema exibe a janela de Seleção de Empresas para alternar rapidamente de cliente sem redigitar a senha.");
                        St(sec, "•", "Fechar o Aplicativo por Completo: Feche a tela de login ou clique em Cancelar na seleção de empresas.");
                    });

                    // ──────────────────────────────────────────────
                    // 4. NF-e
                    // ──────────────────────────────────────────────
                    doc.Item().Column(sec =>
                    {
                        H(sec, "4", "Módulo de NF-e (Notas de Produtos)");
                        B(sec, "");
                        P(sec, "");

                        St(sec, "1.", "Clique em EFETUAR CONSULTA NA SEFAZ (API) no painel superior.");
                        St(sec, "2.", "O sistema fará a conexão segura e trará os novos registros disponíveis para o seu CNPJ.");
                        St(sec, "3.", "A barra de progresso no rodapé e a mensagem de status indicarão a conclusão do processo.");
                        // An amber callout placed between the steps and the filter list, so it
                        // reads as part of the consultation steps.
                        W(sec, "Trava de Sincronismo Automático contra Bloqueios (Rejeição 656)",
                            "Se a Sincronização Automática estiver ativada nas Configurações do Sistema, o botão de consulta manual ficará travado.\nPara realizar consultas manuais e sob demanda na SEFAZ, você deve desativar temporariamente a 'Sincronização Automática' nas Configurações.");
                        P(sec, "");

                        St(sec, "•", "Filtros de Data: Preencha os campos Data Inicial e Data Final.");
                        St(sec, "•", "Tipo: Filtre entre Todos, Entradas ou Saídas.");
                        St(sec, "•", "Busca Rápida: Digite o CNPJ ou Razão Social do emitente/destinatário.");
                        St(sec, "•", "Clique em FILTRAR LOCAIS (SQLITE) para aplicar os filtros.");
                        P(sec, "");

                        St(sec, "•", "Exportar XML (ZIP): Salva todos os XMLs originais assinados das notas em um arquivo .zip.");
                        St(sec, "•", "Exportar DANFE (ZIP): Gera automaticamente os arquivos DANFE (PDF) de todas as notas do grid em um .zip.");
                        St(sec, "•", "Exportar Excel (XLSX): Planilha com Número, Data, CNPJ, Emitente/Destinatário, Chave e Valor Total.");
                        St(sec, "•", "Exportar Relatório PDF: Relatório de controle formatado e pronto para impressão.");
                    });

                    // ──────────────────────────────────────────────
                    // 5. NFS-e
                    // ──────────────────────────────────────────────
                    doc.Item().Column(sec =>
                    {
                        H(sec, "5", "Módulo de NFS-e (Notas de Serviços)");
                        B(sec, "");
                        P(sec, "");

                        St(sec, "1.", "Clique em EFETUAR CONSULTA NA API (ADN) no painel superior.");
                        St(sec, "2.", "O sistema consultará as notas emitidas contra o seu CNPJ ou por ele.");
                        St(sec, "3.", "Os XMLs e PDFs de visualização (DANFSe) correspondentes serão baixados localmente.");
                        P(sec, "");

                        St(sec, "•", "Filtros de Data: Insira as datas de início e fim desejadas.");
                        St(sec, "•", "Situação: Filtre entre Todos, Concluídos ou Cancelados.");
                        St(sec, "•", "Busca Rápida: Digite o nome ou CNPJ do tomador/prestador.");
                        St(sec, "•", "Clique em FILTRAR LOCAIS (SQLITE) para atualizar a listagem.");
                        P(sec, "");

                        St(sec, "•", "Detecção no Grid: A coluna NOTA SUBSTITUÍDA exibirá a chave da nota anterior que foi substituída.");
                        // The escaped quotes print literally around the status name in the PDF.
                        St(sec, "•", "Cancelamento Automático: O sistema processa eventos de substituição (código 105102 ou 101102) e altera o status da nota antiga para \"Cancelado\" no SQLite local.");
                        St(sec, "•", "Visualização no PDF (DANFSe): O quadro de Informações Complementares destaca qual nota foi substituída.");
                        // Literal text only; the Excel column position described here is not
                        // checked against any export code in this method.
                        St(sec, "•", "Exportação no Excel: A coluna Nota Substituída é gerada na 9ª posição da planilha para facilitar a auditoria contábil.");
                        P(sec, "");

                        // The square brackets are literal characters of the rendered text, not a
                        // placeholder that is filled in here.
                        St(sec, "•", "NFS-e GOV.br (ZIP): Compacta todas as notas no padrão nacional. O sistema sugere o nome no formato [CNPJ]_nfseGovBr.zip.");
                        St(sec, "•", "Exportar XML (ZIP), Excel (XLSX) e Relatório PDF: Extrai os arquivos brutos, planilhas ou relatório de controle do período filtrado.");
                    });

                    // ──────────────────────────────────────────────
                    // 6. CONFIGURAÇÕES E AMBIENTE
                    // ──────────────────────────────────────────────
                    doc.Item().Column(sec =>
                    {
                        H(sec, "6", "Configurações e Ambiente");
                        B(sec, "");
                        P(sec, "");

                        St(sec, "•", "Produção: Consulta as notas com validade jurídica real e oficial da empresa.");
                        St(sec, "•", "Homologação: Utilizado para testes operacionais com notas simuladas sem validade jurídica.");
                        St(sec, "•", "Após selecionar o ambiente e salvar, o sistema reinicia as conexões do banco de dados local.");
                        P(sec, "");

                        B(sec, "");
                        P(sec, "");
                        B(sec, "");
                    });

                    // ──────────────────────────────────────────────
                    // 7. BACKUP E RESTAURAÇÃO
                    // ──────────────────────────────────────────────
                    doc.Item().Column(sec =>
                    {
                        H(sec, "7", "Rotina de Backup e Restauração");
                        B(sec, "");
                        P(sec, "");

                        St(sec, "1.", "Clique em Selecionar Pasta Destino e escolha onde o arquivo .zip será gerado (HD Externo, Pendrive ou Nuvem como OneDrive/Google Drive).");
                        St(sec, "2.", "Clique em REALIZAR BACKUP COMPLETO AGORA.");
                        St(sec, "3.", "O sistema gerará um arquivo compactado unificado contendo: todos os bancos de dados SQLite locais, arquivos de configuração (config.json) e todos os XMLs de notas fiscais baixados (NF-e e NFS-e).");
                        P(sec, "");

                        // The red box comes before the restore steps so the warning is read first.
                        X(sec, "Atenção: Operação Irreversível", "A restauração substitui TODOS os dados locais atuais pelos dados contidos no arquivo de backup selecionado. Use com cautela.");
                        // The restore steps go into a nested column with extra top padding so they
                        // stand apart from the box above. St accepts any ColumnDescriptor, which
                        // is why it also works inside this inner column.
                        sec.Item().PaddingTop(6).Column(r =>
                        {
                            St(r, "1.", "Clique em RESTAURAR DADOS (RESTORE).");
                            St(r, "2.", "Selecione o arquivo de backup .zip criado anteriormente.");
                            St(r, "3.", "Confirme a mensagem de aviso. O sistema fechará as conexões locais e aplicará os arquivos do backup.");
                        });
                        P(sec, "");

                        // Numbering restarts at 1 here because each step list is written with its
                        // own literal markers.
                        St(sec, "1.", "Marque a opção Habilitar Backup Automático.");
                        St(sec, "2.", "Defina uma pasta de destino segura.");
                        St(sec, "3.", "Escolha a frequência de execução:");
                        // The leading spaces in the marker push the bullet to the right inside the
                        // fixed 22-point cell. This gives a visual sub-level under step 3 without
                        // a separate helper.
                        St(sec, "   •", "Ao fechar o aplicativo: Um backup rápido é gerado toda vez que o Peldenor NFe/NFSe for fechado.");
                        St(sec, "   •", "Diariamente: Executado no horário programado escolhido.");
                        St(sec, "   •", "Semanalmente: Executado no dia da semana e horário selecionados.");
                    });

                    // ──────────────────────────────────────────────
                    // 8. PROBLEMAS E SOLUÇÕES
                    // ──────────────────────────────────────────────
                    doc.Item().Column(sec =>
                    {
                        H(sec, "8", "Resolução de Problemas Comuns");
                        P(sec, "");

                        // Q prints a bold label and the answer indented 12 points beneath it, so
                        // each cause and solution pair reads as a small block.
                        Q(sec, "Causa:", "É a primeira vez que você utiliza a empresa no sistema e ainda não realizou nenhuma consulta na API.");
                        Q(sec, "Solução:", "Clique no botão EFETUAR CONSULTA NA API pelo menos uma vez para que o sistema crie a estrutura de diretórios e o banco de dados local.");
                        P(sec, "");

                        Q(sec, "Causa:", "O filtro de locais não está ativo ou não existem notas listadas no grid.");
                        Q(sec, "Solução:", "Selecione as datas e clique em FILTRAR LOCAIS (SQLITE). Os botões de exportação só ficam ativos quando o grid exibe pelo menos 1 registro.");
                        P(sec, "");

                        Q(sec, "Solução:", "Aguarde alguns minutos e tente novamente. Verifique também se o ambiente configurado (Produção/Homologação) está condizente com a sua chave de acesso.");
                        P(sec, "");

                        Q(sec, "Causa:", "O Windows bloqueou a conexão criptográfica com o token físico de hardware ou ocorreu estouro de tempo de resposta durante o handshake mTLS.");
                        // The amber note sits between the cause and the corrective steps, inside
                        // the same section column.
                        W(sec, "Nota Importante sobre Software", "Modificações no código do aplicativo não solucionam este problema de forma isolada. As restrições ocorrem a nível físico de hardware, drivers obsoletos ou políticas de segurança nativas do Windows (Schannel).");
                        B(sec, "");

                        // The long step texts wrap inside the relative cell of St, and the marker
                        // stays aligned to the first line.
                        St(sec, "1.", "Atualização Crítica do Driver (SafeSign 3.7.10+): Desinstale o gerenciador de token atual e instale o SafeSign 3.7.10 ou superior, com suporte KSP para as diretivas modernas do Windows.");
                        St(sec, "2.", "Configuração do Registro do Windows (CAPI Override): Execute o arquivo Workaround_SafeSign_A3.reg (na pasta de instalação) como Administrador para aplicar a chave DisableCapiOverrideForRSA = 0.");
                        St(sec, "3.", "Ajuste de Economia de Energia das Portas USB: No Gerenciador de Dispositivos, localize as Leitoras de Cartão Inteligente e Controladores USB. Desmarque a opção \"O computador pode desligar o dispositivo para economizar energia\" em cada item.");
                        St(sec, "4.", "Atualização da Cadeia ICP-Brasil: Acesse o site do ITI e execute o instalador oficial para renovar os certificados intermediários de confiança do governo no Windows.");

                        // The green box closes the troubleshooting section after the numbered
                        // steps.
                        Win(sec, "Recomendação Definitiva de Estabilidade — Certificado A1", "Para empresas com grandes volumes de consultas que necessitam de automação total e à prova de falhas, recomendamos a migração para o Certificado Digital A1 (arquivo .pfx). O A1 funciona inteiramente em software, eliminando timeouts de hardware, necessidade de tokens USB, digitação recorrente de PIN, conflitos de porta USB e problemas de drivers — garantindo estabilidade total e consultas instantâneas.");
                    });

                    // ──────────────────────────────────────────────
                    // 9. MONITOR E LOGS
                    // ──────────────────────────────────────────────
                    doc.Item().Column(sec =>
                    {
                        H(sec, "9", "Monitor de Sincronismo Automático e Logs");
                        B(sec, "");
                        P(sec, "");

                        // The color names are only words in the manual text; nothing here is tied
                        // to the palette constants.
                        St(sec, "•", "Indicador de Estado: Exibe cores representando o estado atual (Cinza: Inativo, Verde: Ativo, Azul/Laranja: Sincronizando).");
                        St(sec, "•", "Ações Rápidas: Permite disparar o sincronismo manual ou visualizar os logs interativos em tempo real.");
                        P(sec, "");

                        St(sec, "•", "Logs Diários: Registra as etapas de consulta, downloads e alertas de e-CPF na pasta AppData.");
                        St(sec, "•", "Limpeza Segura: O botão Limpar Log apaga a visualização e exclui fisicamente o arquivo diário correspondente do disco.");
                        P(sec, "");

                        St(sec, "•", "Ícone de Processamento: O ícone do relógio exibe um círculo azul indicador durante o download ativo e retorna ao normal ao finalizar.");
                        P(sec, "");

                        // This last group of bullets is the final item of the content column;
                        // GeneratePdf below renders everything declared above.
                        St(sec, "•", "Evitar Rejeição 656: Se o certificado for e-CPF, o sistema faz uma única chamada na API usando o CPF do escritório.");
                        St(sec, "•", "Roteamento Inteligente: Processa e distribui as notas na memória para os bancos SQLite e diretórios dos clientes com base no CNPJ do XML.");
                        St(sec, "•", "Restrições de NFS-e: Para NFS-e Nacional, o e-CPF continua indisponível, registrando avisos no log.");
                    });
                });
            });
        }).GeneratePdf(pdfCaminho);
    }

    // ══════════════════════════════════════════════════════════════
    // Helpers
    // ══════════════════════════════════════════════════════════════

    private static void Lin(ColumnDescriptor c, string n, string t)
    {
        // Lin appends the period itself, so passing "9" renders "9.". The 16-point bold cell is
        // sized for the one-digit numbers used in the summary, and the title takes the remaining
        // width.
        c.Item().Row(r =>
        {
            r.ConstantItem(16).Text(n + ".").Bold().FontSize(9).FontColor(Azul);
            r.RelativeItem(1).Text(t).FontSize(9).FontColor(Cinza1);
        });
    }

    /// <summary>
    /// H adds 4 points of top padding on top of the spacing of the parent column. That parent is
    /// the section's own column, which has no spacing set, so only this padding separates the
    /// heading from the preceding item.
    /// </summary>
    internal static void H(ColumnDescriptor d, string n, string titulo)
    {
        // The second item is a 1-point text line with a 1.5-point bottom border and 3 points of
        // padding above it, which draws a thin rule just under the heading without a separate line
        // element.
        d.Item().PaddingTop(4).Column(c =>
        {
            c.Item().Text(n + ". " + titulo).Bold().FontSize(13).FontColor(AzulTitulo);
            c.Item().BorderBottom(1.5f).BorderColor("#BFDBFE").PaddingBottom(3).Text("").FontSize(1);
        });
    }

    /// <summary>
    /// P renders bold 10.5-point text with 6 points above it, larger than body text, which makes it
    /// work as a sub-heading within a section.
    /// </summary>
    internal static void P(ColumnDescriptor d, string texto)
        => d.Item().PaddingTop(6).Text(texto).Bold().FontSize(10.5f).FontColor(Cinza1);

    /// <summary>
    /// B renders regular body text with 1.4 line height and only 2 points of top padding, so
    /// consecutive B calls read as one flowing paragraph block.
    /// </summary>
    internal static void B(ColumnDescriptor d, string texto)
        => d.Item().PaddingTop(2).Text(texto).FontSize(9.5f).LineHeight(1.4f).FontColor(Cinza1);

    /// <summary>
    /// St lays out a row: a fixed 22-point cell for the marker and a relative cell that wraps the
    /// text. A marker wider than 22 points would be squeezed or overflow that cell.
    /// </summary>
    internal static void St(ColumnDescriptor d, string marcador, string texto)
    {
        // A 1-point top padding keeps list items tight; the 1.35 line height keeps wrapped lines
        // readable.
        d.Item().PaddingTop(1).Row(r =>
        {
            r.ConstantItem(22).Text(marcador).FontSize(9.5f).FontColor(Azul);
            r.RelativeItem(1).Text(texto).FontSize(9.5f).LineHeight(1.35f).FontColor(Cinza1);
        });
    }

    /// <summary>
    /// Q stacks the label above the text and indents the text 12 points, so a sequence of Q calls
    /// lines up the answers under their labels.
    /// </summary>
    internal static void Q(ColumnDescriptor d, string rotulo, string texto)
    {
        d.Item().PaddingTop(3).Column(c =>
        {
            c.Item().Text(rotulo).Bold().FontSize(9.5f).FontColor(AzulTitulo);
            c.Item().PaddingLeft(12).Text(texto).FontSize(9.5f).LineHeight(1.35f).FontColor(Cinza1);
        });
    }

    /// <summary>
    /// Box draws a bordered, tinted panel with 10 points of inner padding. The three color
    /// arguments are hex strings that QuestPDF parses, and W, X and Win always pass matching
    /// background, border and text triples.
    /// </summary>
    internal static void Box(ColumnDescriptor d,
        string icone, string titulo, string corpo,
        string bg, string bd, string tx)
    {
        d.Item().PaddingTop(4)
         .Border(1).BorderColor(bd).Background(bg)
         .Padding(10).Column(a =>
        {
            // The icon and title are joined with two spaces into one bold line, so the icon takes
            // the title's size and color.
            a.Item().Text(icone + "  " + titulo)
                   .Bold().FontSize(8.5f).FontColor(tx);

            // The body item is added only when corpo is neither null nor empty, so a box with no
            // body shrinks to its title line instead of leaving an empty padded line.
            if (!string.IsNullOrEmpty(corpo))
                a.Item().PaddingTop(3).Text(corpo)
                       .FontSize(8.5f).LineHeight(1.35f).FontColor(tx);
        });
    }

    /// <summary>
    /// W fixes the warning icon and the amber triple.
    /// </summary>
    internal static void W(ColumnDescriptor d, string titulo, string corpo)
        => Box(d, "⚠", titulo, corpo, AmBg, AmBd, AmTx);

    /// <summary>
    /// X fixes the stop icon and the red triple.
    /// </summary>
    internal static void X(ColumnDescriptor d, string titulo, string corpo)
        => Box(d, "⛔", titulo, corpo, VmBg, VmBd, VmTx);

    /// <summary>
    /// Win fixes the light-bulb icon and the green triple. All three wrappers forward titulo and
    /// corpo to Box unchanged.
    /// </summary>
    internal static void Win(ColumnDescriptor d, string titulo, string corpo)
        => Box(d, "💡", titulo, corpo, VdBg, VdBd, VdTx);
}
