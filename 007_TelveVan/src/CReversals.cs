/*
 * Keeps a queue of transactions waiting to be reversed, keyed by order number, and stores it in an
 * encrypted file. It retries each reversal against the transaction history until the reversal
 * succeeds or is no longer needed. Callers either change the in-memory queue through Add, Remove,
 * Reverse and Show, or use the LoadXSave wrappers, which read the file, change the queue and write
 * it back, so each call sees what earlier calls saved. Save turns each CRecord into a Hashtable of
 * named fields and Load rebuilds records from the same names, so the two must change together.
 * CRecord.Reverse looks the order up, checks its status, amount and date, then deletes, credits or
 * authorizes again, or records why the attempt must wait.
 */
using System;
using System.Web;
using System.Text;
using System.Collections;
using System.Collections.Specialized;                   // NameValueCollection
using System.Security.Cryptography;
using System.IO;

namespace TelveVan
{
  /// <summary>
  /// Holds the queue only in memory; nothing reaches the file until Save runs, which the LoadXSave
  /// methods do for the caller.
  /// </summary>
  public sealed class CReversals
  {
    // locals
    private Hashtable Records;

    #region File_Load
    /// <summary>
    /// Reads and writes the queue file at a fixed path, so every instance, including the temporary
    /// one in IsLoadable, uses the same file. The key is the first 24 characters, and the IV the 16
    /// characters from index 3, of the credit serial, the debit serial and a fixed suffix joined in
    /// that order, where a null serial adds nothing. An instance built with different serials
    /// therefore derives different bytes.
    /// </summary>
    private SJEncrypter encrypter;
    /// <summary>
    /// Given to every record that Add creates, and passed on to the instance that IsLoadable
    /// builds.
    /// </summary>
    private bool IsProduction;
    #endregion

    #region CReversals_Constructors
    /// <summary> 
    /// Class constructor inputting a CPOSConfiguration object. 
    /// </summary>
    /// <param name="posConfig">The CPOSConfiguration object.</param>
    public CReversals(CPOSConfiguration posConfig)
      : this(posConfig.DeveloperSerialCredit, posConfig.DeveloperSerialDebit, posConfig.IsProduction) {}

    /// <summary>
    /// Either may be null, but the constructor makes sure at least one is set; Add refuses a record
    /// whose kind, debit or credit, has no serial here.
    /// </summary>
    private string DeveloperSerialCredit = null;
    private string DeveloperSerialDebit  = null;
    /// <summary> Class constructor inputting the Developer Serial Numbers for credit and debit
    /// and whether the production settings are used.  At least one Developer Serial Number
    /// is required. </summary>
    public CReversals(string developerSerialCredit, string developerSerialDebit, bool isProduction) {
      // A serial is validated only when it is supplied, so null passes here and is caught by the
      // both-null check below.
      if (developerSerialCredit != null && 
        !RetailLib.ValidDeveloperSerial(developerSerialCredit))
        throw new Exception("Invalid Developer Serial Number for Credit");
      if (developerSerialDebit != null && 
        !RetailLib.ValidDeveloperSerial(developerSerialDebit))
        throw new Exception("Invalid Developer Serial Number for Debit");
      // With both serials null no record could ever be added, since Add needs the serial that
      // matches the record's kind.
      if (developerSerialCredit == null && developerSerialDebit == null)
        throw new Exception("Need at least one Developer Serial Number.");

      // initializes variables
      Records = new Hashtable();
      // Stored for CRecord.Reverse, which picks the debit or credit serial per record, and for
      // IsLoadable, which builds an identical instance.
      DeveloperSerialCredit = developerSerialCredit;
      DeveloperSerialDebit = developerSerialDebit;
      IsProduction = isProduction;

      // Abstracts away the binary load/save of the CReversals file onto a SJEncrypter 
      // object that handles encrypted binary writes.
      encrypter = 
        // the file name
        new SJEncrypter(
          "c:\\TelveVanReversals.bin",                        // file name with path used
          2,                                                           // file versioning number
          // key
          Encoding.ASCII.GetBytes(
             (developerSerialCredit + developerSerialDebit + 
               "REPLACE_WITH_KEY_SALT_00000").Substring(0,24)),       // value off Developer Serial Number
          // initialization vector
          Encoding.ASCII.GetBytes((developerSerialCredit + developerSerialDebit + 
           "REPLACE_WITH_IV_SALT_000000").Substring(3,16)),            // value off Developer Serial Number
          true                                                         // while saving, copy the replaced file to a back up file.
          );
    } 
    #endregion // constructors

