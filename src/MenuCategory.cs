/*
 * Plain data shapes for a menu: a category maps group keys to groups, each group holds a list of
 * entries, and each entry is a set of string properties.
 */
using System.Collections.Generic;

namespace Norvano.VW.Plf.Web.Core
{
    public class MenuCategory
    {
        public IDictionary<string, MenuGroup> menuGroup { get; set; }
    }

    public class MenuGroup
    {
        public IList<MenuMap> menuMap { get; set; }
    }

    public class MenuMap
    {
        public string actcls { get; set; }
        public string cmpname { get; set; }
        public string actname { get; set; }
        public string acttype { get; set; }
        public string stilbo { get; set; }
        public string ttip { get; set; }
    }
}
