// Command-line host for the stand-in of the outside services SolreRio calls (vendor's sign-in API,
// SEFAZ NF-e web services, national NFS-e ADN). The tests start ServidoresStandIn in-process; this
// Main is for trying the app by hand:
//   dotnet run --project stubs/Servidores -- --dados ./dados --urls http://127.0.0.1:5080
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace Servidores
{
    internal static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            string dados = "dados", urls = "http://127.0.0.1:5080";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--dados" && i + 1 < args.Length) dados = args[++i];
                else if (args[i] == "--urls" && i + 1 < args.Length) urls = args[++i];
                else
                {
                    Console.Error.WriteLine("Uso: Servidores --dados <pasta> [--urls http://127.0.0.1:5080]");
                    return 2;
                }
            }
            if (!Directory.Exists(dados))
                Console.Error.WriteLine($"Aviso: a pasta de dados '{dados}' não existe (as respostas virão vazias até ser criada).");

            WebApplication app = ServidoresStandIn.Criar(dados, urls);
            await app.StartAsync();
            Console.WriteLine($"Servidores (stand-in) em {string.Join(", ", app.Urls)}, dados: {Path.GetFullPath(dados)}. Ctrl+C para sair.");
            await app.WaitForShutdownAsync();
            return 0;
        }
    }
}
