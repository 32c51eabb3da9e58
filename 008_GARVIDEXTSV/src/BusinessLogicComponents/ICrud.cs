namespace GARVIDEX.TSV.BusinessLogicComponents
{
    /// <summary>
    /// Asynchronous CRUD: results arrive through CrudComplete rather than as return values.
    /// </summary>
    public interface ICrud<T>
    {
        void Create(T shopper);

        /// <summary>
        /// Records are addressed by name here, not by numeric id.
        /// </summary>
        void Delete(string shopperName);

        void Get(string shopperName);

        event CrudCompleteDelegate<T> CrudComplete;

        void Update(T shopper);
    }


    /// <summary>
    /// Defines CRUD Complete delegate
    /// </summary>
    /// <param name="instance">Calling object</param>
    /// <param name="crudArgs">Arguments</param>
    public delegate void CrudCompleteDelegate<T>(object instance, CrudCompleteArgs<T> crudArgs);
}
