// Stands in for the Office tools' IFormRegion (Microsoft.Office.Tools.Outlook: a form region of an Outlook
// window), not served here. Caller: 011_kabalaoutlook/src/kabalaoutlook/KabalaRegion.cs
// (WindowFormRegionCollection enumerates IFormRegion and casts to the add-in's FormRegion); no member is called.
namespace Microsoft.Office.Tools.Outlook
{
    public interface IFormRegion
    {
    }
}
