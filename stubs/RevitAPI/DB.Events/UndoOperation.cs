// Stand-in for the Revit API: what kind of transaction step raised a document change.
namespace Autodesk.Revit.DB.Events
{
    public enum UndoOperation
    {
        TransactionCommitted,
        TransactionUndone,
        TransactionRedone
    }
}
