/*
 * Stand-in of the host's COM application object, reached by the plug-in only through late
 * binding: menu groups loaded from menu files, their pop-up menus and the menu bar. A menu file
 * is read as XML: the MenuGroup element's Name attribute and the Name of each PopMenu under PopMenuRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Autodesk.AutoCAD.ApplicationServices.Com
{
    public class AcadApplication
    {
        public AcadApplication() { MenuGroups = new MenuGroups(this); MenuBar = new MenuBar(); }
        public MenuGroups MenuGroups { get; private set; }
        public MenuBar MenuBar { get; private set; }
    }

    public class MenuGroups
    {
        readonly AcadApplication _app;
        readonly List<MenuGroup> _l = new List<MenuGroup>();
        internal MenuGroups(AcadApplication app) { _app = app; }
        public int Count { get { return _l.Count; } }
        /// <summary>
        /// The host's COM collections accept either a name or an index in Item; here, and in
        /// PopupMenus and MenuBar, Item takes only a zero-based integer index.
        /// </summary>
        public MenuGroup Item(int i) { return _l[i]; }

        /// <summary>
        /// The baseMenu argument is ignored here, whereas the host loads the file as the base menu
        /// group when it is true.
        /// </summary>
        public MenuGroup Load(string menuFileName, bool baseMenu)
        {
            if (!File.Exists(menuFileName)) throw new IOException("menu file not found: " + menuFileName);
            var x = new XmlDocument();
            using (var r = new StreamReader(menuFileName)) x.Load(r);
            var ge = x.SelectSingleNode("//MenuGroup") as XmlElement;
            if (ge == null || ge.GetAttribute("Name").Length == 0) throw new InvalidDataException("no menu group in " + menuFileName);
            var g = new MenuGroup(this, _app.MenuBar, ge.GetAttribute("Name"), menuFileName);
            foreach (XmlNode n in ge.SelectNodes("PopMenuRoot/PopMenu/Name")) g.Menus.Add(new PopupMenu(_app.MenuBar, n.InnerText));
            _l.Add(g);
            return g;
        }

        internal void Remove(MenuGroup g) { _l.Remove(g); }
    }

    public class MenuGroup
    {
        readonly MenuGroups _owner;
        readonly MenuBar _bar;
        internal MenuGroup(MenuGroups owner, MenuBar bar, string name, string file) { _owner = owner; _bar = bar; Name = name; MenuFileName = file; Menus = new PopupMenus(); }
        public string Name { get; private set; }
        public string MenuFileName { get; private set; }
        public PopupMenus Menus { get; private set; }
        public void Unload() { foreach (PopupMenu m in Menus.All) _bar.Remove(m); _owner.Remove(this); }
    }

    public class PopupMenus
    {
        internal readonly List<PopupMenu> All = new List<PopupMenu>();
        public int Count { get { return All.Count; } }
        public PopupMenu Item(int i) { return All[i]; }
        internal void Add(PopupMenu m) { All.Add(m); }
    }

    public class PopupMenu
    {
        readonly MenuBar _bar;
        internal PopupMenu(MenuBar bar, string name) { _bar = bar; Name = name; }
        public string Name { get; private set; }
        public bool OnMenuBar { get { return _bar.Contains(this); } }
        public void InsertInMenuBar(int index) { _bar.Insert(index, this); }
    }

    public class MenuBar
    {
        readonly List<PopupMenu> _l = new List<PopupMenu>();
        public int Count { get { return _l.Count; } }
        public PopupMenu Item(int i) { return _l[i]; }
        internal bool Contains(PopupMenu m) { return _l.Contains(m); }
        internal void Insert(int i, PopupMenu m) { if (!_l.Contains(m)) _l.Insert(Math.Max(0, Math.Min(i, _l.Count)), m); }
        internal void Remove(PopupMenu m) { _l.Remove(m); }
    }
}
