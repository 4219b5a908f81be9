using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.SqlClient;
using SharedCode;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using SharedCode.MvvmModels;
using System.Text;
using System.Globalization;

namespace MinoLin;

public class AllariaTable<T> : ObservableObject, IDisposable where T : new()
{
	private readonly PropertyInfo[] _classPropertyInfo; //properties of allaria table you want to read

	private bool _isAdding;

	public bool IsAdding
	{
		get => _isAdding;
		private set => SetProperty(ref _isAdding, value);
	}

	private bool _disposed = false;


	#region Properties

	//Sqlserver related property
	public CogSqlResults SqlResults { get; set; } = null;

	private int[] MapData { get; set; }


	//Allaria Objects
	public SynchronizedObservableCollection<T> Rows { get; private set; }

	[Browsable(false)]
	public List<T> DelRows { get; private set; }

	/// <summary>
	/// Gets or sets mapping data between existing properties and sql columns
	/// </summary>
	[Browsable(false)]
	public SqlColumn[] SqlSchema { get; private set; } = [];

	//allaria properties as avalable for early binding in database
	[Browsable(false)]
	public bool AutoGenPrimaryKey { get; private set; }

	[Browsable(false)]
	public int PrimarykeyIndex { get; private set; }

	[Browsable(false)]
	public int ModifiedIndex { get; private set; }

	[Browsable(false)]
	public int OriginalDataIndex { get; private set; }


	[Browsable(false)]
	public string TableName { get; private set; } = string.Empty;

	public string SqlText { get; private set; } = string.Empty;

	public bool SuppressChangeNotificationsForRowsCollection { get; set; } = false;

	#endregion

	#region Portal Properties

	[Browsable(false)]
	public ISqlInterfaceCalls? PortalInterfaceCalls { get; set; }

	[Browsable(false)]
	public int UserId { get; set; } = 0;

	[Browsable(false)]
	public bool AutoRefresh { get; set; } = false;

	#endregion

	/// <summary>
	/// Initializes a new instance of the <see cref="AllariaTable{T}"/> class.
	/// </summary>
	public AllariaTable()
	{
		//initialize if needed
		PortalInterfaceCalls ??= new PortalSqlCalls(string.Empty);

		// Every index and MapData slot below is a position in this array, so its order must stay
		// fixed for the life of the table.
		_classPropertyInfo = typeof(T).GetRuntimeProperties().ToArray();
		Rows = new SynchronizedObservableCollection<T>();
		DelRows = [];
		PrimarykeyIndex = -1;
		ModifiedIndex = -1;
		OriginalDataIndex = -1;
		AutoGenPrimaryKey = false;
		MapData = new int[_classPropertyInfo.Length];
		// -1 means the property has no column in the current result. Every read and write loop
		// skips those properties.
		for (int i = 0; i < _classPropertyInfo.Length; i++) { MapData[i] = -1; }

		//find ids's and modified
		for (int y = 0; y < _classPropertyInfo.Length; y++)
		{
			PropertyInfo pm = _classPropertyInfo[y];
			// If several properties carry PrimaryKeyAttribute, the last one wins. The AutoGen flag
			// is only checked on a primary key property.
			if (pm.GetCustomAttribute(typeof(PrimaryKeyAttribute), true) is PrimaryKeyAttribute)
			{
				PrimarykeyIndex = y;
				if (pm.GetCustomAttribute(typeof(AutoGenAttribute), true) is AutoGenAttribute)
				{
					AutoGenPrimaryKey = true;
				}
			}
			// These two properties are found by exact name; a property with any other spelling is
			// treated as an ordinary column.
			switch (pm.Name)
			{
				case "AllariaModified":
					ModifiedIndex = y;
					break;
				case "AllariaOrigdata":
					OriginalDataIndex = y;
					break;
			}
		}
	}

	public AllariaTable(ISqlInterfaceCalls allariaConnection) : this()
	{
		if (allariaConnection != null) PortalInterfaceCalls = allariaConnection;
	}

	/// <summary>
	/// Gets the version from the database using a portal sql interface
	/// </summary>
	/// <returns>A Task with a AllariaVersion structure</returns>
	public async Task<AllariaVersionInfo?> GetVersionAsync()
	{
		CogSqlResults? results = await PortalInterfaceCalls.GetVersionAsync("11", 12);

		//nothing returned
		if (results == null) return null;

		//something wrong
		if (results.Error) return new AllariaVersionInfo();

		// The portal returns version, product level, edition and version tag in that order, and
		// the portal's own version in Message.
		string? sqlversion = (results.Data as object[])?[0] as string;
		string? productlevel = (results.Data as object[])?[1] as string;
		string? sqledition = (results.Data as object[])?[2] as string;
		string? sqlversiontag = (results.Data as object[])?[3] as string;
		string portalver = results.Message;

		var retval = new AllariaVersionInfo { SqlEdition = sqledition ?? string.Empty, SqlProductLevel = productlevel ?? string.Empty, SqlVersionTag = sqlversiontag ?? string.Empty };
		// A string that cannot be parsed gives an empty Version (0.0) rather than an error.
		_ = Version.TryParse(sqlversion, out Version? x);
		retval.SqlVersion = x ?? new Version();
		_ = Version.TryParse(portalver, out x);
		retval.PortalVersion = x ?? new Version();
		return retval;
	}


	#region Reading Data

	/// <summary>
	/// Reads in all data individually returned from a ExecuteReaderAsync sql statement
	/// </summary>
	/// <returns></returns>
	public async ValueTask<bool> ReadAllAsync()
	{
		bool done = await ReadAsync().ConfigureAwait(false);
		while (!done)
		{
			done = await ReadAsync(true).ConfigureAwait(false);

		}

		return true;
	}


