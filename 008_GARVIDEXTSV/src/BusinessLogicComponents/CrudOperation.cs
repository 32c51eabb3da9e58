/*
 * The four record operations, create, read, update and delete, numbered 0 to 3.
 */
namespace GARVIDEX.TSV.BusinessLogicComponents
{
    public enum CrudOperation
    {
        CREATE,
        READ,
        UPDATE,
        DELETE
    }
}
