/*
 * Keeps a local SQLite record of downloaded NFS-e and NF-e notes, their events and per-company
 * settings, with one database file per company CNPJ and per environment. Each public call builds
 * the file path from the CNPJ, opens and disposes its own connection, and runs one or two
 * parameterized statements. Initialize has to run for a CNPJ before the others, because nothing
 * else here creates the tables. The save methods turn absolute file paths into paths relative to
 * the company's download folder, and the list methods rebuild them under the application folder
 * and format dates, CNPJs and amounts for display. Every public method except GetDbFilePath and
 * FazerBackupBancoSeguro catches every exception and returns a default, so failures reach the
 * caller only as missing data.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SolreRio.Services
{
    /// <summary>
    /// Has no fields. Calls share only the SQLite connection pool and the environment setting they
    /// read through AppConfig, so calls for different CNPJs work on different files and do not
    /// affect each other.
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// The comparison is exact and case-sensitive: only the value "Producao" gives no suffix,
        /// and any other value, including null or "producao", gives "_homologacao". The setting is
        /// read on every call, so changing it at runtime sends later calls to a different database
        /// file and download folder. Production and homologation data therefore never share a file.
        /// </summary>
        private static string ObterSufixoAmbiente()
        {
            return AppConfig.Instance.Ambiente == "Producao" ? "" : "_homologacao";
        }
        /// <summary>
        /// Example: CNPJ "12.345.678/0001-95" outside production resolves to
        /// Bancos\12345678000195_homologacao.db under the roaming application-data folder. The
        /// backup fallback also uses this method to find the physical file to copy.
        /// </summary>
        public static string GetDbFilePath(string cnpj)
        {
            // The databases sit under the user's application-data folder. The XML and PDF files
            // are resolved against the application's base directory instead, so the two locations
            // can differ.
            string databaseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalmeVo", "SolreRio", "Bancos");
            // Stripping punctuation makes formatted and raw forms of the same CNPJ map to the same
            // file. A null or empty CNPJ gives a file named only by the suffix plus ".db".
            string cnpjLimpo = LimparCnpj(cnpj);
            string sufixo = ObterSufixoAmbiente();
            return Path.Combine(databaseDir, cnpjLimpo + sufixo + ".db");
        }

        /// <summary>
        /// Every public data method goes through here, so the Bancos folder is created before any
        /// connection is opened.
        /// </summary>
        private static string GetConnectionString(string cnpj)
        {
            string filePath = GetDbFilePath(cnpj);

            string? directory = Path.GetDirectoryName(filePath);

            // SQLite creates a missing database file but not missing directories, so without this
            // step the first Open for a new machine would fail. Directory is null only when the
            // path is a root.
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // No Mode keyword is given, so Microsoft.Data.Sqlite uses its default
            // read-write-create mode. Opening a connection for a new CNPJ therefore creates an
            // empty file, but the tables appear only after Initialize.
            return $"Data Source={filePath}";
        }

        /// <summary>
        /// Can be repeated on every start. Each CREATE uses IF NOT EXISTS, and each ALTER is tried
        /// and ignored when its column already exists, so an old file is upgraded and a current one
        /// is left as it is.
        /// </summary>
        public static void Initialize(string cnpj)
        {
            // Any failure ends the method silently. Tables created before the failing step stay in
            // place, and later steps are not attempted.
            try
            {
                string connectionString = GetConnectionString(cnpj);

                // A single connection runs all the schema statements in order. Nfe_NotasFiscais
                // must exist before the ALTER statements that target it.
                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                // Criar tabela NotasFiscais
                string createNotasTableSql = @"
                        CREATE TABLE IF NOT EXISTS NotasFiscais (
                            ChaveAcesso TEXT PRIMARY KEY,
                            Numero TEXT,
                            DataEmissao TEXT, -- Formato ISO: YYYY-MM-DD
                            PrestadorCnpj TEXT,
                            PrestadorNome TEXT,
                            TomadorCnpj TEXT,
                            TomadorNome TEXT,
                            Valor REAL,
                            Tipo TEXT, -- Prestados ou Tomados
                            Status TEXT, -- Concluído ou Cancelado
                            CaminhoXml TEXT,
                            CaminhoPdf TEXT,
                            NSU INTEGER,
                            DataHoraDownload TEXT,
                            NotaSubstituida TEXT
                        );
                        CREATE INDEX IF NOT EXISTS idx_notas_data ON NotasFiscais(DataEmissao);
                    ";
                // The command text holds a CREATE TABLE and a CREATE INDEX. Microsoft.Data.Sqlite
                // runs each statement in the text in turn, so the date index on DataEmissao, which
                // serves the range filters in the list methods, is created too.
                using (var cmd = new SqliteCommand(createNotasTableSql, connection))
                {
                    cmd.ExecuteNonQuery();
                }

                // Criar tabela Eventos
                string createEventosTableSql = @"
                        CREATE TABLE IF NOT EXISTS Eventos (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            NSU INTEGER,
                            ChaveAcesso TEXT NOT NULL,
                            TipoDocumento TEXT,
                            CaminhoXml TEXT,
                            EhCancelamento INTEGER, -- 1 = Sim, 0 = Não
                            DataHoraProcessamento TEXT
                        );
                        CREATE INDEX IF NOT EXISTS idx_eventos_chave ON Eventos(ChaveAcesso);
                    ";
                // Eventos has no unique constraint besides its autoincrement Id, so the same NSU
                // or key can be inserted more than once. The index on ChaveAcesso serves the
                // cancellation lookups.
                using (var cmd = new SqliteCommand(createEventosTableSql, connection))
                {
                    cmd.ExecuteNonQuery();
                }

                // Criar tabela Nfe_NotasFiscais
                string createNfeNotasTableSql = @"
                        CREATE TABLE IF NOT EXISTS Nfe_NotasFiscais (
                            ChaveAcesso TEXT PRIMARY KEY,
                            Numero TEXT,
                            DataEmissao TEXT, -- Formato ISO: YYYY-MM-DD
                            PrestadorCnpj TEXT, -- Emitente
                            PrestadorNome TEXT, -- Emitente
                            TomadorCnpj TEXT,   -- Destinatário
                            TomadorNome TEXT,   -- Destinatário
                            Valor REAL,
                            Tipo TEXT, -- Entrada ou Saída
                            Status TEXT, -- Concluído ou Cancelado
                            CaminhoXml TEXT,
                            CaminhoPdf TEXT,
                            NSU INTEGER,
                            DataHoraDownload TEXT,
                            SituacaoManifestacao TEXT DEFAULT 'Sem Manifestação',
                            CodigoManifestacao INTEGER DEFAULT 0,
                            ProtocoloManifestacao TEXT,
                            DataManifestacao TEXT,
                            TemXmlCompleto INTEGER DEFAULT 0
                        );
                        CREATE INDEX IF NOT EXISTS idx_nfe_notas_data ON Nfe_NotasFiscais(DataEmissao);
                    ";
                using (var cmd = new SqliteCommand(createNfeNotasTableSql, connection))
                {
                    cmd.ExecuteNonQuery();
                }

                // Garantir colunas extras (migração incremental)
                try
                {
                    // Each ADD COLUMN has its own try because SQLite rejects adding a column that
                    // already exists. On a table just created above with the full column list,
                    // every ALTER fails and is ignored; on a file made by an older schema, it adds
                    // the missing column.
                    using var cmd = new SqliteCommand("ALTER TABLE NotasFiscais ADD COLUMN NotaSubstituida TEXT;", connection);
                    cmd.ExecuteNonQuery();
                }
                catch { }

                try
                {
                    // A column added with a DEFAULT gives every existing row that value, so older
                    // notes read as 'Sem Manifestação' with code 0 rather than NULL.
                    using var cmd = new SqliteCommand("ALTER TABLE Nfe_NotasFiscais ADD COLUMN SituacaoManifestacao TEXT DEFAULT 'Sem Manifestação';", connection);
                    cmd.ExecuteNonQuery();
                }
                catch { }

                try
                {
                    using var cmd = new SqliteCommand("ALTER TABLE Nfe_NotasFiscais ADD COLUMN CodigoManifestacao INTEGER DEFAULT 0;", connection);
                    cmd.ExecuteNonQuery();
                }
                catch { }

                try
                {
                    using var cmd = new SqliteCommand("ALTER TABLE Nfe_NotasFiscais ADD COLUMN ProtocoloManifestacao TEXT;", connection);
                    cmd.ExecuteNonQuery();
                }
                catch { }

                try
                {
                    using var cmd = new SqliteCommand("ALTER TABLE Nfe_NotasFiscais ADD COLUMN DataManifestacao TEXT;", connection);
                    cmd.ExecuteNonQuery();
                }
                catch { }

                try
                {
                    // Older rows get 0 here, which the NF-e listing reads as false.
                    using var cmd = new SqliteCommand("ALTER TABLE Nfe_NotasFiscais ADD COLUMN TemXmlCompleto INTEGER DEFAULT 0;", connection);
                    cmd.ExecuteNonQuery();
                }
                catch { }

                // Criar tabela Nfe_Eventos
                string createNfeEventosTableSql = @"
                        CREATE TABLE IF NOT EXISTS Nfe_Eventos (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            NSU INTEGER,
                            ChaveAcesso TEXT NOT NULL,
                            TipoDocumento TEXT,
                            CaminhoXml TEXT,
                            EhCancelamento INTEGER, -- 1 = Sim, 0 = Não
                            DataHoraProcessamento TEXT
                        );
                        CREATE INDEX IF NOT EXISTS idx_nfe_eventos_chave ON Nfe_Eventos(ChaveAcesso);
                    ";
                // Same shape and the same lack of uniqueness as Eventos, but for NF-e, so the two
                // document families keep separate event histories.
                using (var cmd = new SqliteCommand(createNfeEventosTableSql, connection))
                {
                    cmd.ExecuteNonQuery();
                }

                // Criar tabela de Parâmetros Locais (para guardar o último NSU por banco)
                string createParamsTableSql = @"
                        CREATE TABLE IF NOT EXISTS ParametrosLocais (
                            Chave TEXT PRIMARY KEY,
                            Valor TEXT
                        );
                    ";
                // A text key/value table. The fixed keys written here are UltimoNSU,
                // Nfe_UltimoNSU, Nfe_MaxNSU and Nfe_UltimaConsultaSucesso, and the generic
                // accessors write any other key into the same table.
                using (var cmd = new SqliteCommand(createParamsTableSql, connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Inserts or updates one NFS-e row keyed by ChaveAcesso, so saving the same key again
        /// replaces its data rather than duplicating it. Paths are stored relative to the company
        /// folder, and the date is stored as yyyy-MM-dd.
        /// </summary>
        public static void SalvarNota(string chaveAcesso, string cnpjEmpresa, string? numero, string? dataEmissao, string? prestadorCnpj, string? prestadorNome, string? tomadorCnpj, string? tomadorNome, decimal valor, string? tipo, string? status, string? caminhoXml, string? caminhoPdf, long nsu, string notaSubstituida = "")
        {
            try
            {
                // When the date cannot be parsed, DataEmissao is stored as NULL. SQL comparisons
                // with NULL are never true, so such a note never appears in ListarNotasLocais.
                string? dataIso = ConverterDataParaIso(dataEmissao);

                string caminhoRelativoXml = "";
                // Example: with folder "Downloads_NFSe\12345678000195_homologacao", the path
                // "...\Downloads_NFSe\12345678000195_homologacao\lote1\nota.xml" becomes
                // "lote1\nota.xml". The match ignores case, and a path that does not contain the
                // folder keeps only its file name.
                if (!string.IsNullOrEmpty(caminhoXml))
                {
                    string downloadDir = Path.Combine("Downloads_NFSe", LimparCnpj(cnpjEmpresa) + ObterSufixoAmbiente());
                    int index = caminhoXml.IndexOf(downloadDir, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        // Trims the separator left after the folder name, so Path.Combine in the
                        // listing treats the result as relative instead of rooted.
                        caminhoRelativoXml = caminhoXml.Substring(index + downloadDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    else
                    {
                        // The listing resolves a bare file name directly under the company
                        // download folder.
                        caminhoRelativoXml = Path.GetFileName(caminhoXml);
                    }
                }

                string caminhoRelativoPdf = "";
                if (!string.IsNullOrEmpty(caminhoPdf))
                {
                    // The PDF goes through the same relativization against the same NFS-e folder
                    // as the XML.
                    string downloadDir = Path.Combine("Downloads_NFSe", LimparCnpj(cnpjEmpresa) + ObterSufixoAmbiente());
                    int index = caminhoPdf.IndexOf(downloadDir, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        caminhoRelativoPdf = caminhoPdf.Substring(index + downloadDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    else
                    {
                        caminhoRelativoPdf = Path.GetFileName(caminhoPdf);
                    }
                }

                // The path work runs before the connection is opened, so none of it depends on the
                // database.
                string connectionString = GetConnectionString(cnpjEmpresa);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                // On conflict, DataHoraDownload is left out of the update, so it keeps the time of
                // the first save. Status is replaced by the new value. CaminhoPdf is replaced only
                // when the new value is non-empty, so a later save without a PDF keeps the stored
                // one.
                string sql = @"
                        INSERT INTO NotasFiscais (
                            ChaveAcesso, Numero, DataEmissao, 
                            PrestadorCnpj, PrestadorNome, TomadorCnpj, TomadorNome, 
                            Valor, Tipo, Status, CaminhoXml, CaminhoPdf, NSU, DataHoraDownload,
                            NotaSubstituida
                        ) VALUES (
                            @ChaveAcesso, @Numero, @DataEmissao, 
                            @PrestadorCnpj, @PrestadorNome, @TomadorCnpj, @TomadorNome, 
                            @Valor, @Tipo, @Status, @CaminhoXml, @CaminhoPdf, @NSU, @DataHoraDownload,
                            @NotaSubstituida
                        )
                        ON CONFLICT(ChaveAcesso) DO UPDATE SET
                            Numero = excluded.Numero,
                            DataEmissao = excluded.DataEmissao,
                            PrestadorCnpj = excluded.PrestadorCnpj,
                            PrestadorNome = excluded.PrestadorNome,
                            TomadorCnpj = excluded.TomadorCnpj,
                            TomadorNome = excluded.TomadorNome,
                            Valor = excluded.Valor,
                            Tipo = excluded.Tipo,
                            Status = excluded.Status,
                            CaminhoXml = excluded.CaminhoXml,
                            CaminhoPdf = CASE WHEN excluded.CaminhoPdf <> '' THEN excluded.CaminhoPdf ELSE CaminhoPdf END,
                            NSU = excluded.NSU,
                            NotaSubstituida = excluded.NotaSubstituida;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@ChaveAcesso", chaveAcesso);
                cmd.Parameters.AddWithValue("@Numero", numero ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@DataEmissao", dataIso ?? (object)DBNull.Value);
                // Stores digits only, and an empty string rather than NULL when the CNPJ is
                // missing. The listing relies on this when it formats the CNPJ.
                cmd.Parameters.AddWithValue("@PrestadorCnpj", LimparCnpj(prestadorCnpj));
                cmd.Parameters.AddWithValue("@PrestadorNome", prestadorNome ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@TomadorCnpj", LimparCnpj(tomadorCnpj));
                cmd.Parameters.AddWithValue("@TomadorNome", tomadorNome ?? (object)DBNull.Value);
                // The decimal is stored as a SQLite REAL (double) and converted back to decimal
                // when read. Amounts therefore round-trip through double precision.
                cmd.Parameters.AddWithValue("@Valor", (double)valor);
                cmd.Parameters.AddWithValue("@Tipo", tipo ?? (object)DBNull.Value);
                // A null status is saved as "Concluído". On conflict this value replaces the
                // stored status.
                cmd.Parameters.AddWithValue("@Status", status ?? "Concluído");
                // With no XML path the column becomes NULL, and on conflict that NULL also
                // replaces a previously stored XML path.
                cmd.Parameters.AddWithValue("@CaminhoXml", string.IsNullOrEmpty(caminhoRelativoXml) ? (object)DBNull.Value : caminhoRelativoXml);
                // Always a string here, possibly empty, so the CASE in the update can compare it
                // with '' and keep the old PDF path.
                cmd.Parameters.AddWithValue("@CaminhoPdf", caminhoRelativoPdf ?? "");
                cmd.Parameters.AddWithValue("@NSU", nsu);
                // Local wall-clock time in a sortable text format.
                cmd.Parameters.AddWithValue("@DataHoraDownload", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // A null value is stored as an empty string, which is also what the listing
                // returns for a NULL column.
                cmd.Parameters.AddWithValue("@NotaSubstituida", notaSubstituida ?? "");

                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Appends one NFS-e event row. When the event is a cancellation, it also marks the
        /// matching note as Cancelado in NotasFiscais.
        /// </summary>
        public static void SalvarEvento(string chaveAcesso, long nsu, string? tipoDoc, string? caminhoXml, bool ehCancelamento, string cnpjActive)
        {
            try
            {
                string caminhoRelativoXml = "";
                if (!string.IsNullOrEmpty(caminhoXml))
                {
                    // The same relativization as in SalvarNota, against the NFS-e folder of the
                    // active CNPJ.
                    string downloadDir = Path.Combine("Downloads_NFSe", LimparCnpj(cnpjActive) + ObterSufixoAmbiente());
                    int index = caminhoXml.IndexOf(downloadDir, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        caminhoRelativoXml = caminhoXml.Substring(index + downloadDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    else
                    {
                        caminhoRelativoXml = Path.GetFileName(caminhoXml);
                    }
                }

                string connectionString = GetConnectionString(cnpjActive);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                // There is no conflict clause, so every call adds a row, even for an NSU already
                // recorded.
                string sql = @"
                        INSERT INTO Eventos (NSU, ChaveAcesso, TipoDocumento, CaminhoXml, EhCancelamento, DataHoraProcessamento)
                        VALUES (@NSU, @ChaveAcesso, @TipoDocumento, @CaminhoXml, @EhCancelamento, @DataHoraProcessamento);
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@NSU", nsu);
                cmd.Parameters.AddWithValue("@ChaveAcesso", chaveAcesso);
                // A null document type is stored as "EVENTO".
                cmd.Parameters.AddWithValue("@TipoDocumento", tipoDoc ?? "EVENTO");
                cmd.Parameters.AddWithValue("@CaminhoXml", string.IsNullOrEmpty(caminhoRelativoXml) ? (object)DBNull.Value : caminhoRelativoXml);
                cmd.Parameters.AddWithValue("@EhCancelamento", ehCancelamento ? 1 : 0);
                cmd.Parameters.AddWithValue("@DataHoraProcessamento", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                cmd.ExecuteNonQuery();

                // The update is a second statement on the same connection, outside any
                // transaction. If the note is not saved yet, it updates no row, but the event row
                // remains for ExisteChaveCancelada to find.
                if (ehCancelamento)
                {
                    string sqlUpdate = @"
                            UPDATE NotasFiscais 
                            SET Status = 'Cancelado'
                            WHERE ChaveAcesso = @ChaveAcesso;
                        ";

                    using var cmdUpdate = new SqliteCommand(sqlUpdate, connection);
                    cmdUpdate.Parameters.AddWithValue("@ChaveAcesso", chaveAcesso);
                    cmdUpdate.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns NFS-e rows whose emission date lies in the inclusive range and whose Tipo
        /// matches the chosen flags, newest first. Each row is converted to the display model. Any
        /// failure returns the rows read so far, or an empty list.
        /// </summary>
        public static List<NotaFiscalModel> ListarNotasLocais(string cnpjEmpresa, DateTime dataInicio, DateTime dataFim, bool buscarPrestados, bool buscarTomados)
        {
            List<NotaFiscalModel> resultado = new List<NotaFiscalModel>();
            try
            {
                string cnpjLimpo = LimparCnpj(cnpjEmpresa);
                // Only the date part is used, and ISO text compares in chronological order, so
                // both ends of the range are inclusive whole days.
                string dataIni = dataInicio.ToString("yyyy-MM-dd");
                string dataFi = dataFim.ToString("yyyy-MM-dd");

                string connectionString = GetConnectionString(cnpjEmpresa);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                // These are fixed literals rather than user input, so they are placed straight
                // into the IN list. They must match the Tipo text stored by SalvarNota exactly.
                List<string> tiposPesquisa = new List<string>();
                if (buscarPrestados) tiposPesquisa.Add("'Prestados'");
                if (buscarTomados) tiposPesquisa.Add("'Tomados'");

                // With both flags false, the result is empty without querying, although the
                // connection has already been opened.
                if (tiposPesquisa.Count == 0) return resultado;

                string sql = $@"
                        SELECT ChaveAcesso, Numero, DataEmissao, 
                               PrestadorCnpj, PrestadorNome, TomadorCnpj, TomadorNome, 
                               Valor, Tipo, Status, CaminhoXml, CaminhoPdf, NotaSubstituida
                        FROM NotasFiscais
                        WHERE DataEmissao >= @DataInicio
                          AND DataEmissao <= @DataFim
                          AND Tipo IN ({string.Join(",", tiposPesquisa)})
                        ORDER BY DataEmissao DESC, Numero DESC;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@DataInicio", dataIni);
                cmd.Parameters.AddWithValue("@DataFim", dataFi);

                // The column indexes below follow the SELECT order, so changing the column list
                // means renumbering them.
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string chave = reader.GetString(0);
                    // NULL columns get display placeholders: "?" for number and date,
                    // "Desconhecido" for names, and 0 for the amount.
                    string numero = reader.IsDBNull(1) ? "?" : reader.GetString(1);
                    string dataIso = reader.IsDBNull(2) ? "?" : reader.GetString(2);

                    string prestadorCnpj = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    string prestadorNome = reader.IsDBNull(4) ? "Desconhecido" : reader.GetString(4);
                    string tomadorCnpj = reader.IsDBNull(5) ? "" : reader.GetString(5);
                    string tomadorNome = reader.IsDBNull(6) ? "Desconhecido" : reader.GetString(6);

                    double valorDb = reader.IsDBNull(7) ? 0 : reader.GetDouble(7);
                    string tipo = reader.IsDBNull(8) ? "Tomados" : reader.GetString(8);
                    string status = reader.IsDBNull(9) ? "Concluído" : reader.GetString(9);
                    string cXml = reader.IsDBNull(10) ? "" : reader.GetString(10);
                    string cPdf = reader.IsDBNull(11) ? "" : reader.GetString(11);
                    string notaSub = reader.IsDBNull(12) ? "" : reader.GetString(12);

                    // Paths are rebuilt under the application's base directory plus the same
                    // "Downloads_NFSe" and CNPJ-plus-suffix folder that SalvarNota stripped. They
                    // are not rebuilt under the database folder.
                    string basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFSe", cnpjLimpo + ObterSufixoAmbiente());
                    string caminhoCompletoXml = string.IsNullOrEmpty(cXml) ? "" : Path.Combine(basePath, cXml);
                    string caminhoCompletoPdf = string.IsNullOrEmpty(cPdf) ? "" : Path.Combine(basePath, cPdf);

                    // NULL dates arrive here as "?" and stay "?" on display.
                    string dataExibicao = ConverterDataParaExibicao(dataIso);
                    decimal valor = (decimal)valorDb;

                    // The displayed party is the other side of the note. A "Prestados" note shows
                    // the tomador, and any other type shows the prestador.
                    string prestadorDocLimpo = tipo == "Prestados" ? tomadorCnpj : prestadorCnpj;
                    string prestadorRazao = tipo == "Prestados" ? tomadorNome : prestadorNome;

                    // Valor uses the current culture's currency format, and Competencia is always
                    // empty here.
                    var nota = new NotaFiscalModel
                    {
                        ChaveAcesso = chave,
                        Numero = numero,
                        DataEmissao = dataExibicao,
                        Prestador = FormatarCnpj(prestadorDocLimpo),
                        RazaoSocial = prestadorRazao,
                        Valor = valor.ToString("C2"),
                        Tipo = tipo,
                        Status = status,
                        CaminhoXml = caminhoCompletoXml,
                        CaminhoPdf = caminhoCompletoPdf,
                        Competencia = "",
                        NotaSubstituida = notaSub
                    };

                    resultado.Add(nota);
                }
            }
            catch (Exception)
            {
            }

            return resultado;
        }

        /// <summary>
        /// Tells whether any cancellation event exists for the key in Eventos, independent of the
        /// Status column in NotasFiscais.
        /// </summary>
        public static bool ExisteChaveCancelada(string chaveAcesso, string cnpjActive)
        {
            try
            {
                string connectionString = GetConnectionString(cnpjActive);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = "SELECT 1 FROM Eventos WHERE ChaveAcesso = @ChaveAcesso AND EhCancelamento = 1 LIMIT 1;";
                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@ChaveAcesso", chaveAcesso);

                // ExecuteScalar returns null when the query yields no row, so non-null means at
                // least one match.
                var result = cmd.ExecuteScalar();
                return result != null;
            }
            catch
            {
                // An error, for example a missing table, reads the same as "not cancelled".
                return false;
            }
        }

        /// <summary>
        /// Stores the NSU as text under the fixed key 'UltimoNSU', replacing any earlier value,
        /// even a larger one.
        /// </summary>
        public static void SalvarUltimoNsu(string cnpj, long nsu)
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = @"
                        INSERT INTO ParametrosLocais (Chave, Valor) 
                        VALUES ('UltimoNSU', @Valor)
                        ON CONFLICT(Chave) DO UPDATE SET Valor = excluded.Valor;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@Valor", nsu.ToString());
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gives 0 when the key is missing, the stored text is not a valid long, or the query
        /// fails. A caller cannot tell these cases apart.
        /// </summary>
        public static long ObterUltimoNsu(string cnpj)
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = "SELECT Valor FROM ParametrosLocais WHERE Chave = 'UltimoNSU' LIMIT 1;";
                using var cmd = new SqliteCommand(sql, connection);
                object? result = cmd.ExecuteScalar();

                // The value is stored as text, so it is parsed back. Text written by
                // SalvarParametroLocal under this key is accepted only if it parses.
                if (result != null && long.TryParse(result.ToString(), out long valor))
                {
                    return valor;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Reads any key from ParametrosLocais. The fixed NSU and date keys live in the same table,
        /// so a generic call with one of those names reads them too.
        /// </summary>
        public static string ObterParametroLocal(string cnpj, string chave, string valorPadrao = "")
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = "SELECT Valor FROM ParametrosLocais WHERE Chave = @Chave LIMIT 1;";
                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@Chave", chave);
                object? result = cmd.ExecuteScalar();

                // A stored NULL comes back as DBNull, whose ToString is empty, so the caller gets
                // "" rather than valorPadrao. valorPadrao is returned only when the row is missing
                // or the call fails.
                if (result != null)
                {
                    return result.ToString() ?? valorPadrao;
                }
            }
            catch (Exception)
            {
            }
            return valorPadrao;
        }

        /// <summary>
        /// Upserts any key as text. Using one of the fixed key names overwrites the value that the
        /// NSU and date methods read.
        /// </summary>
        public static void SalvarParametroLocal(string cnpj, string chave, string valor)
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = @"
                        INSERT INTO ParametrosLocais (Chave, Valor) 
                        VALUES (@Chave, @Valor)
                        ON CONFLICT(Chave) DO UPDATE SET Valor = excluded.Valor;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@Chave", chave);
                // A null value is stored as an empty string, so ObterParametroLocal then returns
                // "" instead of its default.
                cmd.Parameters.AddWithValue("@Valor", valor ?? "");
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps only the digit characters. Example: "12.345.678/0001-95" becomes "12345678000195";
        /// null or empty gives "".
        /// </summary>
        private static string LimparCnpj(string? cnpj)
        {
            if (string.IsNullOrEmpty(cnpj)) return "";
            return new string(cnpj.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Formats only 14-character values. Anything else, including an empty string from a
        /// missing CNPJ, is returned unchanged.
        /// </summary>
        private static string FormatarCnpj(string cnpj)
        {
            if (cnpj != null && cnpj.Length == 14)
            {
                // Parsing to a number drops leading zeros, and the 0 placeholders restore them.
                // Example: "01234567000189" becomes 1234567000189 and then "01.234.567/0001-89".
                // The backslashes make '.', '/' and '-' literal, so '.' is not taken as the
                // decimal point. The input comes from columns this class fills through LimparCnpj,
                // so it holds digits.
                return Convert.ToUInt64(cnpj).ToString(@"00\.000\.000\/0000\-00");
            }
            return cnpj ?? "";
        }

        /// <summary>
        /// Tries the fixed format dd/MM/yyyy first, so "05/03/2024" means March 5 whatever the
        /// culture. After that, the culture-dependent parse accepts ISO strings and timestamps,
        /// keeping the date written in a timestamp whatever its offset. "?" is treated as no date.
        /// </summary>
        private static string? ConverterDataParaIso(string? dataEmissao)
        {
            if (string.IsNullOrEmpty(dataEmissao) || dataEmissao == "?") return null;
            try
            {
                if (DateTime.TryParseExact(dataEmissao, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dtBr))
                {
                    // Output is always the yyyy-MM-dd form that the range queries compare as text.
                    return dtBr.ToString("yyyy-MM-dd");
                }
            }
            catch { }

            // This fallback uses the current culture, so the same ambiguous text can be read
            // differently on machines with different regional settings.
            if (DateTimeOffset.TryParse(dataEmissao, out var dt))
            {
                return dt.ToString("yyyy-MM-dd");
            }
            // A null here is stored as NULL, which keeps the note out of every date-filtered
            // listing.
            return null;
        }

        /// <summary>
        /// Reverses ConverterDataParaIso for display. "?" and empty values show as "?", and text
        /// that parses as neither form is shown as it is.
        /// </summary>
        private static string ConverterDataParaExibicao(string dataIso)
        {
            if (string.IsNullOrEmpty(dataIso) || dataIso == "?") return "?";
            try
            {
                // The pattern is fixed, so a stored yyyy-MM-dd value parses the same under any
                // culture.
                if (DateTime.TryParseExact(dataIso, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var dtIso))
                {
                    return dtIso.ToString("dd/MM/yyyy");
                }
            }
            catch { }

            // Covers values stored in another form, parsed with the current culture.
            if (DateTime.TryParse(dataIso, out var dt))
            {
                return dt.ToString("dd/MM/yyyy");
            }
            return dataIso;
        }

        // ==========================================
        // FUNÇÕES DE MÓDULO NFe (DISTRIBUIÇÃO DE DF-e)
        // ==========================================

        public static void SalvarNfeNota(string chaveAcesso, string cnpjEmpresa, string? numero, string? dataEmissao, string? prestadorCnpj, string? prestadorNome, string? tomadorCnpj, string? tomadorNome, decimal valor, string? tipo, string? status, string? caminhoXml, string? caminhoPdf, long nsu, string situacaoManifestacao = "Sem Manifestação", int codigoManifestacao = 0, string protocoloManifestacao = "", string dataManifestacao = "", bool temXmlCompleto = false)
        {
            // Same flow as SalvarNota, for NF-e and the Downloads_NFe folder, plus the
            // manifestation fields. On conflict Status is not updated, so a stored "Cancelado"
            // survives later saves, and the manifestation values from this call replace the stored
            // ones.
            try
            {
                string? dataIso = ConverterDataParaIso(dataEmissao);

                string caminhoRelativoXml = "";
                if (!string.IsNullOrEmpty(caminhoXml))
                {
                    // NF-e files are relativized against Downloads_NFe, not Downloads_NFSe, and
                    // the listing rebuilds them under the same folder.
                    string downloadDir = Path.Combine("Downloads_NFe", LimparCnpj(cnpjEmpresa) + ObterSufixoAmbiente());
                    int index = caminhoXml.IndexOf(downloadDir, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        caminhoRelativoXml = caminhoXml.Substring(index + downloadDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    else
                    {
                        caminhoRelativoXml = Path.GetFileName(caminhoXml);
                    }
                }

                string caminhoRelativoPdf = "";
                if (!string.IsNullOrEmpty(caminhoPdf))
                {
                    string downloadDir = Path.Combine("Downloads_NFe", LimparCnpj(cnpjEmpresa) + ObterSufixoAmbiente());
                    int index = caminhoPdf.IndexOf(downloadDir, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        caminhoRelativoPdf = caminhoPdf.Substring(index + downloadDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    else
                    {
                        caminhoRelativoPdf = Path.GetFileName(caminhoPdf);
                    }
                }

                string connectionString = GetConnectionString(cnpjEmpresa);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                // Status and DataHoraDownload are both left out of the conflict update. After the
                // first insert, Status changes only through the cancellation update in
                // SalvarNfeEvento.
                string sql = @"
                        INSERT INTO Nfe_NotasFiscais (
                            ChaveAcesso, Numero, DataEmissao, 
                            PrestadorCnpj, PrestadorNome, TomadorCnpj, TomadorNome, 
                            Valor, Tipo, Status, CaminhoXml, CaminhoPdf, NSU, DataHoraDownload,
                            SituacaoManifestacao, CodigoManifestacao, ProtocoloManifestacao, DataManifestacao, TemXmlCompleto
                        ) VALUES (
                            @ChaveAcesso, @Numero, @DataEmissao, 
                            @PrestadorCnpj, @PrestadorNome, @TomadorCnpj, @TomadorNome, 
                            @Valor, @Tipo, @Status, @CaminhoXml, @CaminhoPdf, @NSU, @DataHoraDownload,
                            @SituacaoManifestacao, @CodigoManifestacao, @ProtocoloManifestacao, @DataManifestacao, @TemXmlCompleto
                        )
                        ON CONFLICT(ChaveAcesso) DO UPDATE SET
                            Numero = excluded.Numero,
                            DataEmissao = excluded.DataEmissao,
                            PrestadorCnpj = excluded.PrestadorCnpj,
                            PrestadorNome = excluded.PrestadorNome,
                            TomadorCnpj = excluded.TomadorCnpj,
                            TomadorNome = excluded.TomadorNome,
                            Valor = excluded.Valor,
                            Tipo = excluded.Tipo,
                            CaminhoXml = excluded.CaminhoXml,
                            CaminhoPdf = CASE WHEN excluded.CaminhoPdf <> '' THEN excluded.CaminhoPdf ELSE CaminhoPdf END,
                            NSU = excluded.NSU,
                            SituacaoManifestacao = excluded.SituacaoManifestacao,
                            CodigoManifestacao = excluded.CodigoManifestacao,
                            ProtocoloManifestacao = excluded.ProtocoloManifestacao,
                            DataManifestacao = excluded.DataManifestacao,
                            TemXmlCompleto = excluded.TemXmlCompleto;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@ChaveAcesso", chaveAcesso);
                cmd.Parameters.AddWithValue("@Numero", numero ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@DataEmissao", dataIso ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@PrestadorCnpj", LimparCnpj(prestadorCnpj));
                cmd.Parameters.AddWithValue("@PrestadorNome", prestadorNome ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@TomadorCnpj", LimparCnpj(tomadorCnpj));
                cmd.Parameters.AddWithValue("@TomadorNome", tomadorNome ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Valor", (double)valor);
                cmd.Parameters.AddWithValue("@Tipo", tipo ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Status", status ?? "Concluído");
                cmd.Parameters.AddWithValue("@CaminhoXml", string.IsNullOrEmpty(caminhoRelativoXml) ? (object)DBNull.Value : caminhoRelativoXml);
                cmd.Parameters.AddWithValue("@CaminhoPdf", caminhoRelativoPdf ?? "");
                cmd.Parameters.AddWithValue("@NSU", nsu);
                cmd.Parameters.AddWithValue("@DataHoraDownload", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // A re-save that keeps the parameter defaults writes "Sem Manifestação", code 0
                // and empty protocol and date over whatever AtualizarManifestacaoNota stored.
                // Callers that re-save a note must pass its current manifestation values.
                cmd.Parameters.AddWithValue("@SituacaoManifestacao", situacaoManifestacao ?? "Sem Manifestação");
                cmd.Parameters.AddWithValue("@CodigoManifestacao", codigoManifestacao);
                // The defaults are empty strings, so NULL is stored only when a caller passes null
                // explicitly.
                cmd.Parameters.AddWithValue("@ProtocoloManifestacao", protocoloManifestacao ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@DataManifestacao", dataManifestacao ?? (object)DBNull.Value);
                // Stored as 1 or 0. The listing treats only exactly 1 as true.
                cmd.Parameters.AddWithValue("@TemXmlCompleto", temXmlCompleto ? 1 : 0);

                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Updates only the four manifestation columns of an existing NF-e row. Status,
        /// TemXmlCompleto and paths are left as they are.
        /// </summary>
        public static void AtualizarManifestacaoNota(string chaveAcesso, string cnpjEmpresa, string situacaoManifestacao, int codigoManifestacao, string protocoloManifestacao, string dataManifestacao)
        {
            try
            {
                string connectionString = GetConnectionString(cnpjEmpresa);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = @"
                        UPDATE Nfe_NotasFiscais 
                        SET SituacaoManifestacao = @SituacaoManifestacao,
                            CodigoManifestacao = @CodigoManifestacao,
                            ProtocoloManifestacao = @ProtocoloManifestacao,
                            DataManifestacao = @DataManifestacao
                        WHERE ChaveAcesso = @ChaveAcesso;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@ChaveAcesso", chaveAcesso);
                cmd.Parameters.AddWithValue("@SituacaoManifestacao", situacaoManifestacao ?? "Sem Manifestação");
                cmd.Parameters.AddWithValue("@CodigoManifestacao", codigoManifestacao);
                cmd.Parameters.AddWithValue("@ProtocoloManifestacao", protocoloManifestacao ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@DataManifestacao", dataManifestacao ?? (object)DBNull.Value);
                // When no row has this key, the update changes nothing and raises no error, so a
                // manifestation recorded before the note is saved is lost.
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as SalvarEvento but writes to Nfe_Eventos and, for a cancellation, sets Status to
        /// Cancelado in Nfe_NotasFiscais.
        /// </summary>
        public static void SalvarNfeEvento(string chaveAcesso, long nsu, string? tipoDoc, string? caminhoXml, bool ehCancelamento, string cnpjActive)
        {
            try
            {
                string caminhoRelativoXml = "";
                if (!string.IsNullOrEmpty(caminhoXml))
                {
                    // Relativized against the NF-e download folder, matching where
                    // ListarNfeNotasLocais rebuilds paths.
                    string downloadDir = Path.Combine("Downloads_NFe", LimparCnpj(cnpjActive) + ObterSufixoAmbiente());
                    int index = caminhoXml.IndexOf(downloadDir, StringComparison.OrdinalIgnoreCase);
                    if (index >= 0)
                    {
                        caminhoRelativoXml = caminhoXml.Substring(index + downloadDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                    else
                    {
                        caminhoRelativoXml = Path.GetFileName(caminhoXml);
                    }
                }

                string connectionString = GetConnectionString(cnpjActive);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = @"
                        INSERT INTO Nfe_Eventos (NSU, ChaveAcesso, TipoDocumento, CaminhoXml, EhCancelamento, DataHoraProcessamento)
                        VALUES (@NSU, @ChaveAcesso, @TipoDocumento, @CaminhoXml, @EhCancelamento, @DataHoraProcessamento);
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@NSU", nsu);
                cmd.Parameters.AddWithValue("@ChaveAcesso", chaveAcesso);
                cmd.Parameters.AddWithValue("@TipoDocumento", tipoDoc ?? "EVENTO");
                cmd.Parameters.AddWithValue("@CaminhoXml", string.IsNullOrEmpty(caminhoRelativoXml) ? (object)DBNull.Value : caminhoRelativoXml);
                cmd.Parameters.AddWithValue("@EhCancelamento", ehCancelamento ? 1 : 0);
                cmd.Parameters.AddWithValue("@DataHoraProcessamento", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                cmd.ExecuteNonQuery();

                // As in SalvarEvento, this is a separate statement with no transaction, and it
                // updates nothing when the note row does not exist yet.
                if (ehCancelamento)
                {
                    string sqlUpdate = @"
                            UPDATE Nfe_NotasFiscais 
                            SET Status = 'Cancelado'
                            WHERE ChaveAcesso = @ChaveAcesso;
                        ";

                    using var cmdUpdate = new SqliteCommand(sqlUpdate, connection);
                    cmdUpdate.Parameters.AddWithValue("@ChaveAcesso", chaveAcesso);
                    cmdUpdate.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The NF-e counterpart of ListarNotasLocais. It filters by 'Entrada' and 'Saída' and also
        /// reads the manifestation columns into the model.
        /// </summary>
        public static List<NotaFiscalModel> ListarNfeNotasLocais(string cnpjEmpresa, DateTime dataInicio, DateTime dataFim, bool buscarEntradas, bool buscarSaidas)
        {
            List<NotaFiscalModel> resultado = new List<NotaFiscalModel>();
            try
            {
                string cnpjLimpo = LimparCnpj(cnpjEmpresa);
                string dataIni = dataInicio.ToString("yyyy-MM-dd");
                string dataFi = dataFim.ToString("yyyy-MM-dd");

                string connectionString = GetConnectionString(cnpjEmpresa);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                List<string> tiposPesquisa = new List<string>();
                if (buscarEntradas) tiposPesquisa.Add("'Entrada'");
                // The literal includes the accented í and must match the stored Tipo byte for
                // byte.
                if (buscarSaidas) tiposPesquisa.Add("'Saída'");

                if (tiposPesquisa.Count == 0) return resultado;

                string sql = $@"
                        SELECT ChaveAcesso, Numero, DataEmissao, 
                               PrestadorCnpj, PrestadorNome, TomadorCnpj, TomadorNome, 
                               Valor, Tipo, Status, CaminhoXml, CaminhoPdf,
                               SituacaoManifestacao, CodigoManifestacao, ProtocoloManifestacao, DataManifestacao, TemXmlCompleto
                        FROM Nfe_NotasFiscais
                        WHERE DataEmissao >= @DataInicio
                          AND DataEmissao <= @DataFim
                          AND Tipo IN ({string.Join(",", tiposPesquisa)})
                        ORDER BY DataEmissao DESC, Numero DESC;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@DataInicio", dataIni);
                cmd.Parameters.AddWithValue("@DataFim", dataFi);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string chave = reader.GetString(0);
                    string numero = reader.IsDBNull(1) ? "?" : reader.GetString(1);
                    string dataIso = reader.IsDBNull(2) ? "?" : reader.GetString(2);

                    string prestadorCnpj = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    string prestadorNome = reader.IsDBNull(4) ? "Desconhecido" : reader.GetString(4);
                    string tomadorCnpj = reader.IsDBNull(5) ? "" : reader.GetString(5);
                    string tomadorNome = reader.IsDBNull(6) ? "Desconhecido" : reader.GetString(6);

                    double valorDb = reader.IsDBNull(7) ? 0 : reader.GetDouble(7);
                    // A NULL Tipo defaults to "Entrada", which decides which party is shown below.
                    string tipo = reader.IsDBNull(8) ? "Entrada" : reader.GetString(8);
                    string status = reader.IsDBNull(9) ? "Concluído" : reader.GetString(9);
                    string cXml = reader.IsDBNull(10) ? "" : reader.GetString(10);
                    string cPdf = reader.IsDBNull(11) ? "" : reader.GetString(11);

                    string situacaoManifestacao = reader.IsDBNull(12) ? "Sem Manifestação" : reader.GetString(12);
                    // Read as a 32-bit integer, matching the int parameter that the save methods
                    // write.
                    int codigoManifestacao = reader.IsDBNull(13) ? 0 : reader.GetInt32(13);
                    string protocoloManifestacao = reader.IsDBNull(14) ? "" : reader.GetString(14);
                    string dataManifestacao = reader.IsDBNull(15) ? "" : reader.GetString(15);
                    // True only for a stored 1. NULL, 0 or any other number read as false.
                    bool temXmlCompleto = !reader.IsDBNull(16) && reader.GetInt32(16) == 1;

                    // Rebuilt under Downloads_NFe in the application folder, mirroring what
                    // SalvarNfeNota stripped.
                    string basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads_NFe", cnpjLimpo + ObterSufixoAmbiente());
                    string caminhoCompletoXml = string.IsNullOrEmpty(cXml) ? "" : Path.Combine(basePath, cXml);
                    string caminhoCompletoPdf = string.IsNullOrEmpty(cPdf) ? "" : Path.Combine(basePath, cPdf);

                    string dataExibicao = ConverterDataParaExibicao(dataIso);
                    decimal valor = (decimal)valorDb;

                    // For outgoing notes the destinatário (stored in the Tomador columns) is
                    // shown. Otherwise the emitente is shown.
                    string prestadorDocLimpo = tipo == "Saída" ? tomadorCnpj : prestadorCnpj;
                    string prestadorRazao = tipo == "Saída" ? tomadorNome : prestadorNome;

                    var nota = new NotaFiscalModel
                    {
                        ChaveAcesso = chave,
                        Numero = numero,
                        DataEmissao = dataExibicao,
                        Prestador = FormatarCnpj(prestadorDocLimpo),
                        RazaoSocial = prestadorRazao,
                        Valor = valor.ToString("C2"),
                        Tipo = tipo,
                        Status = status,
                        CaminhoXml = caminhoCompletoXml,
                        CaminhoPdf = caminhoCompletoPdf,
                        Competencia = "",
                        SituacaoManifestacao = situacaoManifestacao,
                        CodigoManifestacao = codigoManifestacao,
                        ProtocoloManifestacao = protocoloManifestacao,
                        DataManifestacao = dataManifestacao,
                        TemXmlCompleto = temXmlCompleto
                    };

                    resultado.Add(nota);
                }
            }
            catch (Exception)
            {
            }

            return resultado;
        }

        /// <summary>
        /// Checks Nfe_Eventos only, so NFS-e cancellations never count here. Errors read as false.
        /// </summary>
        public static bool ExisteNfeChaveCancelada(string chaveAcesso, string cnpjActive)
        {
            try
            {
                string connectionString = GetConnectionString(cnpjActive);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = "SELECT 1 FROM Nfe_Eventos WHERE ChaveAcesso = @ChaveAcesso AND EhCancelamento = 1 LIMIT 1;";
                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@ChaveAcesso", chaveAcesso);

                var result = cmd.ExecuteScalar();
                return result != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stored under its own key, so NF-e and NFS-e NSU positions in the same database are
        /// tracked separately.
        /// </summary>
        public static void SalvarNfeUltimoNsu(string cnpj, long nsu)
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = @"
                        INSERT INTO ParametrosLocais (Chave, Valor) 
                        VALUES ('Nfe_UltimoNSU', @Valor)
                        ON CONFLICT(Chave) DO UPDATE SET Valor = excluded.Valor;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@Valor", nsu.ToString());
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gives 0 when the key is missing, unparsable or unreadable.
        /// </summary>
        public static long ObterNfeUltimoNsu(string cnpj)
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = "SELECT Valor FROM ParametrosLocais WHERE Chave = 'Nfe_UltimoNSU' LIMIT 1;";
                using var cmd = new SqliteCommand(sql, connection);
                object? result = cmd.ExecuteScalar();

                if (result != null && long.TryParse(result.ToString(), out long valor))
                {
                    return valor;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Kept apart from the last NSU under the key 'Nfe_MaxNSU'. Each call replaces the previous
        /// value.
        /// </summary>
        public static void SalvarNfeMaxNsu(string cnpj, long maxNsu)
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = @"
                        INSERT INTO ParametrosLocais (Chave, Valor) 
                        VALUES ('Nfe_MaxNSU', @Valor)
                        ON CONFLICT(Chave) DO UPDATE SET Valor = excluded.Valor;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                cmd.Parameters.AddWithValue("@Valor", maxNsu.ToString());
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same fallback to 0 as the other NSU readers.
        /// </summary>
        public static long ObterNfeMaxNsu(string cnpj)
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = "SELECT Valor FROM ParametrosLocais WHERE Chave = 'Nfe_MaxNSU' LIMIT 1;";
                using var cmd = new SqliteCommand(sql, connection);
                object? result = cmd.ExecuteScalar();

                if (result != null && long.TryParse(result.ToString(), out long valor))
                {
                    return valor;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        public static void SalvarNfeUltimaConsultaSucesso(string cnpj, DateTime dataHora)
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = @"
                        INSERT INTO ParametrosLocais (Chave, Valor) 
                        VALUES ('Nfe_UltimaConsultaSucesso', @Valor)
                        ON CONFLICT(Chave) DO UPDATE SET Valor = excluded.Valor;
                    ";

                using var cmd = new SqliteCommand(sql, connection);
                // The "o" round-trip format keeps fractional seconds and, for Local or Utc values,
                // the offset or Z marker.
                cmd.Parameters.AddWithValue("@Valor", dataHora.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null when nothing is stored, parsing fails or the query fails.
        /// </summary>
        public static DateTime? ObterNfeUltimaConsultaSucesso(string cnpj)
        {
            try
            {
                string connectionString = GetConnectionString(cnpj);

                using var connection = new SqliteConnection(connectionString);
                connection.Open();

                string sql = "SELECT Valor FROM ParametrosLocais WHERE Chave = 'Nfe_UltimaConsultaSucesso' LIMIT 1;";
                using var cmd = new SqliteCommand(sql, connection);
                object? result = cmd.ExecuteScalar();

                // Parsed without round-trip styles, so a value with an offset or Z comes back
                // converted to local time.
                if (result != null && DateTime.TryParse(result.ToString(), out DateTime valor))
                {
                    return valor;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Closes idle pooled connections, which releases their handles on the database files.
        /// Errors are ignored.
        /// </summary>
        public static void LimparPoolConexoes()
        {
            try
            {
                SqliteConnection.ClearAllPools();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the company database to destinoCaminhoFisico. Unlike the other methods, it can
        /// throw: when both the online backup and the file copy fail, the caller sees the
        /// exception.
        /// </summary>
        public static void FazerBackupBancoSeguro(string cnpj, string destinoCaminhoFisico)
        {
            try
            {
                // Limpar pool para forçar o fechamento dos file handles do SQLite
                LimparPoolConexoes();

                string connectionString = GetConnectionString(cnpj);
                // Turning pooling off for this connection means disposing it really closes the
                // file handle instead of returning it to the pool.
                if (!connectionString.Contains("Pooling=False", StringComparison.OrdinalIgnoreCase))
                {
                    connectionString += ";Pooling=False";
                }

                using var sourceConn = new SqliteConnection(connectionString);
                // The destination is opened in the default read-write-create mode, so a missing
                // destination file is created, and its contents are replaced by the backup.
                using var destinationConn = new SqliteConnection($"Data Source={destinoCaminhoFisico};Pooling=False");

                // Both connections must be open before BackupDatabase, which copies the live
                // source pages into the destination.
                sourceConn.Open();
                destinationConn.Open();

                // Método nativo de backup do SQLite
                sourceConn.BackupDatabase(destinationConn);
            }
            catch (Exception)
            {
                // Se der erro no BackupDatabase, tentaremos um File.Copy forçado visando lidar com encerramento atrasado do GC
                System.GC.Collect();
                // The using declarations belong to the try block, so both connections are already
                // disposed when this runs. Collecting and finalizing releases handles from
                // connections that other code left undisposed before the copy is tried.
                System.GC.WaitForPendingFinalizers();
                LimparPoolConexoes();

                // Falls back to copying the physical file, overwriting any existing destination.
                string arquivoFisico = GetDbFilePath(cnpj);
                if (System.IO.File.Exists(arquivoFisico))
                {
                    System.IO.File.Copy(arquivoFisico, destinoCaminhoFisico, true);
                }
                else
                {
                    // Rethrows the exception from the backup attempt when there is no source file
                    // to copy. An exception thrown by File.Copy itself also propagates.
                    throw;
                }
            }
        }
    }
}