	/// <summary>
	/// Reads in the data individually as it is returned
	/// </summary>
	/// <param name="append"></param>
	/// <returns></returns>
	/// <exception cref="AllariaReadException"></exception>
	public async ValueTask<bool> ReadAsync(bool append = false)
	{
		//nothing to do, so exit
		if (PortalInterfaceCalls == null) throw new AllariaPortalException("No Portal Defined");
		// Rows is cleared before the null and HasRows checks, so a non-append call always empties
		// the grid even when nothing is read.
		if (append == false) { Rows.Clear(); }
		if (SqlResults == null) return true;			//nothing is read, so exit
		if (!SqlResults.HasRows) return true;         //nothing is read, so exit

		//do the read on the database	
		CogSqlDataSet? readres = await PortalInterfaceCalls.ReadAsync(SqlResults.ReadPort).ConfigureAwait(false);
		if (readres == null) return true;             //nothing returned, so exit
		if (readres.Error) throw new AllariaReadException(readres.ErrorMsg); //something went wrong, exit

		//finally read the data
		for (int i = 0; i < readres.RowCount; i++)
		{
			object?[]? data = readres.Read();
			if (data != null)
			{
				T t = new();
				SetProperties(data, t);
				if (ModifiedIndex != -1) { _classPropertyInfo[ModifiedIndex].SetValue(t, AllariaRecordStatus.Read); }
				Rows.Add(t);
			}
		}

		// ReadAllAsync loops until this is true. Every early exit above also returns true, so an
		// empty or failed read cannot loop forever.
		return readres.Finished;       //must return true/false for loop
	}


	/// <summary>
	/// "THIS IS THE PROTECTED VERSION   Checks query for certain restrictions, mainly  Execute query and stores the read port information that can do the actual reading.
	///		//the actual reading of data is not done until the read is called.
	///		//only one port is opened per wahootable class so calls to
	///		//this function should only happen async unless a read is done.
	///		//MUST PROVIDE sqltableName"
	/// </summary>
	/// <param name="sqlText">Sql query string to run.</param>
	/// <param name="sqltablename">Name of table to use in some maintenance calls such as updates and deletes.</param>
	/// <param name="transactionid">If you use a transaction, pass the connection id of the transaction 0 is not a transaction.</param> 
	/// <returns>True if there are rows to read, false otherwise</returns>
	/// <exception cref="AllariaReadException"></exception>
	/// <exception cref="AllariaPortalException"></exception>
	public ValueTask<bool> PrepareReadAsync(string sqlText, string sqltablename, int transactionid = 0)
	{
		return AllariaPrepareReadAsync(sqlText, sqltablename, transactionid);
	}

	/// <summary>
	/// "THIS IS THE PUBLIC VERSION   Checks query for certain restrictions, mainly US Execute Reader and returns true or false if data is availble.
	///		//the actual reading of data is not done until the read is called.
	///		//only one port is opened per wahootable class so calls to
	///		//this function should only happen async unless a read is done.
	///		//SOLUTION.USES GENERIC NAME OF TABLE"
	/// </summary>
	/// <param name="sqlText">Sql query string to run.</param>
	/// <param name="transactionid">If you use a transaction, pass the connection id of the transaction.</param>
	/// <returns>True if there are rows to read, false otherwise</returns>
	/// <exception cref="AllariaReadException"></exception>
	/// <exception cref="AllariaPortalException"></exception>
	public ValueTask<bool> PrepareReadAsync(string sqlText, int transactionid = 0)
	{
		return AllariaPrepareReadAsync(sqlText, typeof(T).Name, transactionid);
	}

	/// <summary>
	/// "THIS IS THE PUBLIC SIMPLE VERSION  Run a preexisting query from the begining of reading.
	///		//USES GENERIC NAME OF TABLE"
	/// </summary>
	/// <param name="transactionid">If you use a transaction, pass the connection id of the transaction.</param>
	/// <returns></returns>
	/// <exception cref="AllariaReadException"></exception>
	/// <exception cref="AllariaPortalException"></exception>
	public ValueTask<bool> PrepareReadAsync(int transactionid = 0)
	{
		return AllariaPrepareReadAsync(SqlText, typeof(T).Name, transactionid);
	}


	//THIS IS THE COMMON CODE FOR prepareReadasync
	private async ValueTask<bool> AllariaPrepareReadAsync(string sqlText, string sqltablename, int transactionid)
	{
		if (PortalInterfaceCalls == null) throw new AllariaPortalException("No Portal Defined");
		//if a carrage return is in the sql text, sometimes the sql parser has problems that causes error, it's very rare, but just to be safe.
		sqlText = sqlText.Replace(Environment.NewLine, "\n");
		SqlResults = await PortalInterfaceCalls.ExecuteReaderAsync(sqlText, transactionid).ConfigureAwait(false);
		if (SqlResults != null && SqlResults.Error)
		{
			throw new AllariaReadException(SqlResults.Message);
		}
		// TableName is set even when the portal returns nothing, but SqlText is only replaced once
		// a result exists.
		TableName = sqltablename;
		if (SqlResults != null)
		{
			BuildMapData(SqlResults);
			SqlText = sqlText;
			return SqlResults.HasRows;
		}
		else
		{
			return false;
		}
	}


	public ValueTask PrepareAllariaQueryAndReadResults(string queryText, int transactionId = 0)
	{
		return PrepareAllariaQuery(queryText, typeof(T).Name, transactionId, false);
	}
	public ValueTask PrepareAllariaQueryAndReadResults(string queryText, string tableName, int transactionId = 0)
	{
		return PrepareAllariaQuery(queryText, tableName, transactionId, false);
	}

	public ValueTask PrepareAllariaQueryOnly(string queryText, int transactionId = 0)
	{
		return PrepareAllariaQuery(queryText, typeof(T).Name, transactionId, true);
	}
	public ValueTask PrepareAllariaQueryOnly(string queryText, string tableName, int transactionId = 0)
	{
		return PrepareAllariaQuery(queryText, tableName, transactionId, true);
	}

	async ValueTask PrepareAllariaQuery(string queryText, string tableName, int transactionId, bool noRead)
	{
		if (this == null)
			throw new ArgumentOutOfRangeException(nameof(AllariaTable<T>), $"{nameof(AllariaTable<T>)} cannot be null.");
		if (PortalInterfaceCalls == null) throw new AllariaPortalException("No Portal Defined");

		// Template for common part of write and read
		if (noRead)
		{
			await PrepareReadAsync(queryText, tableName, transactionId).ConfigureAwait(false);
		}
		else
		{
			await PrepareReadAsync(queryText, tableName, transactionId).ConfigureAwait(false);
			await ReadAllAsync().ConfigureAwait(false);
		}
	}


