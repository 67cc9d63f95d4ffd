using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SolreRio.Models;

namespace SolreRio
{
    public partial class CompanySelectionWindow : Window
    {
        private string _lastHeaderClicked = "";
        private ListSortDirection _lastDirection = ListSortDirection.Ascending;

        public EscritorioEmpresaDto? EmpresaSelecionada { get; private set; }

        public CompanySelectionWindow(List<EscritorioEmpresaDto> empresas, string nomeEscritorio, string cnpjEscritorio)
        {
            InitializeComponent();
            this.lstEmpresas.ItemsSource = empresas;
            this.txtNomeEscritorio.Text = nomeEscritorio;
            this.txtCnpjEscritorio.Text = FormatarCnpj(cnpjEscritorio);
        }

        private string FormatarCnpj(string cnpj)
        {
            if (string.IsNullOrEmpty(cnpj) || cnpj.Length != 14) return cnpj;
            return $"{cnpj.Substring(0, 2)}.{cnpj.Substring(2, 3)}.{cnpj.Substring(5, 3)}/{cnpj.Substring(8, 4)}-{cnpj.Substring(12, 2)}";
        }

        private void BtnAcessar_Click(object sender, RoutedEventArgs e)
        {
            ConfirmarSelecao();
        }

        private void LstEmpresas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ConfirmarSelecao();
        }

        private void ConfirmarSelecao()
        {
            if (lstEmpresas.SelectedItem is EscritorioEmpresaDto empresa)
            {
                this.EmpresaSelecionada = empresa;
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show("Por favor, selecione uma empresa para acessar.", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is GridViewColumnHeader headerClicked && headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                var headerText = headerClicked.Column.Header as string ?? "";
                string sortBy = "";
                
                switch (headerText)
                {
                    case "CNPJ": sortBy = "Cnpj"; break;
                    case "Razão Social": sortBy = "RazaoSocial"; break;
                    case "NF-e / NFS-e": sortBy = "AcessoCustom"; break;
                    case "Fiscal": sortBy = "AcessoFiscal"; break;
                    case "Status": sortBy = "Ativo"; break;
                }

                if (!string.IsNullOrEmpty(sortBy))
                {
                    ListSortDirection direction;
                    if (sortBy == _lastHeaderClicked)
                    {
                        direction = _lastDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }

                    Ordenar(sortBy, direction);
                    _lastHeaderClicked = sortBy;
                    _lastDirection = direction;
                }
            }
        }

        private void Ordenar(string sortBy, ListSortDirection direction)
        {
            ICollectionView? dataView = CollectionViewSource.GetDefaultView(lstEmpresas.ItemsSource);
            if (dataView != null)
            {
                dataView.SortDescriptions.Clear();
                SortDescription sortDescription = new SortDescription(sortBy, direction);
                dataView.SortDescriptions.Add(sortDescription);
                dataView.Refresh();
            }
        }
    }
}
