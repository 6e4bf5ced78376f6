// Stand-in for the Revit API: an element that exists only to carry extensible-storage entities.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class DataStorage : Element
    {
        protected DataStorage()
        {
        }

        public static DataStorage Create(Document document) =>
            document.NewElement<DataStorage>(BuiltInCategory.INVALID, "");
    }
}