	/// <summary>
	/// Rereads in the current table from the databse.  Never call this inside a transaction, need to rethink.
	/// </summary>
	/// <param name="transactionid"></param>
	/// <returns></returns>
	/// <exception cref="AllariaReadException"></exception>
	/// <exception cref="AllariaPortalException"></exception>
	public async Task<bool> RefreshTable(int transactionid = 0)
	{
		if (PortalInterfaceCalls == null) throw new AllariaPortalException("No Portal Defined");
		// Pending deletes are dropped together with the rows, so a refresh discards unsaved
		// deletions.
		Rows.SuppressChangeNotifications = SuppressChangeNotificationsForRowsCollection;
		Rows.Clear();
		DelRows.Clear();
		SqlResults = await PortalInterfaceCalls.ExecuteReaderAsync(SqlText, transactionid).ConfigureAwait(false);
		if (SqlResults == null) return false;
		if (SqlResults.Error) throw new AllariaReadException(SqlResults.Message);
		if (SqlResults.HasRows) await ReadAllAsync().ConfigureAwait(false);
		return SqlResults.HasRows;
	}

	/// <summary>
	/// Rereads in the current table from the databse.  Never call this inside a transaction, need to rethink.
	/// </summary>
	/// <param name="transactionid"></param>
	/// <returns></returns>
	/// <exception cref="AllariaReadException"></exception>
	/// <exception cref="AllariaPortalException"></exception>
	public async Task<bool> RefreshTable(string sqlQuery, int transactionid = 0)
	{
		if (PortalInterfaceCalls == null) throw new AllariaPortalException("No Portal Defined");
		Rows.SuppressChangeNotifications = SuppressChangeNotificationsForRowsCollection;
		Rows.Clear();
		DelRows.Clear();
		SqlResults = await PortalInterfaceCalls.ExecuteReaderAsync(sqlQuery, transactionid).ConfigureAwait(false);
		if (SqlResults == null) return false;
		if (SqlResults.Error) throw new AllariaReadException(SqlResults.Message);
		if (SqlResults.HasRows) await ReadAllAsync().ConfigureAwait(false);
		return SqlResults.HasRows;
	}


	#endregion

	//Reads in the value of a field in the table for saving purposes.
	//If the column is character, the value is enclosed in single quotes
	//in relation to the class
	private string SetQuotedValue(int i, T t)
	{
		PropertyInfo pi = _classPropertyInfo[i];
		Type localType = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
		// MapData[i] must not be -1 here, or the schema lookup is out of range. Callers only pass
		// mapped columns or the primary key.
		SqlColumn thisschema = SqlSchema[MapData[i]];
		object? propval = pi.GetValue(t);
		// For a non-nullable column a null value falls through to the type default below, for
		// example '' for strings or DateTime.MinValue for dates.
		if (propval == null && thisschema.AllowNulls)
			return "NULL";

		switch (localType.Name)
		{
			case "Char":
				char? charvalue = (char?)(propval ?? '\0');
				return "'" + charvalue.ToString()!.Replace("'", "''") + "'";
			case "Guid":
				Guid? gdval = (Guid?)(propval ?? Guid.Empty);
				string strvalue = AntiSqlInjection.ValidateSqlValue(gdval.ToString());
				return "'" + strvalue + "'";
			case "String":
				string? value = (string?)(propval ?? string.Empty);
				// For a nullable column, an empty string and a null both go out as NULL.
				if (value == string.Empty && thisschema.AllowNulls)
					return "NULL";
				// The value is truncated to the column size before quotes are doubled, so the
				// doubling can make the literal longer than the column. With DataSize 5, "O'Brien"
				// becomes "O'Bri" and then 'O''Bri'.
				if (value.Length > thisschema.DataSize)
					value = value[..thisschema.DataSize];
				value = AntiSqlInjection.ValidateSqlValue(value.Replace("'", "''"));
				return "'" + value + "'";
			case "DateTime":
				DateTime? datetimevalue = (DateTime?)(propval ?? DateTime.MinValue);
				// Invariant culture with a fixed ISO-style pattern keeps the literal independent
				// of the machine's regional settings.
				return "'" + datetimevalue.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
			case "DateOnly":
				DateOnly? dateonlyvalue = (DateOnly?)(propval ?? DateOnly.MinValue);
				return "'" + dateonlyvalue.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
			case "Boolean":
				bool? boolvalue = (bool?)(propval ?? false);
				return boolvalue == true ? "1" : "0";
			case "Byte":
				byte? bytevalue = (byte?)(propval ?? (byte)0);
				// "X" does not pad, so 10 becomes 0xA and 255 becomes 0xFF.
				return "0x" + bytevalue.Value.ToString("X");
			case "Byte[]":
				byte[]? bytearrayvalue = propval as byte[] ?? [];
				return "0x" + bytearrayvalue.ByteArrayToHex();
			default:
				string strval = string.Empty;
				if (propval != null) strval = propval.ToString() ?? string.Empty;
				return AntiSqlInjection.ValidateSqlValue(strval);
		}
	}


	//Figures out a map to the sqlreader to the object
	//note that this function is public so you can call it to
	//prepare class modified, etc.

	public void BuildMapData(CogSqlResults sqlres)
	{
		SqlSchema = [.. sqlres.Schema];

		for (int i = 0; i < _classPropertyInfo.Length; i++)
		{
			// The status and original-data properties are never mapped, so their MapData entries
			// stay -1.
			if (i != ModifiedIndex && i != OriginalDataIndex)
			{
				// Columns are matched by exact, case-sensitive name. Result columns with no
				// matching property are ignored.
				var thisSchema = SqlSchema.FirstOrDefault(m => m.Name == _classPropertyInfo[i].Name);
				if (thisSchema != null)
				{
					NullabilityInfoContext nullability = new();
					NullabilityInfo nullInfo = nullability.Create(_classPropertyInfo[i]);
					// Property nullability must match the column's AllowNulls in both directions,
					// or mapping stops with an ArgumentException naming the property.
					if (nullInfo.WriteState == NullabilityState.Nullable)
					{
						if (!thisSchema.AllowNulls)
							throw new ArgumentException("Nullable mismatch in class.", _classPropertyInfo[i].Name);
					}
					else
					{
						if (thisSchema.AllowNulls)
							throw new ArgumentException("Nullable mismatch in Database", _classPropertyInfo[i].Name);
					}
					MapData[i] = thisSchema.Ordinal;

				}
				else
				{
					MapData[i] = -1;
				}
			}
		}
	}
	public void BuildMapData(CogSqlResults sqlres, string sqlText, string tableName)
	{
		//First test if a carriage return is part of the query text, and strip it out if it is.
		sqlText = sqlText.Replace(Environment.NewLine, "\n");
		TableName = tableName;
		SqlText = sqlText;
		SqlResults = sqlres;
		BuildMapData(sqlres);
	}