    #region Reversal_Queue
    /// <summary> 
    /// Whole class method reverses transactions, limiting to a number of reversal attempts for each
    /// record in the file.
    /// </summary>
    /// <param name="threshold">Reversal attempts less then or equal to this will succeed.</param>
    /// <return>Integer of number of reversals removed from the list.</return>
    public int Reverse(uint threshold) {
      int count = 0;

      // Keys are copied into an ArrayList first, because removing entries from a Hashtable while
      // enumerating its own Keys would invalidate the enumerator.
      ICollection keys = (new ArrayList(Records.Keys));
      foreach(string key in keys)
      {
        CReversals.CRecord record = (CReversals.CRecord)Records[key]; 

        // The attempt count is tested before Reverse runs, and Reverse increments it, so a record
        // is tried only while its count is at most threshold. With threshold 3, a record at 3
        // attempts is tried once more and reaches 4; later calls skip it and leave it queued.
        if (record.ReversalAttempts <= threshold                // only limit the attempts specified
            && record.Reverse(DeveloperSerialDebit, DeveloperSerialCredit)) // successful reversal remove from list
        {
          Records.Remove(key);
          ++count;
        }
      }
      // Counts only the records removed, not the records tried; failed records stay queued with
      // their updated attempt count and error.
      return count;  //  records removed
    } // reverse

    /// <summary> 
    /// Reverses a specified transaction.
    /// </summary>
    /// <param name="uniqueOrderNumber">Order number to reverse attempt.</param>
    /// <return>True if reversal was successful or no record exists.</return>
    public bool Reverse(string uniqueOrderNumber)
    {
      // An unknown order number counts as reversed, so true does not tell whether anything was
      // done.
      if (Records.ContainsKey(uniqueOrderNumber))
      {
        // A failed attempt leaves the record queued, with the attempt count and error fields that
        // CRecord.Reverse changed.
        if (((CReversals.CRecord)Records[uniqueOrderNumber]).Reverse(DeveloperSerialDebit, DeveloperSerialCredit))
        {
          Records.Remove(uniqueOrderNumber);        // remove record
          return true;
        }
        else
          return false;
      }
      else
       return true;  // no record to reverse
    } // reverse

    /// <summary> 
    /// Adds a transaction to the reversal queue.
    /// </summary>
    /// <param name="uniqueOrderNumber">Order number to be associated with reversal.</param>
    /// <param name="fields">Request fields for the reversal.</param>
    /// <return>Return codes (RETURN_CODES enumeration).</return>
    internal RETURN_CODES Add(string uniqueOrderNumber, NameValueCollection fields)
    {
      // Only the first failing check sets a code; the record is stored only when every check
      // passes, and each failure is logged at level 0.
      RETURN_CODES meta_error = RETURN_CODES.SUCCESS;

      // validates order number
      if (uniqueOrderNumber == null || uniqueOrderNumber.Length == 0)
      {
        meta_error = RETURN_CODES.NOT_UNIQUE_ORDER_NUMBER;
        // Null and empty order numbers share the NOT_UNIQUE_ORDER_NUMBER code with duplicates;
        // only the log text tells them apart.
        SJLogger.strWrite(0, "Reversals.Add: " + meta_error.ToString() + 
          " (null or zero length)");
      }
      else if (Records.ContainsKey(uniqueOrderNumber))
      {
        // A duplicate is rejected rather than overwritten, so a queued record keeps its attempt
        // history.
        meta_error = RETURN_CODES.NOT_UNIQUE_ORDER_NUMBER;
        SJLogger.strWrite(0, "Reversals.Add: " + meta_error.ToString() + 
          " " + uniqueOrderNumber);
      }
      else
      {
        // adds the record
        CReversals.CRecord c_record = new CReversals.CRecord(uniqueOrderNumber, fields, IsProduction);
        // IsDebit reads the "pinblock" field of the request, so the record is built before this
        // check to learn which serial it needs; a rejected record is simply dropped.
        if (c_record.IsDebit && DeveloperSerialDebit == null)
        {
          meta_error = RETURN_CODES.MISSING_DEVELOPER_SERIAL;
          SJLogger.strWrite(0, "Reversals.Add: " + meta_error.ToString() + 
            " for debit");
        } 
        else if (!c_record.IsDebit && DeveloperSerialCredit == null)
        {
          meta_error = RETURN_CODES.MISSING_DEVELOPER_SERIAL;
          SJLogger.strWrite(0, "Reversals.Add: " + meta_error.ToString() + 
            " for credit");
        } 
        else
        {
          // The new record's TransactionDate is the local time now, which CRecord.Reverse later
          // compares with the date in the transaction history.
          Records.Add(uniqueOrderNumber, c_record);
          SJLogger.strWrite(4, 
            "Added order " + uniqueOrderNumber + " to Reversals File");
        }
      }
      return meta_error;
   } // add

