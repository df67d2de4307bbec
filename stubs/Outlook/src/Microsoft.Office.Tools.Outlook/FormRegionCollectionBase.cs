// Stands in for the Office tools' FormRegionCollectionBase (Microsoft.Office.Tools.Outlook: the form regions
// of an Outlook window), not served here. Caller: 011_kabalaoutlook/src/kabalaoutlook/KabalaRegion.cs
// (WindowFormRegionCollection: base(list) and foreach over itself). A read-only collection over the list.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Tools.Outlook
{
    public class FormRegionCollectionBase : IEnumerable<IFormRegion>
    {
        private readonly IList<IFormRegion> list;

        public FormRegionCollectionBase(IList<IFormRegion> list)
        {
            this.list = list;
        }

        public IEnumerator<IFormRegion> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }
}