	public void InitializeNewRow(T rowobj, bool insert = true)
	{
		if (ModifiedIndex == -1)
			return;
		if (insert)
		{
			if (OriginalDataIndex != -1)
			{
				// Sized to the current schema, so BuildMapData must run first or the post-save
				// copy has no slots to fill.
				_classPropertyInfo[OriginalDataIndex].SetValue(rowobj, new object[SqlSchema.Length], null);
			}

			_classPropertyInfo[ModifiedIndex].SetValue(rowobj, (AllariaRecordStatus.Inserted | AllariaRecordStatus.Modified));
		}
		else
		{
			_classPropertyInfo[ModifiedIndex].SetValue(rowobj, AllariaRecordStatus.Read);
		}

	}

	//the row's original data, or null when the class keeps none
	private object[]? OriginalData(T t) => OriginalDataIndex == -1 ? null : _classPropertyInfo[OriginalDataIndex].GetValue(t) as object[];

	public T NewRow(bool insert = true)
	{
		T r = new();
		InitializeNewRow(r, insert);
		IsAdding = true;
		Rows.Add(r);
		return r;
	}

	public int NewRows(IEnumerable<T> rows, bool insert = true)
	{
		if (rows == null)
			return -1;
		// The input is copied first so a lazy query is enumerated once. Marking rows Read|Modified
		// with insert false makes UpdateAsync send an UPDATE for them, not an INSERT.
		List<T> retval = [.. rows];
		foreach (T r in retval)
		{
			if (ModifiedIndex != -1)
			{
				if (insert)
					_classPropertyInfo[ModifiedIndex].SetValue(r, AllariaRecordStatus.Inserted | AllariaRecordStatus.Modified);
				else
					_classPropertyInfo[ModifiedIndex].SetValue(r, AllariaRecordStatus.Read | AllariaRecordStatus.Modified);
			}
		}
		IsAdding = true;
		Rows.AddRange(retval);
		// Returns the total row count after adding, or -1 when rows is null.
		return Rows.Count;
	}

	//private because you must provide the rows to delete by a query
	//to make sure the rows have been read properly.
	private void InitializeDelete(int i)
	{
		if (ModifiedIndex != -1)
			_classPropertyInfo[ModifiedIndex].SetValue(Rows[i], AllariaRecordStatus.Deleted);
		DelRows.Add(Rows[i]);
		IsAdding = false;
	}

	public void InitializeDelete(T t)
	{
		if (ModifiedIndex != -1)
			_classPropertyInfo[ModifiedIndex].SetValue(t, AllariaRecordStatus.Deleted);
		DelRows.Add(t);
		IsAdding = false;
	}

	public void DeleteRow(int i)
	{
		// InitializeDelete reads Rows[i], so it must run before the row is removed.
		InitializeDelete(i);
		Rows.RemoveAt(i);
	}

	public void DeleteRows(IEnumerable<T> rows)
	{
		if (rows == null)
			return;
		// Copying first lets the caller pass a query over Rows itself without it changing while
		// rows are removed.
		List<T> retval = [.. rows];
		foreach (T r in retval)
		{
			if (ModifiedIndex != -1)
			{
				_classPropertyInfo[ModifiedIndex].SetValue(r, AllariaRecordStatus.Deleted);
			}
		}
		IsAdding = false;
		Rows.RemoveRange(retval);
		DelRows.AddRange(retval);
	}

	public void DeleteRow(T t)
	{
		InitializeDelete(t);
		Rows.Remove(t);
	}


	public void FindChanges()
	{
		if (PrimarykeyIndex == -1)
		{
			return;
		}
		if (ModifiedIndex == -1)
		{
			return;
		}
		if (OriginalDataIndex == -1)
		{
			return;
		}

		foreach (T t in Rows)
		{
			// Rows already flagged Modified, such as inserts, are not compared again.
			AllariaRecordStatus mod = (AllariaRecordStatus?)_classPropertyInfo[ModifiedIndex].GetValue(t) ?? AllariaRecordStatus.None;

			//this function is for datagrids that edit.
			//if was a new record database, then that's modification no matter the original data
			if (!mod.HasFlag(AllariaRecordStatus.Modified))
			{
				object[]? origdata = _classPropertyInfo[OriginalDataIndex].GetValue(t) as object[];
				//we need to compare properties versus the original data
				bool diff = false;

				//This loops through all the columns that exist in the actual class and
				//tests if they are different than the original data.
				//if there is no local schema, it's ok, that means that
				//the orginal query returned more columns than is in the object.
				//
				//need to check if mapdata is -1 because this column might be in the
				//table, but not in the original result.
				for (int i = 0; i < _classPropertyInfo.Length; i++)
				{
					if (MapData[i] != -1)
					{
						object? val = _classPropertyInfo[i].GetValue(t);
						object? origval = null;
						if (origdata != null)
						{
							origval = origdata[MapData[i]];
						}
						if (!object.Equals(val, origval))
						{
							// object.Equals only compares byte[] by reference. SetProperties
							// always gives the property its own copy, so equal contents must be
							// checked element by element before the row counts as changed.
							if (_classPropertyInfo[i].PropertyType == typeof(byte[]))
							{
								if (!StructuralComparisons.StructuralEqualityComparer.Equals(val, origval))
								{
									diff = true;
									break;
								}
							}
							else
							{
								diff = true;
								break;
							}
						}
					}
				}
				if (diff == true)
				{
					mod |= AllariaRecordStatus.Modified;
					_classPropertyInfo[ModifiedIndex].SetValue(t, mod);
				}
			}
		}
	}