    /// <summary> 
    /// Removes a transaction from the reversal queue.
    /// </summary>
    /// <param name="uniqueOrderNumber">Order number to be removed for reversal.</param>
    /// <return>True if the record is no longer in the queue.</return>
    public bool Remove(string uniqueOrderNumber)
    {
      // Null or empty input returns false without touching the queue.
      if (uniqueOrderNumber != null && uniqueOrderNumber.Length != 0)
      {
        if (Records.ContainsKey(uniqueOrderNumber))
        {
          Records.Remove(uniqueOrderNumber);
          SJLogger.strWrite(4, "Removing order " + uniqueOrderNumber + 
            " from Reversals");
        }
        // Returns true whenever the order is absent after the call, including when it was never
        // queued.
        if (!Records.ContainsKey(uniqueOrderNumber))
          return true;
      }

      return false;
    } // remove

    /// <summary> 
    /// Removes all transaction from the reversal queue without any transactions being reversed.
    /// </summary>
    public void Remove() {
      // Clears only the in-memory queue; the file changes only when Save runs afterwards.
      Records.Clear();
    } // remove
    #endregion // reversal queue

    #region Load_Save
    /// <summary> 
    /// Loads the Reversals files into the class.
    /// <return>Return codes (RETURN_CODES enumeration).</return>
    public RETURN_CODES Load() {
      RETURN_CODES meta_error = RETURN_CODES.SUCCESS;
    
      // enables us to catch any error encountered by the encryption/binary access of 
      // the file containing the Reversal File
      Object recordsLoaded = new Hashtable();
      string exception = "";
      // SJEncrypter.Load can report a problem either as a returned message or by throwing; both
      // end up in exception, and an empty string means the file was read.
      try { exception = encrypter.Load(ref recordsLoaded); } 
      catch (Exception e) { exception = "Exception: " + e.Message; }
      if (exception.Length == 0)
        SJLogger.strWrite(4, "CReversals: Reversals File is loadable.");
      else {
        // On a read failure Records is left as it was before the call.
        meta_error = RETURN_CODES.FILE_LOAD_ERROR;
        SJLogger.strWrite(0, "CReversals.Load: " + meta_error.ToString() +
          " " + exception);
        return meta_error;
      }

      // The queue is replaced by the file's contents rather than merged with them, so unsaved
      // changes in memory are lost.
      Records.Clear();
      // A null result leaves the queue empty and still reports SUCCESS.
      if(recordsLoaded != null) {
        try {
          // convert object into a hashtable of hastables of fields
          Hashtable record_list = (Hashtable)recordsLoaded;
          foreach(string key in record_list.Keys) {
            Hashtable record_named_values = (Hashtable)record_list[key];
            // Field names and types must match what Save writes; ReversalErrorCode is stored as an
            // int and cast back to the enum here.
            CReversals.CRecord c_record = new CReversals.CRecord(
              (string)record_named_values["OrderNumber"],             // string
              (NameValueCollection)record_named_values["OriginalRequest"],   // NameValueCollection
              (bool)record_named_values["IsProduction"],              // bool
              (DateTime)record_named_values["TransactionDate"],       // DateTime
              (DateTime)record_named_values["ReversalDate"],          // DateTime
              (uint)record_named_values["ReversalAttempts"],          // uint
              (string)record_named_values["ReversalError"],           // string                      
              (CReversals.CRecord.REVERSAL_ERROR_CODES)record_named_values["ReversalErrorCode"]);     // error code enumeration
            Records[key] = c_record;
          }
        } catch (Exception e) {
          // Any failed cast, such as a missing field or a field of another type, is reported as
          // FILE_VERSION_ERROR; records converted before it stay in Records.
          meta_error = RETURN_CODES.FILE_VERSION_ERROR;
          SJLogger.strWrite(0, 
            "CReversals.Load: " + meta_error.ToString() + " " + e.Message);
          return meta_error;
        }
      }

      SJLogger.strWrite(2, "Loaded " + Records.Count + 
        " records from Reversals File");
      return meta_error;
    } // Load

