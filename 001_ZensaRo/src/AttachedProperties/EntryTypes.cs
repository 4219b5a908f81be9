/*
 * Enumerates seven entry kinds with implicit values, RefData as 0 through NotValidated as 6.
 */
using CommunityToolkit.Mvvm.Input;
using ZensaRo.Models;
using MinoLin;

namespace ZensaRo.AttachedProperties
{
    public enum EntryTypes
    {
        RefData,
        Inventory,
        NumInt,
        Quantity,
        Money,
        MappedCode,
        NotValidated
    }
}
