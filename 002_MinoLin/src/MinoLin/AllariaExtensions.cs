/*
 * Builds synchronized observable collections in one of two ways: by copying any sequence item by
 * item, or by turning each DataTable row into a new T.
 * CreateSynchronizedObservableCollectionFromTable calls CreateItemFromRow for each row, and
 * CreateItemFromRow calls SetItemFromRow, which copies each cell into the public property named
 * after its column.
 */
using System.Reflection;
using SharedCode.MvvmModels;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace MinoLin;

public static class AllariaExtensions
{
    /// <summary>
    /// An empty sequence gives an empty collection.
    /// </summary>
    public static SynchronizedObservableCollection<T> ToAllariaObservableCollection<T>(this IEnumerable<T> coll)
    {
        SynchronizedObservableCollection<T> CollT = new();
        foreach (var rec in coll)
            CollT.Add(rec);

        return CollT;
    }

    public static SynchronizedObservableCollection<T> CreateSynchronizedObservableCollectionFromTable<T>([NotNull] DataTable tbl)
        where T : new()
    {
        SynchronizedObservableCollection<T> coll = [];

        foreach (DataRow row in tbl.Rows)
            coll.Add(CreateItemFromRow<T>(row));

        return coll;
    }

    private static T CreateItemFromRow<T>(DataRow row) where T : new()
    {
        // create the object of desired class type
        T item = new();

        // get the common properties
        SetItemFromRow(item, row);

        return item;
    }

    private static void SetItemFromRow<T>([NotNull] T item, [NotNull] DataRow row) where T : new()
    {
        // go through each column
        foreach (DataColumn c in row.Table.Columns)
        {
            // find the property for the column
            PropertyInfo? prop = item?.GetType().GetProperty(c.ColumnName);

            // Columns with no matching property and DBNull cells are skipped, so those properties
            // keep their constructor defaults. SetValue throws if a cell's type does not fit the
            // property.
            if (prop is not null && row[c] != DBNull.Value)
                prop.SetValue(item, row[c], null);
        }
    }

}
