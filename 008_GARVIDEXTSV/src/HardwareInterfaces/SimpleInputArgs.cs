using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GARVIDEX.TSV.HardwareInterfaces
{
    /// <summary>
    /// this class is for all of the sensors that do NOT provide blocked/unblocked sensor levels and NOT provide event data. 
    /// Includes: Ram 4000 Inventory sensor, Hand sensor, weight sensor
    /// </summary>
    public class SimpleInputArgs : EventArgs, IEnumerable<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Gets the type of the sensor data.
        /// </summary>
        public SensorDataType SensorDataType { get; private set; }

        /// <summary>
        /// Uses the default case-sensitive key comparer and keeps one value per key, so "Weight"
        /// and "weight" are separate entries.
        /// </summary>
        Dictionary<string, string> _id = new Dictionary<string, string>();

        public SimpleInputArgs(SensorDataType sensorDataType)
        {
            // The data type is fixed here; the private setter leaves no other way to change it.
            SensorDataType = sensorDataType;
        }

        /// <summary>
        /// Removes all values from the dictionary
        /// </summary>
        public void ClearFields()
        {
            // Swaps in a new dictionary instead of calling Clear(). An enumerator taken earlier
            // keeps walking the old entries and does not throw.
            _id = new Dictionary<string, string>();
        }

        /// <summary>
        /// Sets the specified key with the corresponding value in the dictionary
        /// </summary>
        /// <param name="key">key for dictionary element</param>
        /// <param name="value">value for dictionary element</param>
        public void SetValue(string key, string value)
        {
            // Adds the key or overwrites its value, so the last write wins. A null key throws
            // ArgumentNullException.
            _id[key] = value;
        }

       
        /// <summary>
        /// Gets the value corresponding to the specified key from the dictionary.
        /// </summary>
        /// <param name="key">key for dictionary element</param>
        /// <returns>value that is pointed to by key</returns>
        public string GetValue(string key)
        {
            // A missing key throws KeyNotFoundException, so check with ContainsKey first when a
            // field may be absent.
            return _id[key];
        }

        /// <summary>
        /// Gets if the dictionary contains a specified value.
        /// </summary>
        /// <param name="key">key for dictionary element</param>
        /// <returns>boolean whether dictionary contains value with key</returns>
        public bool ContainsKey(string key)
        {
            return _id.ContainsKey(key);
        }

        /// <summary>
        /// Gets an enumerator to allow enumeration with foreach loops.
        /// </summary>
        /// <returns>enumerator for foreach loops</returns>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            // Dictionary order is not guaranteed to follow insertion order. Calling SetValue while
            // enumerating throws InvalidOperationException on the next MoveNext.
            return _id.GetEnumerator();
        }

        /// <summary>
        /// Gets an enumerator to allow enumeration with foreach loops.
        /// </summary>
        /// <returns>IEnumerator object to interate with</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _id.GetEnumerator();
        }

    }

    /// <summary>
    /// wrapper for the data that is returned when cash, bill, or a transaction is processed
    /// </summary>
    public class CreditBalanceChangedEventArgs
    {
        /// <summary>
        /// The adjusted credit balance after a coin/bill was inserted.
        /// </summary>
        public int Balance { get; private set; }

        /// <summary>
        /// The amount of the bill/coin that was inserted (penny = 1, $1.00=100)
        /// </summary>
        public int AmountInserted { get; private set; }

        /// <summary>
        /// true if the amount inserted was a bill
        /// </summary>
        public bool IsBill { get; private set; }

        /// <summary>
        /// Constructor for the CreditBalanceChangedEventArgs
        /// </summary>
        /// <param name="bal">new credit balance</param>
        /// <param name="ins">amount of bill/coin inserted</param>
        /// <param name="bill">true if a bill was inserted</param>
        public CreditBalanceChangedEventArgs(int bal, int ins, bool bill)
        {
            // Values are stored as given, with no check that Balance includes AmountInserted. A
            // $1.00 bill gives ins = 100, bill = true.
            Balance = bal;
            AmountInserted = ins;
            IsBill = bill;
        }
    }

    /// <summary>
    /// Unlike VesselEventArgs, this class does not derive from EventArgs. Both strings are stored
    /// as given and may be null.
    /// </summary>
    public class ApproveCreditCompletedEventArgs
    {
        public string ApprovalStatus { get; private set; }

        public string ApprovalToken { get; private set; }

        public ApproveCreditCompletedEventArgs(string approvalStatus, string approvalToken)
        {
            ApprovalStatus = approvalStatus;
            ApprovalToken = approvalToken; 
        }
    }

    /// <summary>
    /// Wrapper for vessel present/removed
    /// </summary>
    public class VesselEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the machine id responsible for this event
        /// </summary>
        public int MachineID { get; private set; }

        /// <summary>
        /// Gets whether the vessel is present or removed
        /// </summary>
        public bool Present { get; private set; }

        /// <summary>
        /// Constructor for VesselEventArgs
        /// </summary>
        /// <param name="machineId">id of machine posting this event</param>
        /// <param name="present">true for vessel present, false for vessel removed</param>
        public VesselEventArgs(int machineId, bool present)
        {
            // Both values are fixed at construction because the setters are private.
            MachineID = machineId;
            Present = present;
        }
    }
}