    /// <summary> 
    /// Whole object method Checks if Reversals Files object can be loaded.
    /// <return>Return codes (RETURN_CODES enumeration).</return>
    public RETURN_CODES IsLoadable() {
      // Loading into a separate instance checks that the file can be read and decoded without
      // replacing this instance's queue.
      RETURN_CODES meta_error;

      // create a local instance of the reversals to see if this can be loaded
      CReversals reversal = new CReversals(DeveloperSerialCredit, DeveloperSerialDebit, IsProduction);
      meta_error = reversal.Load();
      return meta_error;
    } // IsLoadable

    /// <summary> 
    /// Saves the Reversals file.
    /// <return>Return codes (RETURN_CODES enumeration).</return>
    public RETURN_CODES Save() {
      // converts Records into object of a hastable of hastables of fields
      Hashtable record_list = new Hashtable();
      string exception = "";
      RETURN_CODES meta_error = RETURN_CODES.SUCCESS;
      
      // checks File load to see if this Reversal object can be safely loaded
      meta_error = IsLoadable();
      if (meta_error != RETURN_CODES.SUCCESS)
        return meta_error;

      // Each record becomes a Hashtable of named values, so the file holds only strings, bools,
      // DateTimes, a uint, an int and the request's NameValueCollection.
      foreach(string key in Records.Keys) {
        Hashtable record_named_values = new Hashtable();
        CReversals.CRecord c_record = (CReversals.CRecord)Records[key];

        // create a named value pair
        record_named_values["OrderNumber"] = c_record.OrderNumber;
        record_named_values["OriginalRequest"] = c_record.OriginalRequest;
        record_named_values["IsProduction"] = c_record.IsProduction;
        record_named_values["TransactionDate"] = c_record.TransactionDate;
        record_named_values["ReversalDate"] = c_record.ReversalDate;
        record_named_values["ReversalAttempts"] = c_record.ReversalAttempts;
        record_named_values["ReversalError"] = c_record.ReversalError;
        // Stored as an int; Load casts it back to REVERSAL_ERROR_CODES.
        record_named_values["ReversalErrorCode"] = (int)c_record.ReversalErrorCode;

        // add named value pair to hashtable
        record_list[key] = record_named_values;
      }

      // Abstracts away the binary save of the CReversals file onto a SJEncrypter 
      // object that handles encrypted binary writes.
      exception = "";
      // Same rule as Load: a returned non-empty message or an exception means failure, reported as
      // FILE_SAVE_ERROR.
      try { exception = encrypter.Save(record_list); }
      catch (Exception e) { exception = e.Message; }
      if (exception.Length == 0)
        SJLogger.strWrite(2, "CReversals: Saved " + Records.Count + 
          " records to Reversals File");
      else
      {
        meta_error = RETURN_CODES.FILE_SAVE_ERROR;
        SJLogger.strWrite(0, "CReversals.Save: " + meta_error.ToString() + 
          " " + exception);
      }
      return meta_error;
    } // Save
    #endregion // load and save
    
    #region Load_Reverse_Save
    /// <summary> 
    /// Convience method for Reverse from a file by loading, reversing, and saving the reversal file.
    /// </summary>
    /// <param name="threshold">Reversal attempts less then or equal to this will succeed.</param>
    /// <return>Return codes (RETURN_CODES enumeration).</return>
    public RETURN_CODES LoadReverseSave(uint threshold) {
      // Load replaces the queue with the file's contents, so records added in memory beforehand
      // and not saved are discarded.
      RETURN_CODES meta_error = Load();
      if (meta_error != RETURN_CODES.SUCCESS)
        return meta_error;

      // Records that fail stay queued with updated attempt counts and errors, and Save writes
      // those updates, so the counts carry over between runs.
      Reverse(threshold);  // we ignore reversal error/success here
      // no need to check files, our load must be fine

      meta_error = Save();
      if (meta_error != RETURN_CODES.SUCCESS)
        return meta_error;

      return RETURN_CODES.SUCCESS;
    } // Reverse

