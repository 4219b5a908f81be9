using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;

namespace MinoLin;

/// <summary>
/// AllariaRecord is and ObservableObject, which implements PropertyChanged event that is important for datagrids
/// </summary>
public class AllariaRecord
    : ObservableObject
{
    [Display(AutoGenerateField = false), Browsable(false)]
    public virtual AllariaRecordStatus AllariaModified { get; set; }

    [Display(AutoGenerateField = false), Browsable(false)]
    public virtual object[]? AllariaOrigdata { get; set; }

    /// <summary>
    /// Runs before the new value is stored, so the flag is set even if the change is later
    /// rejected.
    /// </summary>
    protected override void OnPropertyChanging(PropertyChangingEventArgs? e)
    {
        if (e is not null)
        {
            Type classType = GetType();

            // Changes to AllariaModified itself are excluded, otherwise setting the flag would
            // re-flag it.
            if (!string.IsNullOrEmpty(e.PropertyName)
                && string.Compare(e.PropertyName, nameof(AllariaModified), CultureInfo.CurrentCulture, CompareOptions.None) != 0)
            {
                // Properties that cannot be found, such as names raised for computed values, leave
                // the flag unchanged.
                PropertyInfo? prop = classType.GetRuntimeProperty(e.PropertyName);

                // Ors the bit in, so any other status bits already set are kept.
                if (prop is not null && prop.GetCustomAttribute(typeof(AllariaIgnore), true) is not AllariaIgnore)
                    AllariaModified |= AllariaRecordStatus.Modified;
            }
            base.OnPropertyChanging(e);
        }
    }
}
