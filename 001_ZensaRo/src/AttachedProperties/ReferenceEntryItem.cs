namespace ZensaRo.AttachedProperties;

using Microsoft.IdentityModel.Tokens;
using Models;
using PortalSql = MinoLin.PortalSqlCalls;


/// <summary>
/// Respresents a reference barcode entry
/// </summary>
public class ReferenceEntryItem : EntryItem
{
    // valid types for this object
    public List<BarCodeReferenceType> ValidTypes { get; set; }

    // the reference type
    public BarCodeReferenceType? RefType { get; set; }

    // the ref number
    public int RefData { get; set; }

    // description
    private string _name;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    // constructor
    public
    ReferenceEntryItem(PortalSql connection, List<BarCodeReferenceType> validTypes = null) : base(connection)
    {
        // A null list becomes empty. With no valid types, the unknown-type search tries nothing
        // and every value fails the membership check below.
        ValidTypes = validTypes ?? [];
    }



    /// <summary>
    /// Validates the data
    /// </summary>
    public override async Task<bool>
    Validate()
    {
        bool of_baseValidation = await base.Validate();

        // manage values
        ScannedBarcodeValue = null;
        if (!of_baseValidation || ValueToValidate == null)
        {
            return false;
        }

        


        //  Get the type and data based on the entered value
        RefType = GetBarcodeRefType(ValueToValidate);
        if (RefType != BarCodeReferenceType.Unknown)
        {
            // Barcodes of a known type carry one leading and one trailing marker character, which
            // are stripped before lookup. For example, a 6-character value is looked up by its
            // inner 4 characters.
            int ldec_refNbr;  string ls_description;
            (ldec_refNbr, ls_description) =  await GetReferenceDataFromType(RefType, ValueToValidate.Substring(1, ValueToValidate.Length - 2));
            RefData = ldec_refNbr;
            Name = ls_description;
        }
        else
        {
            // For an unrecognised format, every valid type is tried with the full value. The user
            // picks one when more than one type matches.
            await SetRefDataWithUnknownRefType(ValueToValidate, ValidTypes);
           
        }


        // 0 is the not-found value from GetReferenceDataFromType. Not-found is reported before any
        // type error.
        if (RefData == 0)
        {
            throw new Exception("Item not found.");
        }
        
        if (RefType == BarCodeReferenceType.Unknown)
        {
            throw new Exception("Unable to determine item type.");
        }
        
        // A null RefType is tested as Unknown.
        if (!ValidTypes.Contains(RefType.GetValueOrDefault(BarCodeReferenceType.Unknown)))
        {
            throw new Exception("The item entered is not a valid type for this field.");
        }


        IsValidated = true;
        return true;

    }


    /// <summary>
    /// Retrieves the reference number based on a barcode's reference type
    /// </summary>
    /// <param name="type">The barcode reference type</param>
    /// <param name="barcodeInfo">The info stored in the barcode</param>
    /// <returns>The reference number or 0 if it could not be found</returns>
    public async Task<(int, string)>
    GetReferenceDataFromType(BarCodeReferenceType? type, string barcodeInfo)
    {
        // determine proper search
        try
        {
            // return all the things
            switch (type)
            {
                // Each case returns the record's id and display name. A null record falls through
                // to (0, empty).
                case BarCodeReferenceType.Account:
                    {
                        GLAccts accountRecord = await Lookup.LookupAccount(barcodeInfo, AllariaConnection);

                        if (accountRecord != null)
                        {
                            return (accountRecord.AutoIncrementID, accountRecord.AcctName);
                        }

                        break;
                    }
                case BarCodeReferenceType.Equipment:
                    {
                        Equipmen equipment = await Lookup.LookupEquipment(barcodeInfo, AllariaConnection);

                        if (equipment != null)
                        {
                            return (equipment.EquipmenId, equipment.Name);
                        }

                        break;
                    }
                case BarCodeReferenceType.WorkOrder:
                    {
                        WorkOrde workOrder = await Lookup.LookupWorkOrder(barcodeInfo, AllariaConnection);

                        if (workOrder != null)
                        {
                            return (workOrder.WONbr, workOrder.DescriptionOfWork);
                        }
                        break;
                    }
                case BarCodeReferenceType.PurchaseOrder:
                    {
                        POHeader poHeader = await Lookup.LookupPurchaseOrder(barcodeInfo, AllariaConnection);

                        if (poHeader != null)
                        {
                            // Purchase orders supply no display name, so Name is left empty.
                            return (poHeader.POHeaderId, string.Empty);
                        }
                        break;
                    }
            }

        }
        catch (Exception e)
        {
            // Any lookup failure aborts the whole validation, including a failure on one type
            // during an unknown-type search.
            throw new Exception("An error occurred while looking up the entry.\n\n" + (e.InnerException ?? e), e);
        }


        // default
        return (0, string.Empty);


    }