    /// <summary> 
    /// Convience method for Reverse from a file by loading, reversing, and saving the reversal file.
    /// </summary>
    /// <param name="uniqueOrderNumber">The unique order number.</param>
    /// <return>Return codes (RETURN_CODES enumeration).</return>
    public RETURN_CODES LoadReverseSave(string uniqueOrderNumber) {
      RETURN_CODES meta_error = Load();
      if (meta_error != RETURN_CODES.SUCCESS)
        return meta_error;

      // Save runs whatever Reverse returns, including when the order was not queued at all.
      Reverse(uniqueOrderNumber);  // we ignore reversal error/success here
      // no need to check files, our load must be fine

      meta_error = Save();
      if (meta_error != RETURN_CODES.SUCCESS)
        return meta_error;

      return RETURN_CODES.SUCCESS;
    } // Reverse

    /// <summary> 
    /// Convience method to Add to reversal queue from a file by loading, adding, and saving 
    /// the reversal file.
    /// </summary>
    /// <param name="uniqueOrderNumber">Order number to be associated with reversal.</param>
    /// <param name="fields">Request fields for the reversal.</param>
    /// <return>Return codes (RETURN_CODES enumeration).</return>
    internal RETURN_CODES LoadAddSave(string uniqueOrderNumber, NameValueCollection fields) {
      RETURN_CODES meta_error = Load();
      if (meta_error != RETURN_CODES.SUCCESS)
        return meta_error;

      // Save is skipped when the add is rejected, so the file stays as it was.
      meta_error = Add(uniqueOrderNumber, fields);
      if (meta_error != RETURN_CODES.SUCCESS)
        return meta_error;

      meta_error = Save();
      if (meta_error != RETURN_CODES.SUCCESS)
        return meta_error;

      return RETURN_CODES.SUCCESS;
    } // LoadAddSave
    
    /// <summary> 
    /// Convience method to Remove from reversal queue from a file by loading, removing, and saving 
    /// the reversal file.
    /// </summary>
    /// <param name="uniqueOrderNumber">Order number to be removed.</param>
    /// <return>Return codes (RETURN_CODES enumeration).</return>
    public RETURN_CODES LoadRemoveSave(string uniqueOrderNumber) {
      RETURN_CODES meta_error = Load();
      if (meta_error != RETURN_CODES.SUCCESS)
        return meta_error;

      // Remove also returns true for an order that was not queued, so Save runs then too; for null
      // or empty input nothing is saved and SUCCESS is still returned.
      if (Remove(uniqueOrderNumber))  // only save if removal makes a difference
      {
        meta_error = Save();
        if (meta_error != RETURN_CODES.SUCCESS)
          return meta_error;
      }

      return RETURN_CODES.SUCCESS;
    } // LoadRemoveSave
    #endregion // load_reverse_save

    #region show
    /// <summary> 
    /// Shows all reversal records in the file as a Hastable of all Records in the reversals queue,
    /// keyed by order number.
    /// <return>A Hashtable of all Records in the reversal queue keyed by order number.</return>
    public Hashtable Show() {
      // Returns the live table, not a copy, so changes the caller makes alter the queue that Save
      // writes.
      return Records;
    }

    /// <summary> 
    /// Method to return the whole record for the order number.
    /// </summary>
    /// <param name="uniqueOrderNumber">Order number to show.</param>
    /// <return>The whole record for the order number or null if it is not found.</return>
    public CReversals.CRecord Show(string uniqueOrderNumber)
    {
      // A null order number makes Hashtable.ContainsKey throw ArgumentNullException.
      if(Records.ContainsKey(uniqueOrderNumber)) 
        return (CReversals.CRecord)Records[uniqueOrderNumber];
      else
        return null;
    }

    /// <summary> 
    /// Method to show all reversal records of a certain number of attempts.
    /// </summary>
    /// <param name="minAttempts">The minimum number of attempts a record has had to be shown.</param>
    /// <param name="maxAttempts">The maximum number of attempts a record has had to be shown.</param>
    /// <return>A Hashtable of all Records in the reversal queue matching the number of attempts.</return>
    public Hashtable Show(int minAttempts, int maxAttempts)
    {
      // Both bounds are inclusive, and the int bounds and the uint count are compared as long. For
      // example, Show(0,0) gives records never attempted, and Show(1, int.MaxValue) gives every
      // record tried at least once. The table is new but holds the same CRecord objects.
      Hashtable retValue = new Hashtable();

      ICollection keys = (new ArrayList(Records.Keys));
      foreach(string key in keys)
      {
        CReversals.CRecord record = (CReversals.CRecord)Records[key]; 

        if (minAttempts <= record.ReversalAttempts 
            && record.ReversalAttempts <= maxAttempts)
        {
          retValue.Add(key, record);
        }
      }
      return retValue;
    }

