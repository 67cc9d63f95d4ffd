// Stand-in dos membros estáticos de sessão da classe App (App.xaml.cs) que os serviços leem.
// A App real deriva de System.Windows.Application (PresentationFramework), que não carrega no
// Linux; os testes definem aqui só o estado da sessão, como o login o deixaria.
using System.Collections.Generic;
using SolreRio.Models;

namespace SolreRio
{
    public static class App
    {
        public static EscritorioEmpresaDto CurrentCompany { get; set; } = null!;
        public static bool IsEscritorio { get; set; }
        public static string CnpjEscritorio { get; set; } = null!;
        public static List<EscritorioEmpresaDto> EmpresasEscritorio { get; set; } = null!;
    }
}