    //  Returns the ref data for a barcode with potentially more than one type
    public async Task<bool>
    SetRefDataWithUnknownRefType(string barcodeInfo, List<BarCodeReferenceType> validTypes)
    {
        // Collects every type whose lookup returned a nonzero id, in ValidTypes order.
        List<(BarCodeReferenceType Type, (int, string) RefData)> potentialRefData = new();

        foreach (BarCodeReferenceType type in validTypes)
        {
            (int Value, string) ref_info = await GetReferenceDataFromType(type,barcodeInfo);

            if (ref_info.Value != 0)
            {
                potentialRefData.Add((type, ref_info));
            }
        }


        // If we have more than one ref have user pick one
        if (potentialRefData.Count > 1)
        {
            // convert Barcode ref types to string array
            string[] list = new string[potentialRefData.Count];
            for (int i = 0; i < potentialRefData.Count; i++)
            {
                // Each entry is prefixed with its index, e.g. "0. Account" or "1. Work Order". The
                // choice is read back from that prefix.
                list[i] = i + ". " + GetPrettyRefTypeName(potentialRefData[i].Type);
            }
            
            // display the sheet to the user
            string userInput = string.Empty;

            // use either the main page to display the sheet, or if the application data is not available in that context, try to grab it in the normal way
            if (Application.Current?.MainPage != null)
            {
                userInput = await Application.Current.MainPage.DisplayActionSheet("Select Reference Type", "Cancel", null, list);
            }
            else
            {
                // With no main page, no sheet is shown and the ambiguity resolves as a cancel.
                userInput = await Task.FromResult(string.Empty);
            }

            // if they didn't cancel try to get it
            if (!userInput.IsNullOrEmpty() && !userInput.Equals("Cancel"))
            {
                // Only the first character is read as the index, which holds while there are at
                // most ten matches.
                int index = int.Parse(userInput.Substring(0,1));

                RefType = potentialRefData[index].Type;
                (int, string) refData = potentialRefData[index].RefData;


                RefData = refData.Item1;
                Name = refData.Item2;

                // The chosen type, id and name are set together so they always describe the same
                // record.
                return true;
            }


            // don't procceed
            return false;

        }

        //  If we found one reference set the ref number and exit the Task
        if (potentialRefData.Count == 1)
        {
            // A single match is taken without asking the user.
            RefType = potentialRefData[0].Type;
            (int, string) refData = potentialRefData[0].RefData;
            RefData = refData.Item1;

            Name = refData.Item2;
            return true;
        }


        // If we found 0 references return false
        return false;

    }


    /// <summary>
    /// Clears all data for this control
    /// </summary>
    public override void ClearData()
    {
        base.ClearData();
        RefType = null;
        RefData = 0;
        Name = string.Empty;
    }

    /// <summary>
    /// Clears validated data for this control only
    /// </summary>
    public override void ClearValidatedData()
    {
        base.ClearValidatedData();
        RefType = null;
        RefData = 0;
        Name = string.Empty;
    }



    /// <summary>
    /// Helper method to convert a <see cref="BarCodeReferenceType"/> into a human readable string.
    /// </summary>
    /// <param name="type">Bar code ref type to convert to string</param>
    /// <returns>The string version of <paramref name="type"/></returns>
    private string
    GetPrettyRefTypeName(BarCodeReferenceType type)
    {
        // Produces the labels shown in the reference type sheet.
        switch (type)
        {
            case BarCodeReferenceType.Equipment:
                return "Equipment";

            case BarCodeReferenceType.Account:
                return "Account";

            case BarCodeReferenceType.WorkOrder:
                return "Work Order";

            case BarCodeReferenceType.PurchaseOrder:
                return "Purchase Order";

            case BarCodeReferenceType.Inventory:
                return "Inventory";

            case BarCodeReferenceType.Unknown:
                return "Unknown";

            // Any value not listed is shown as "Unknown".
            default:
                return "Unknown";
        }
    }
}