    /// <summary> 
    /// Method to show all reversal records of within a timeframe.
    /// </summary>
    /// <param name="fromDate">The beginning transaction date of the timeframe.</param>
    /// <param name="toDate">The ending transaction date of the timeframe.</param>
    public Hashtable Show(DateTime fromDate, DateTime toDate)
    {
      // Both bounds are inclusive and are compared with TransactionDate, the local time at which
      // Add created the record.
      Hashtable retValue = new Hashtable();

      ICollection keys = (new ArrayList(Records.Keys));
      foreach(string key in keys)
      {
        CReversals.CRecord record = (CReversals.CRecord)Records[key]; 

        if (fromDate <= record.TransactionDate 
            && record.TransactionDate <= toDate)
        {
          retValue.Add(key, record);
        }
      }
      return retValue;
    }
    #endregion

    /// <summary> Reversal Record.  Added to the Reversal File on an attempt. </summary>
    public sealed class CRecord
    {
      /// <summary> Unique number used for the reversal. </summary>
      public string OrderNumber;       

      /// <summary> The transaction date. </summary>
      public DateTime TransactionDate = new DateTime();  

      /// <summary> The date of the last reversal attempt. </summary>
      public DateTime ReversalDate = new DateTime();     

      /// <summary> Number of reversal attempts equals number of reversal calls. </summary>
      public uint ReversalAttempts;

      /// <summary> Original request to use when reversing </summary>
      public NameValueCollection OriginalRequest;

      /// <summary> Whether or not this is the production or staging settings. </summary>
      public bool IsProduction;
                                  
      /// <summary> Get/Set string of the error codes from reversal attempts. </summary>
      public string ReversalError;

      /// <summary> Property that shows whether this transaction was a debit, default is not debit. </summary>
      public bool IsDebit { 
        // Any non-null "pinblock" value, even an empty one, makes the record a debit, which uses
        // the debit serial and is reversed by a second authorization.
        get {
          if (OriginalRequest["pinblock"] == null)
            return false;
          else
            return true;
        }
      }
                         
      /// <summary>
      /// Set by Reverse when an attempt fails for a classified reason; Save stores it as an int.
      /// </summary>
      public REVERSAL_ERROR_CODES ReversalErrorCode;
      /// <summary>
      /// Negative values mark attempts that failed on the transaction data, and positive ones
      /// conditions that may clear on a later try. NONE is 0, so NETWORK_PROBLEMS,
      /// NO_SUCH_TRANSACTION and PENDING_STATUS take 1, 2 and 3.
      /// </summary>
      public enum REVERSAL_ERROR_CODES 
      {
        REVERSAL_DECLINED    = -4,  
        TRANSACTION_DATE      = -3,  
        NOT_MATCHING_AMOUNT  = -2,
        DUPLICATE_ORDER_NUMBER    = -1,  
        NONE                      = 0,
        NETWORK_PROBLEMS,                // must return false to be reversed later
        NO_SUCH_TRANSACTION,              
        PENDING_STATUS,
      }
  
      #region CRecord_Constructors
      // internal class constructor
      internal CRecord(string orderNumber, NameValueCollection fields, bool isProduction) {
        // Used by Add for a fresh entry: no attempts yet, ReversalDate at DateTime.MinValue for
        // never tried, and TransactionDate the local time now.
        OrderNumber = orderNumber;
        TransactionDate = DateTime.Now;
        ReversalDate = DateTime.MinValue;
        OriginalRequest = fields;
        IsProduction = isProduction;
        ReversalAttempts = 0;
        ReversalError = "";
        ReversalErrorCode = REVERSAL_ERROR_CODES.NONE;
      }

      /// <summary> internal constructor </summary>
      internal CRecord(string orderNumber, NameValueCollection fields, bool isProduction, 
        DateTime transactionDate, DateTime reversalDate, uint reversalAttempts, 
        string reversalError, REVERSAL_ERROR_CODES reversalErrorCode)
      {
        // Used by Load to restore a record exactly as it was saved.
        OrderNumber = orderNumber;
        TransactionDate = transactionDate;
        ReversalDate = reversalDate;
        OriginalRequest = fields;
        IsProduction = isProduction;
        ReversalAttempts = reversalAttempts;
        ReversalError = reversalError;
        ReversalErrorCode = reversalErrorCode;
      }
      #endregion // CRecord_Constructors

