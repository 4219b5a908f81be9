using System;
using CommunityToolkit.Maui.Alerts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using ZensaRo.ViewModels;
using ZensaRo.Services;

namespace ZensaRo.Views
{
    public partial class MeterReadPage : ContentPage
    {
        public MeterReadViewModel Vm { get; set; }

        public MeterReadPage(MeterReadViewModel viewModel)
        {
            // Binding context and Vm are set before InitializeComponent so the XAML bindings
            // resolve against this view model from the start.
            BindingContext = viewModel;
            Vm = viewModel;

            InitializeComponent();
        }

        /// <summary>
        /// Focus and the focus target are set before awaiting InitializeAsync, so the reference
        /// entry is ready for a scan while the view model loads.
        /// </summary>
        protected override async void OnNavigatedTo(NavigatedToEventArgs args)
        {
            base.OnNavigatedTo(args);
            Shell.Current.Title = Title;

            ReferenceEntry.Focus();
            Vm.AfterSaveFocusEntry = ReferenceEntry;

            Vm.TopLayoutName = nameof(MeterReadLayout);
            await Vm.InitializeAsync();
        }

        protected override void OnNavigatingFrom(NavigatingFromEventArgs args)
        {
            // Unregister first so messages sent while the page is leaving do not reach a view
            // model whose page is going away.
            Vm.UnregisterMessenger();

            if (Snackbar.IsShown)
                Vm.snackbar?.Dismiss();

            // Disconnecting the handlers detaches the native views, so the entries and button are
            // not reused once the page is left.
            ReferenceEntry.Handler?.DisconnectHandler();
            MileageEntry.Handler?.DisconnectHandler();
            HoursEntry.Handler?.DisconnectHandler();
            SaveBtn.Handler?.DisconnectHandler();

            base.OnNavigatingFrom(args);
        }

        /// <summary>
        /// Each Completed handler plays the tone and moves focus forward only when the view model
        /// accepts the value; otherwise focus stays on the same entry for another try.
        /// </summary>
        private async void Reference_Completed(object sender, EventArgs e)
        {
            if (await Vm.SubmitReferenceItem())
            {
                AudioPlayer.PlaySuccessSound();
                MileageEntry.Focus();
            }
            else
                ReferenceEntry.Focus();
        }

        private async void Mileage_Completed(object sender, EventArgs e)
        {
            if (await Vm.SubmitMileage())
            {
                AudioPlayer.PlaySuccessSound();
                HoursEntry.Focus();
            }
            else
                MileageEntry.Focus();
        }

        private async void Hours_Completed(object sender, EventArgs e)
        {
            if (await Vm.SubmitHours())
            {
                AudioPlayer.PlaySuccessSound();
                SaveBtn.Focus();
            }
            else
                HoursEntry.Focus();
        }

        private void Reference_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Need to clear it in case person does not have time to click the Ok button before hitting submit
            Vm.RefItem.ClearValidatedData();
        }

        private void Mileage_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Need to clear it in case person does not have time to click the Ok button before hitting submit
            Vm.MileageItem.ClearValidatedData();
        }

        private void Hours_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Need to clear it in case person does not have time to click the Ok button before hitting submit
            Vm.HoursItem.ClearValidatedData();
        }
    }
}
