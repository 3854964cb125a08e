/*
 * Plain data shapes for a favorites list: a category holds a list of entries, and each entry
 * carries component, activity, description and type strings with no behavior.
 */
using System.Collections.Generic;

namespace Norvano.VW.Plf.Web.Core
{
    public class FavoritesCategory
    {
        public IList<FavoritesMap> FavoritesMap { get; set; }
    }

    public class FavoritesMap
    {
        public string cmpname { get; set; }
        public string actname { get; set; }
        public string actdesc { get; set; }
        public string stilbo { get; set; }
        public string isedk { get; set; }
        public string acttype { get; set; }
    }
}
