/*
 * Sets the view-model contract: dialog and navigation services, a read-only busy flag, a settable
 * initialized flag and an async initializer, plus Shell query attributes through
 * IQueryAttributable.
 */
using Microsoft.Maui.Controls;
using ZensaRo.Services.Dialog;
using ZensaRo.Services.Navigation;
using System.Threading.Tasks;

namespace ZensaRo.ViewModels.Base;

public interface IViewModelBase : IQueryAttributable
{
    IDialogService DialogService { get; }

    INavigationService NavigationService { get; }
  
    bool IsBusy { get; }

    bool IsInitialized { get; set; }
    Task InitializeAsync();
}