	//Only undo the modified flags if the record is modified to start with
	public void UndoRow(T t)
	{
		if (ModifiedIndex == -1)
			return;
		AllariaRecordStatus mod = (AllariaRecordStatus?)_classPropertyInfo[ModifiedIndex].GetValue(t) ?? AllariaRecordStatus.None;
		if (!mod.HasFlag(AllariaRecordStatus.Modified))
			return;
		if (mod.HasFlag(AllariaRecordStatus.Inserted))
		{
			//if the record is an inserted record, just remove it from the rows.
			//it's never written to the database.
			Rows.Remove(t);
			return;
		}
		object[]? origdata = OriginalData(t);
		//not inserted, original data is set, reset all the data to origindata
		if (origdata != null)
		{
			for (int i = 0; i < _classPropertyInfo.Length; i++)
			{
				if (MapData[i] != -1)
				{
					// Only mapped columns are restored. Unmapped properties keep their edited
					// values.
					_classPropertyInfo[i].SetValue(t, origdata[MapData[i]]);
				}
			}

		}
		mod = AllariaRecordStatus.Read;
		_classPropertyInfo[ModifiedIndex].SetValue(t, mod);
	}

	//Refresh the data in the row, by retrieving just this record in the database.
	public async ValueTask RefreshRow(T t, string selectText)
	{
		if (PrimarykeyIndex == -1)
			return;
		if (ModifiedIndex == -1)
			return;
		// The key value is formatted like any other literal, and only the first returned row is
		// applied to t.
		string sqltext = $"{selectText} Where {_classPropertyInfo[PrimarykeyIndex].Name} = {SetQuotedValue(PrimarykeyIndex, t)};";

		CogSqlResults? res = await PortalInterfaceCalls.ExecuteReaderAsync(sqltext).ConfigureAwait(false);
		if (res == null)
			throw new AllariaReadException("Record refresh index failed.");
		if (!res.HasRows)
			throw new AllariaReadIndexNotFoundException("Record index was not found.");

		//do the read on the database
		CogSqlDataSet? readres = await PortalInterfaceCalls.ReadAsync(res.ReadPort).ConfigureAwait(false);
		if (readres == null) return;
		if (readres.Error) throw new AllariaReadException(readres.ErrorMsg);
		if (readres.Data == null) return;
		object?[]? rdrvalues = readres.Read();
		if (rdrvalues == null) return;

		//finally read the data
		SetProperties(rdrvalues, t);
		if (ModifiedIndex != -1) { _classPropertyInfo[ModifiedIndex].SetValue(t, AllariaRecordStatus.Read); }
	}

