// Stand-in for Syncfusion.Maui.DataGrid (and the Syncfusion.Maui.Core hosting and licensing calls),
// which the registries here do not serve: the grid, columns, properties and event that ZensaRo's
// XAML uses. The grid holds its rows (ItemsSource) and columns; whoever shows it reads each row's
// cell by the column's MappingName, and a template column's cell is its CellTemplate's content with
// the row as BindingContext.
using System.Collections;
using System.Collections.ObjectModel;

namespace Syncfusion.Maui.DataGrid
{
    public enum DataGridSelectionMode { None, Single }
    public enum ColumnsAutoGenerateMode { None, Reset }
    public enum GridLinesVisibility { None, Both }
    public enum ColumnWidthMode { None, Fill }

    public class SfDataGrid : View
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfDataGrid));
        public static readonly BindableProperty SelectedRowProperty =
            BindableProperty.Create(nameof(SelectedRow), typeof(object), typeof(SfDataGrid), defaultBindingMode: BindingMode.TwoWay);

        public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public object? SelectedRow { get => GetValue(SelectedRowProperty); set => SetValue(SelectedRowProperty, value); }
        public ObservableCollection<DataGridColumn> Columns { get; } = [];
        public DataGridSelectionMode SelectionMode { get; set; }
        public ColumnsAutoGenerateMode AutoGenerateColumnsMode { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public GridLinesVisibility GridLinesVisibility { get; set; }
        public GridLinesVisibility HeaderGridLinesVisibility { get; set; }
        public ColumnWidthMode ColumnWidthMode { get; set; }

        // Rows are not measured with no screen, so no height is ever asked for.
#pragma warning disable CS0067
        public event EventHandler<DataGridQueryRowHeightEventArgs>? QueryRowHeight;
#pragma warning restore CS0067
    }

    public class DataGridQueryRowHeightEventArgs : EventArgs
    {
        public int RowIndex { get; init; }
        public double Height { get; set; }
        public bool Handled { get; set; }
        public double GetIntrinsicRowHeight(int rowIndex) => Height;
    }

    public abstract class DataGridColumn : BindableObject
    {
        public string HeaderText { get; set; } = string.Empty;
        public string MappingName { get; set; } = string.Empty;
        public double Width { get; set; } = double.NaN;
        public Thickness HeaderPadding { get; set; }
        public Thickness CellPadding { get; set; }
        public TextAlignment HeaderTextAlignment { get; set; }
        public TextAlignment CellTextAlignment { get; set; }
        public bool LoadUIView { get; set; }
    }

    public class DataGridTextColumn : DataGridColumn { }

    public class DataGridDateColumn : DataGridColumn
    {
        public string Format { get; set; } = "d";
    }

    public class DataGridTemplateColumn : DataGridColumn
    {
        public DataTemplate? CellTemplate { get; set; }
    }
}

namespace Syncfusion.Maui.Core.Hosting
{
    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder ConfigureSyncfusionCore(this MauiAppBuilder builder) => builder;
    }
}

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>The stand-in accepts no key: the controls stay unlicensed whatever is passed.</summary>
        public static void RegisterLicense(string licenseKey) { }
    }
}
