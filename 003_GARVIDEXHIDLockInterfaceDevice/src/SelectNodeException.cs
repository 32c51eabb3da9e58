/*
 * Carries the address of a node that could not be selected, and LID.SelectNode throws it after
 * five failed tries; Address is stored under the "Address" key so it survives serialization.
 */
using System;
using System.Runtime.Serialization;

namespace GARVIDEX.HID.LockInterfaceDevice
{
    [Serializable]
    public class SelectNodeException : Exception
    {
        public SelectNodeException()
        { }

        public SelectNodeException(string message) : base(message)
        { }

        public int Address { get; set; }

        /// <summary>
        /// Rebuilds the exception from serialized data, restoring Address from the key written by
        /// GetObjectData.
        /// </summary>
        protected SelectNodeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            if (info != null)
                Address = int.Parse(info.GetString("Address"));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The key must match the one the serialization constructor reads.
            info.AddValue("Address", Address);
        }
    }
}