	//the update procedure will now have a boolean datatype for an unspecified connection number
	//for the connection pool.  The number can optionally be given if transactions are needed.
	//the class internal logic uses registered vs unregistered to plugin automatically, but when it's
	//a true passing of a transaction number, it
	//will bypass all the transaction stuff automatically.
	public async Task<bool> UpdateAsync(T t, int transactionid = 0)
	{
		if (t == null) return false;
		List<ChangeLog> changes = [];
		// No transaction is begun here; the statements run under the given id, and 0 means none.
		int efftrans = transactionid;
		object[]? origdata;
		try
		{
			if (PortalInterfaceCalls == null)
				throw new AllariaPortalException("No Portal Defined");

			if (string.IsNullOrEmpty(TableName))
			{
				return false;
			}
			if (PrimarykeyIndex == -1)
			{
				return false;
			}
			if (ModifiedIndex == -1)
			{
				return false;
			}
			//Build up the uploaded user
			//context info. 
			string? uitext = UserId == 0 ? string.Empty : "declare @ui Int; set @ui=" + UserId + "; set CONTEXT_INFO @ui;";
			StringBuilder sb = new(uitext);
			//find out the status (Modified)
			AllariaRecordStatus mod = (AllariaRecordStatus?)_classPropertyInfo[ModifiedIndex].GetValue(t) ?? AllariaRecordStatus.None;
			//NOTE ONLY UPDATE TO WHOLE RECORD IF THE RECORD IS MODIFIED, OTHERWISE EXIT.

			if (!mod.HasFlag(AllariaRecordStatus.Modified))
				return true;
			origdata = OriginalData(t);
			if (mod.HasFlag(AllariaRecordStatus.Inserted))
			{
				var sbquery = new StringBuilder(string.Format(sb + "INSERT INTO [{0}] (", TableName));
				var sbcols = new StringBuilder();
				var sbvalues = new StringBuilder();
				bool first = false;
				for (int i = 0; i < _classPropertyInfo.Length; i++)        //first kick out all column not in the sqltable
				{
					if (MapData[i] != -1)
					{
						//do not set prime key if it is one and it's autogen
						//also dont insert columns it the database doens't have if there are some.
						//Also, dont update write only columns.
						//Also, dont insert if the value is null.  Because of defaults, don't
						//insert column if it is NULL type.
						//also trap nothing in the get of the type
						if (i != PrimarykeyIndex || !AutoGenPrimaryKey)
						{
							AllariaIgnore? par = (AllariaIgnore?)_classPropertyInfo[i].GetCustomAttribute(typeof(AllariaIgnore));
							if (par == null)
							{
								object? val = _classPropertyInfo[i].GetValue(t);
								// Null values are left out so column defaults apply. Their absence
								// is also why a null cannot be inserted explicitly.
								if (val != null)
								{
									if (first == true)
									{
										sbcols.Append(",");
										sbvalues.Append(",");
									}
									else
									{
										first = true;
									}
									sbcols.Append("[" + _classPropertyInfo[i].Name + "]");
									sbvalues.Append(SetQuotedValue(i, t));
								}
							}
						}
					}
				}
				//if no values, no need to insert this recor... probably.  
				//There might be defaults for each column.  At least more than one column is needed
				//for the insert to be done.
				if (first == false)
				{
					return true;
				}
				sbquery.Append(sbcols + ") VALUES (");
				sbquery.Append(sbvalues + ");");
				if (AutoGenPrimaryKey)
				{
					sbquery.Append(" select scope_identity();");
					//need await to work with transactions that might need to be disposed.
					int res = Convert.ToInt32(await PortalInterfaceCalls.ExecuteScalerAsync(sbquery.ToString(), efftrans).ConfigureAwait(false));
					_classPropertyInfo[PrimarykeyIndex].SetValue(t, res);
				}
				else
				{
					await PortalInterfaceCalls.ExecuteNonQueryAsync(sbquery.ToString(), efftrans).ConfigureAwait(false);
				}
				// A column position of int.MaxValue marks a whole inserted record; the loop after
				// the try block copies every mapped column into the original data for it.
				changes.Add(new ChangeLog(0, int.MaxValue));
				IsAdding = false;
			}
			else
			{
				//the record is modified and not inserted.
				var sbquery = new StringBuilder(string.Format(sb + "update [{0}] set ", TableName));
				bool first = false;
				for (int i = 0; i < _classPropertyInfo.Length; i++)     //first kick out all column not in the sqltable
				{
					if (i != PrimarykeyIndex && MapData[i] != -1)
					{
						//find out if it the write only is off, if it is, then it can be updated.
						AllariaIgnore? par = (AllariaIgnore?)_classPropertyInfo[i].GetCustomAttribute(typeof(AllariaIgnore));
						if (par == null)
						{

							object? val = _classPropertyInfo[i].GetValue(t);
							object? origval = null;
							if (origdata != null)
							{
								origval = origdata[MapData[i]];
							}
							// Only columns that differ from the original data go into the SET
							// list. When there is no original data, every non-null column counts
							// as changed.
							if (!object.Equals(val, origval))
							{
								if (_classPropertyInfo[i].PropertyType == typeof(byte[]))
								{
									if (StructuralComparisons.StructuralEqualityComparer.Equals(val, origval))
										continue;
								}
								if (first)
									sbquery.Append(",");
								first = true;
								changes.Add(new ChangeLog(0, i));
								sbquery.Append($"[{_classPropertyInfo[i].Name}]={SetQuotedValue(i, t)}");
							}
						}
					}
				}
				//nothing written, so nothing to insert
				if (first == false)
				{
					return true;
				}
				//the Primary key is the where clause
				sbquery.Append($" Where [{_classPropertyInfo[PrimarykeyIndex].Name}]={SetQuotedValue(PrimarykeyIndex, t)};");
				await PortalInterfaceCalls.ExecuteNonQueryAsync(sbquery.ToString(), efftrans).ConfigureAwait(false);
			}
		}
		catch
		{
			throw;
		}
		//NOTE this code should only get reached when  no error was generated, so the
		//changes have all been applied to the database correctly.
		//OK to apply the changes to the orgin, otherwise revert the row back to the orgin

		//at the end, take all the changes and update the originaldata and set the modified to false
		foreach (ChangeLog cl in changes)
		{
			if (cl.RecordColPosition == int.MaxValue)
			{
				//it's an inserted record
				for (int i = 0; i < _classPropertyInfo.Length; i++)
				{
					//remember the original data might be null because the record is an inserted record
					if (MapData[i] != -1 && ModifiedIndex != i && OriginalDataIndex != i)
						if (origdata != null)
						{
							origdata[MapData[i]] = _classPropertyInfo[i].GetValue(t);
						}
				}

			}
			else
			{
				// Each change copies only its own column into the original data, so later saves
				// compare against what was written.
				if (MapData[cl.RecordColPosition] != -1 && ModifiedIndex != cl.RecordColPosition && OriginalDataIndex != cl.RecordColPosition)
				{
					//remember the original data might be null because the record is an inserted record
					if (origdata != null)
						origdata[MapData[cl.RecordColPosition]] = _classPropertyInfo[cl.RecordColPosition].GetValue(t);

				}

			}
		}
		//take the read flag off of the modified field
		_classPropertyInfo[ModifiedIndex].SetValue(t, AllariaRecordStatus.Read);
		if (AutoRefresh)
			_ = transactionid;
		return true;
	}

	public async Task<bool> DeleteRecords(int transactionid = 0)
	{
		int efftrans = transactionid;
		try
		{
			string? uitext = UserId == 0 ? string.Empty : "declare @ui Int; set @ui=" + UserId + "; set CONTEXT_INFO @ui;";
			var sb = new StringBuilder(uitext);

			if (transactionid == 0)
				efftrans = await PortalInterfaceCalls.TransactionMaintAsync(0, TransactionActionEnum.BeginTransaction);

			foreach (T t in DelRows)
			{
				AllariaRecordStatus mod = (AllariaRecordStatus?)_classPropertyInfo[ModifiedIndex].GetValue(t) ?? AllariaRecordStatus.None;
				if (!mod.HasFlag(AllariaRecordStatus.Inserted))
				{
					sb.Append($"delete from {TableName} Where {_classPropertyInfo[PrimarykeyIndex].Name} = {SetQuotedValue(PrimarykeyIndex, t)};");
					//we need to await so any connect that the pool gives back to us is not disposed
					//and reutilized while still being used.
					await PortalInterfaceCalls.ExecuteNonQueryAsync(sb.ToString(), efftrans).ConfigureAwait(false);
				}
			}
			if (transactionid == 0)
				await PortalInterfaceCalls.TransactionMaintAsync(efftrans, TransactionActionEnum.CommitTransaction);
			return true;
		}
		catch (Exception err)
		{
			try
			{
				if (transactionid == 0 && PortalInterfaceCalls != null)
					await PortalInterfaceCalls.TransactionMaintAsync(efftrans, TransactionActionEnum.RollbackTransaction);
			}
			catch
			{
				throw new AllariaException(err.Message, err);
			}
			throw;
		}
	}


