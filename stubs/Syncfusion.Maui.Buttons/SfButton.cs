// Stand-in for Syncfusion.Maui.Buttons, which the registries here do not serve: a Button with the
// properties TransactionsPage.xaml sets.
namespace Syncfusion.Maui.Buttons;

public class SfButton : Button
{
    public bool ShowIcon { get; set; }
    public Brush? Stroke { get; set; }
}
