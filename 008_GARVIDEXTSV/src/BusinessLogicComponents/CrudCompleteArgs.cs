namespace GARVIDEX.TSV.BusinessLogicComponents
{
    using System;

    /// <summary>
    /// Event argument for the <see cref="BLShopperMgr.CrudComplete"/> event.
    /// </summary>
    /// <typeparam name="T">Type of CRUD object for which this contains a result set</typeparam>
    public class CrudCompleteArgs<T> : System.EventArgs
    {
        /// <summary>
        /// The data type returned by the CRUD operation.
        /// </summary>
        public T Poco { get; private set; }

        /// <summary>
        /// The enum signifying the CRUD operation that was performed.
        /// </summary>
        public CrudOperation Operation { get; private set; }

        /// <summary>
        /// Did the operation succeed?
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Initialize a new instance of the <see cref="CrudCompleteArgs{T}"/> class.
        /// </summary>
        /// <param name="poco">The data type / Plain Old CLR Object of T</param>
        /// <param name="operation">The CRUD operation that was performed</param>
        /// <param name="success">The result, indicates whether the operation succeeded</param>
        public CrudCompleteArgs(T poco, CrudOperation operation, bool success)
        {
            // The setters are private, so these three values are fixed once the handler receives
            // the args; a handler cannot alter what later handlers see.
            this.Poco = poco;
            // Success reports whether the operation worked; Poco may hold a result even when
            // Success is false, so handlers should check Success first.
            this.Operation = operation;
            this.Success = success;
        }
    }
}