	//updates the whole dataset back to the database
	public async Task<bool> UpdateAsync(int transactionid = 0)
	{
		List<ChangeLog> changes = [];
		int efftrans = transactionid;
		try
		{
			if (PortalInterfaceCalls == null)
				throw new AllariaPortalException("No Portal Defined");
			if (string.IsNullOrEmpty(TableName))
			{
				return false;
			}
			if (PrimarykeyIndex == -1)
			{
				return false;
			}
			if (ModifiedIndex == -1)
			{
				return false;
			}
			//Build up the uploaded user
			//context info. 
			string? uitext = UserId == 0 ? string.Empty : "declare @ui Int; set @ui=" + UserId + "; set CONTEXT_INFO @ui;";
			StringBuilder sbuitext = new(uitext);

			// With no transaction id given, the table opens its own transaction so deletes,
			// inserts and updates commit or roll back together.
			if (transactionid == 0)
				efftrans = await PortalInterfaceCalls.TransactionMaintAsync(0, TransactionActionEnum.BeginTransaction);

			string ids = "(";

			//deletes gonna deletes
			for (int i = 0; i < DelRows.Count; i++)
			{
				T t = DelRows[i];
				AllariaRecordStatus mod = (AllariaRecordStatus?)_classPropertyInfo[ModifiedIndex].GetValue(t) ?? AllariaRecordStatus.None;
				if (!mod.HasFlag(AllariaRecordStatus.Inserted))
				{
					ids += SetQuotedValue(PrimarykeyIndex, t) + ",";
					if (i % 30 == 0)
					{
						//allaria delete flush after 30
						ids = ids.TrimEnd(',') + ");";
						string sbquery = $"{sbuitext} delete from {TableName} Where {_classPropertyInfo[PrimarykeyIndex].Name} in {ids}";
						await PortalInterfaceCalls.ExecuteNonQueryAsync(sbquery, efftrans).ConfigureAwait(false);
						ids = "(";
					}
				}
			}
			//allaria delete cleanup
			if (ids.Length > 1)
			{
				// ids is "(" alone when nothing is pending, so a length over 1 means keys remain
				// after the last batch.
				ids = ids.TrimEnd(',') + ");";
				string sbquery = $"{sbuitext} delete from {TableName} Where {_classPropertyInfo[PrimarykeyIndex].Name} in {ids}";
				await PortalInterfaceCalls.ExecuteNonQueryAsync(sbquery, efftrans).ConfigureAwait(false);
			}

			for (int i = 0; i < Rows.Count; i++)
			{
				T t = Rows[i];
				AllariaRecordStatus mod = (AllariaRecordStatus?)_classPropertyInfo[ModifiedIndex].GetValue(t) ?? AllariaRecordStatus.None;
				if (mod.HasFlag(AllariaRecordStatus.Modified))
				{
					object[]? origdata = OriginalData(t);
					if (mod.HasFlag(AllariaRecordStatus.Inserted))
					{
						var sbquery = new StringBuilder(string.Format(sbuitext + "INSERT INTO [{0}] (", TableName));
						var sbcols = new StringBuilder();
						var sbvalues = new StringBuilder();
						bool first = false;
						for (int c = 0; c < _classPropertyInfo.Length; c++)        //first kick out all column not in the sqltable
						{
							if (MapData[c] != -1)
							{
								//do not set prime key if it is one and it's autogen
								//also dont insert columns it the database doens't have if there are some.
								//Also, dont update write only columns.
								//Also, dont insert if the value is null.  Because of defaults, dont
								//insert column if it is NULL type.
								//also trap nothing in the get of the type
								if (c != PrimarykeyIndex || !AutoGenPrimaryKey)
								{
									AllariaIgnore? par = (AllariaIgnore?)_classPropertyInfo[c].GetCustomAttribute(typeof(AllariaIgnore));
									if (par == null)
									{
										object? val = _classPropertyInfo[c].GetValue(t);
										if (val != null)
										{
											if (first == true)
											{
												sbcols.Append(",");
												sbvalues.Append(",");
											}
											else
											{
												first = true;
											}
											sbcols.Append("[" + _classPropertyInfo[c].Name + "]");
											sbvalues.Append(SetQuotedValue(c, t));
										}
									}
								}
							}
						}
						//if no values, no need to insert this record... might be required.  There are stop gaps all over though.
						//need at least more than 1 column from being inserted for this to be done.
						if (first == true)
						{
							sbquery.Append(sbcols + ") VALUES (");
							sbquery.Append(sbvalues + ");");
							if (AutoGenPrimaryKey)
							{
								sbquery.Append(" select scope_identity();");
								int res = Convert.ToInt32(await PortalInterfaceCalls.ExecuteScalerAsync(sbquery.ToString(), efftrans).ConfigureAwait(false));
								_classPropertyInfo[PrimarykeyIndex].SetValue(t, res);
							}
							else
							{
								await PortalInterfaceCalls.ExecuteNonQueryAsync(sbquery.ToString(), efftrans).ConfigureAwait(false);
							}
							// The row index is stored so the row can be found again after commit.
							// Rows must not be reordered or shrunk before that loop runs.
							changes.Add(new ChangeLog(i, int.MaxValue));
							IsAdding = false;
						}
					}
					else
					{
						//the record is modified and not inserted.
						var sbquery = new StringBuilder(string.Format(sbuitext + "update [{0}] set ", TableName));
						bool first = false;
						for (int c = 0; c < _classPropertyInfo.Length; c++)     //first kick out all column not in the sqltable
						{
							if (c != PrimarykeyIndex && MapData[c] != -1)
							{
								//find out if it the write only is off, if it is, then it can be updated.
								AllariaIgnore? par = (AllariaIgnore?)_classPropertyInfo[c].GetCustomAttribute(typeof(AllariaIgnore));
								if (par == null)
								{
									object? val = _classPropertyInfo[c].GetValue(t);
									object? origval = null;
									if (origdata != null)
									{
										origval = origdata[MapData[c]];
									}
									if (!object.Equals(val, origval))
									{
										if (_classPropertyInfo[c].PropertyType == typeof(byte[]))
										{
											if (StructuralComparisons.StructuralEqualityComparer.Equals(val, origval))
												continue;
										}
										if (first) sbquery.Append(",");
										first = true;
										changes.Add(new ChangeLog(i, c));
										sbquery.Append($"[{_classPropertyInfo[c].Name}]={SetQuotedValue(c, t)}");
									}
								}
							}
						}
						//nothing written, so nothing to insert
						if (first == true)
						{
							//the Primary key is the where clause
							sbquery.Append($" Where [{_classPropertyInfo[PrimarykeyIndex].Name}]={SetQuotedValue(PrimarykeyIndex, t)};");
							await PortalInterfaceCalls.ExecuteNonQueryAsync(sbquery.ToString(), efftrans).ConfigureAwait(false);
						}
					}
				}
			}
			if (transactionid == 0)
				await PortalInterfaceCalls.TransactionMaintAsync(efftrans, TransactionActionEnum.CommitTransaction);
		}
		catch (Exception err)
		{
			try
			{
				// The rollback is only issued for a transaction this method began. A caller's
				// transaction is left for the caller to end.
				if (transactionid == 0 && PortalInterfaceCalls != null)
					await PortalInterfaceCalls.TransactionMaintAsync(efftrans, TransactionActionEnum.RollbackTransaction);
			}
			catch
			{
				// If the rollback also fails, the original error is wrapped and passed on instead
				// of the rollback error.
				throw new AllariaException(err.Message, err);
			}
			throw;
		}


		// Deleted rows are forgotten only after the commit succeeded. After a failure they stay
		// queued for another attempt.
		DelRows.Clear();

		//at the end, take all the changes and update the originaldata and set the modified to false
		foreach (ChangeLog cl in changes)
		{
			// The status is reset to Read only for rows that have a ChangeLog entry. A row flagged
			// Modified whose columns all equal the original, or an insert with no non-null values,
			// keeps its flags.
			T t = Rows[cl.RecordRowPosition];
			object[]? origdata = OriginalData(t);
			if (cl.RecordColPosition == int.MaxValue)
			{
				//it's an inserted record
				for (int i = 0; i < _classPropertyInfo.Length; i++)
				{
					if (MapData[i] != -1 && ModifiedIndex != i && OriginalDataIndex != i)
						if (origdata != null)
							origdata[MapData[i]] = _classPropertyInfo[i].GetValue(t);
				}
			}
			else
			{
				// Original data is only updated for mapped data columns of rows that keep original
				// data.
				if (MapData[cl.RecordColPosition] == -1 || ModifiedIndex == cl.RecordColPosition || OriginalDataIndex == cl.RecordColPosition || origdata == null)
					continue;
				origdata[MapData[cl.RecordColPosition]] = _classPropertyInfo[cl.RecordColPosition].GetValue(t);
			}
			//take the read flag off of the modified field
			_classPropertyInfo[ModifiedIndex].SetValue(t, AllariaRecordStatus.Read);
		}
		return true;
	}