      #region Reversal_Queue
      /// <summary> Reverses the transaction in this Reversals File entry. </summary>
      /// <param name="developerSerialDebit">Developer Serial number to use.</param>
      /// <param name="developerSerialCredit">Developer Serial number to use.</param>
      /// <return>true if the reversal was successful</return>
      internal bool Reverse(string developerSerialDebit, string developerSerialCredit) {
        // error_message stays empty, so ReversalError holds only the text each branch appends.
        string error_message = "";
        CTransactions.RETURN_CODES meta_error;

        // increment attempts
        ReversalAttempts += 1;  
        // The attempt count and date change before any check, so every outcome, even success or a
        // network failure, counts as an attempt.
        ReversalDate = DateTime.Now;

        // searches for the credit or debit transaction using the 
        // serial Number of the original request
        CTransactions releventCreditcardTrans = 
          new CTransactions(OriginalRequest["serialnumber"], 
          (IsDebit ? developerSerialDebit : developerSerialCredit), IsProduction);
        // The code treats this return value as a count: negative values are errors, and values
        // above 1 mean several transactions share the order number.
        meta_error = releventCreditcardTrans.GetByOrderNumber(OrderNumber);

        // the register decided to cancel even if there is no transaction at all,
        // this is considered successful since no harm was caused
        if (meta_error == CTransactions.RETURN_CODES.NO_RECORDS_FOUND)
          return true;  

        // Network and parsing failures are marked NETWORK_PROBLEMS and return false, so the record
        // stays queued for a later run.
        if (meta_error == CTransactions.RETURN_CODES.NETWORK_PROBLEMS
            || meta_error == CTransactions.RETURN_CODES.RESPONSE_PARSING_PROBLEMS) {
          ReversalError = error_message + "Network problems, will try later.";
          ReversalErrorCode = CRecord.REVERSAL_ERROR_CODES.NETWORK_PROBLEMS;
          return false;    
        }
        // Other negative codes fail with the code's name in ReversalError and leave
        // ReversalErrorCode as it was.
        if ((int)meta_error < 0) {
          ReversalError = error_message + " with error code " + meta_error.ToString() + ".";
          return false;
        }
        // more than one transaction caught here
        if ((int)meta_error > 1) {
          ReversalError = error_message + ": non-unique order number.";
          ReversalErrorCode = CRecord.REVERSAL_ERROR_CODES.DUPLICATE_ORDER_NUMBER;
          return false;
        }
        // should only have one record, get its transaction id
        string uniqueTransactionId = "";
        // With exactly one transaction, the loop leaves its key in uniqueTransactionId.
        foreach(string key in releventCreditcardTrans.TransactionRecords.Keys)
          uniqueTransactionId = key;  
        CTransactions.CRecord history = 
          (CTransactions.CRecord)releventCreditcardTrans.TransactionRecords[uniqueTransactionId];

        // filter out the transactions that we cannot reverse (yet)
        if (history.TransactionStatusMessage == "Declined")
          return true;
        // A declined original needs no reversal and returned true just above; a submitted one is
        // not final yet, so it stays queued as PENDING_STATUS.
        if (history.TransactionStatusMessage == "Submitted") {
          ReversalErrorCode = CRecord.REVERSAL_ERROR_CODES.PENDING_STATUS;
          return false; 
        }

        // amounts must match the original request
        if (RetailLib.CentsToDollarString(history.AmountCents) != OriginalRequest["transactionamount"]) {
          // The history amount, formatted by RetailLib.CentsToDollarString, is compared as text
          // with the request's transactionamount, so both must use exactly the same format to
          // match.
          ReversalError = error_message + " with not matching amounts.";
          ReversalErrorCode = CRecord.REVERSAL_ERROR_CODES.NOT_MATCHING_AMOUNT; 
          return false;
        }
        
        // transaction dates must be within 10 minutes of each other
        DateTime transactionDate = DateTime.Parse(history.TransactionDate) + TimeSpan.FromHours(4);  // assume EDST
        DateTime transactionDate2 = DateTime.Parse(history.TransactionDate) + TimeSpan.FromHours(5); // assume EST
        // The history time plus 4 hours and plus 5 hours bounds a window in UTC, widened by 10
        // minutes on each side. For example, a history time of 10:00 gives 13:50 to 15:10, and a
        // record created at 14:30 UTC passes.
        if (TransactionDate.ToUniversalTime() < transactionDate - TimeSpan.FromMinutes(10) 
            || TransactionDate.ToUniversalTime() > transactionDate2 + TimeSpan.FromMinutes(10)) {
          ReversalError = error_message + " with transaction dates in the Reversals File and " +
            "the register are more then 10 min apart.";
          return false;
        }
        
        if (IsDebit) {
          // we reverse debit transactions by authorizing again with a '#'
          // appended to the amount
          NameValueCollection trans = new NameValueCollection(OriginalRequest);
          // A copy is changed so that OriginalRequest stays as queued for later attempts and for
          // Save. For example, an amount of "12.50" is sent as "12.50#", with unqtransactionid set
          // to the found transaction id.
          trans["unqtransactionid"] = uniqueTransactionId;
          trans["transactionamount"] += "#";     
          CAuthorize.CResponseData meta_data = CAuthorize.Authorize(trans, IsProduction);
          if (meta_data.IsApproved)
            return true;     
          else {
            ReversalError = error_message + " with " + meta_data.AuthorizationDeclinedMessage;
            ReversalErrorCode = CRecord.REVERSAL_ERROR_CODES.REVERSAL_DECLINED;
            return false;
          }      
        } 
        else {
          // credit card/check reversal
          string serialNumber = null;
          // serialNumber and amountCents go in by reference as null and 0, while keyDataSerial
          // carries the found transaction id into the calls below.
          int amountCents = 0;
          string keyDataSerial = uniqueTransactionId;

          // we reverse approved or pending transactions by deleting them,
          // settled transactions by crediting or authorizing the amount
          if (history.TransactionStatusMessage == "Approved" 
              || history.TransactionStatusMessage == "Pend Credit" 
              || history.TransactionStatusMessage == "Pend Auth")
          {
             // Approved and pending transactions are removed with Delete; a negative code fails
             // the attempt as REVERSAL_DECLINED.
             if ((meta_error = 
               releventCreditcardTrans.Delete(ref serialNumber, ref keyDataSerial)) < 0) {
              ReversalError = error_message + "to Delete with error code " + 
                meta_error + ".";
              ReversalErrorCode = CRecord.REVERSAL_ERROR_CODES.REVERSAL_DECLINED;
              return false;
            }
            return true;
          } 
          else if (history.TransactionStatusMessage == "Settled") {
            // A positive settled amount is credited back, with amountCents passed as 0.
            if (history.AmountCents > 0) { 
              if ((meta_error = releventCreditcardTrans.Credit(
                    ref serialNumber, ref keyDataSerial, ref amountCents, false)) < 0) {
                ReversalError = error_message + "to Credit with error code " + 
                  meta_error.ToString() + ".";
                ReversalErrorCode = CRecord.REVERSAL_ERROR_CODES.REVERSAL_DECLINED;
                return false;
              }   
              return true;
            } else {
              // A settled amount of zero or less is negated, so -1500 becomes 1500, and authorized
              // again under the history record's order number.
              amountCents = -history.AmountCents;    // make amount positive
              if ((meta_error = releventCreditcardTrans.AuthorizeAdditional(
                    ref serialNumber, ref keyDataSerial, ref amountCents, history.OrderNumber)
                    ) < 0) {
                ReversalError = error_message + "to Credit with error code " + 
                  meta_error + ".";
                ReversalErrorCode = CRecord.REVERSAL_ERROR_CODES.REVERSAL_DECLINED;
                return false;
              }   
              return true;
            }
          } 
          else {
            // unknown transaction status
            SJLogger.strWrite(0, "ERROR: Unknown transaction status '" +
              history.TransactionStatusMessage + "' when attempting to reverse " + 
              uniqueTransactionId + " for Order Number " + OrderNumber + ".");
            // An unknown status is logged and left queued as PENDING_STATUS, so a later run tries
            // again.
            ReversalError = error_message + " Unknown transaction status " + 
              history.TransactionStatusMessage + ".";
            ReversalErrorCode = CRecord.REVERSAL_ERROR_CODES.PENDING_STATUS;
            return false;
          }
        }
      } // reverse
      #endregion // reversal queue
    } // CRecord

    /// <summary>
    /// Results of the queue and file methods; SUCCESS is 0 and the others take 1 to 5 in order.
    /// </summary>
    public enum RETURN_CODES 
    { 
      SUCCESS  = 0,
      NOT_UNIQUE_ORDER_NUMBER,
      MISSING_DEVELOPER_SERIAL,
      FILE_LOAD_ERROR,
      FILE_VERSION_ERROR,
      FILE_SAVE_ERROR,
    };
 } // CReversals
} // TelveVan
