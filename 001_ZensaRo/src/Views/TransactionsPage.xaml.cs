/*
 * Page code-behind that binds to the view model, sets the shell title and loads the view model's
 * data on arrival, then calls RotateScreen and dismisses any visible snackbar on leaving.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Maui.Alerts;
using ZensaRo.ViewModels;
using Syncfusion.Maui.DataGrid;

namespace ZensaRo.Views {
    public partial class TransactionsPage : ContentPage {
        private TransactionsViewModel Vm { get; set; }

        public TransactionsPage(TransactionsViewModel viewModel) {
            BindingContext = viewModel;
            Vm = viewModel;
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigatedToEventArgs args) {
            base.OnNavigatedTo(args);
            Shell.Current.Title = Title;

            // The data load runs after the title is set, so the title shows while it completes.
            await Vm.InitializeAsync();
        }

        protected override void OnNavigatingFrom(NavigatingFromEventArgs args) {
            Vm.RotateScreen();
            
            if (Snackbar.IsShown) {
                Vm.snackbar?.Dismiss();
            }
            base.OnNavigatingFrom(args);
        }

        private void SfDataGrid_QueryRowHeight(object sender, DataGridQueryRowHeightEventArgs e) {
            // Skip the first row, so they will use automatic row heights
            if (e.RowIndex != 0) {
                // Each row after the first is sized to fit its content.
                e.Height = e.GetIntrinsicRowHeight(e.RowIndex);
                e.Handled = true;
            }
        }
    }
}