	private void SetProperties(object?[]? rdrRow, T t)
	{
		if (rdrRow == null)
			throw new ArgumentNullException(nameof(rdrRow));
		if (!_classPropertyInfo.Any())
			throw new Exception("Build Map Data has not been called");
		//there is to have an array created before hand to our
		//property array because of the load times can be signifigant
		//with all the reflection required.

		for (int i = 0; i < _classPropertyInfo.Length; i++)
		{

			PropertyInfo pi = _classPropertyInfo[i];
			// The original-data property gets the reader row array itself, not a copy. The String,
			// Byte and Guid cases below write their cleaned values back into this same array, so
			// the saved original matches the property value and FindChanges does not flag a
			// freshly read row.
			if (i == OriginalDataIndex)
			{
				//we need a lot of time to be in the class
				//because of the overhead of reflection
				pi.SetValue(t, rdrRow, null);
			}
			else if (i != ModifiedIndex && MapData[i] >= 0)
			{
				object? val = rdrRow[MapData[i]];

				//at this point found is the column in the reader,
				//and pi is the propertyinfo of the related field.
				SqlColumn thisSchema = SqlSchema[MapData[i]];
				// Nullable properties are converted to their underlying type, so int? reads like
				// int.
				Type? localType = Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType;
				//we have to make sure the database type is the same
				//as the base type and set null if needed.
				object? value = localType.Name switch
				{
					"DateOnly" => val == null ? null : DateOnly.FromDateTime((DateTime)val),
					"Byte" => val == null ? null : Convert.ChangeType(val, typeof(byte[])),
					_ => val == null ? null : Convert.ChangeType(val, localType),
				};

				if (value != null)
				{
					switch (localType.Name)
					{
						case "String":
							//terminated at first null character. (0x00)
							var str = (string)value;
							// Text ends at the first NUL character and trailing spaces are
							// removed, so fixed-width char columns come back unpadded.
							str = str.Split('\0')[0];
							//trim any end white space.
							str = str.TrimEnd();
							//shave the string to the max length, some legacy systems will continue past the
							//actual length in x length character string.
							if (thisSchema.DataSize < str.Length)
							{
								str = str[..thisSchema.DataSize];
								str = str.TrimEnd();
							}
							value = str;
							// Without this write-back, a padded value such as "abc  " would stay
							// in the original data while the property holds "abc", and every read
							// row would look changed.
							rdrRow[MapData[i]] = value;//update reader so original data is consistent.
							break;
						// A byte property is read from a binary column: the value is converted to
						// byte[] above and only its first byte is kept here.
						case "Byte":
							value = ((byte[])value)[0]; //so we can have byte fields instead of just binary arrays.
							rdrRow[MapData[i]] = value;//update reader so original data is consistent.
							break;
						case "Byte[]":
							// The property gets its own copy while the reader row keeps the source
							// array. Property and original therefore never share a reference,
							// which is why the change checks compare byte[] values structurally.
							byte[]? array = (byte[])value;//create separate copy.  Can't just save the address as it's overridden on the next read
							byte[] copy = new byte[array.Length];
							array.CopyTo(copy, 0);
							value = copy;
							break;
						case "Guid":
							if (value is not Guid)
							{
								// A Guid stored as text is parsed. Text that is not a Guid becomes
								// Guid.Empty without an error.
								_ = Guid.TryParse(value as string, out Guid guidValue);
								value = guidValue;
							}
							rdrRow[MapData[i]] = value;
							break;
						default:
							break;
					}
				}
				pi.SetValue(t, value, null);
			}
		}
	}

	public void Dispose()
	{
		Dispose(true);
	}

	protected virtual void Dispose(bool disposing)
	{
		if (_disposed) return;
		// Rows is only touched from Dispose, never from the finalizer, since the collection may
		// already have been finalized on that thread.
		if (disposing)
		{
			Rows?.Dispose(); //clear and dipose rows
		}
		_disposed = true;
	}

	//in the event the user forgets to call dispose
	// NOTE the Finalizer is called from a separate thread.
	~AllariaTable()
	{
		Dispose(false);
	}

}
