/*
 * Builds a WinForms drop-down menu tree from a flat list of ItemInfo entries, whose '/'-separated
 * Group paths become nested GroupInfo nodes. Groups are created on first mention and cached by
 * full path, while top-level entries are kept in insertion order. ToolStrip items are created
 * lazily: root entries when RootMenuItems is read, and submenu contents on the first
 * DropDownOpening. A click or key press goes through the builder's before-check hook, then
 * CheckItem, then the after-check hook. Groups hold a tri-state check value that is pushed down to
 * children and recomputed up the parent chain. Static helpers build numeric-aware sort keys, split
 * escaped group paths and dispose menus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Libraries.Globalization;

namespace Libraries.MenuBuilderLib
{
    public class MenuBuilder
    {
        /// <summary>
        /// Used when an item has no image of its own; groups always use the group default.
        /// </summary>
        private readonly Image _defaultItemImage;
        private readonly Image _defaultGroupImage;

        /// <summary>
        /// Private copy of the constructor list; its order decides the order in which groups and
        /// items appear in the menu.
        /// </summary>
        private readonly List<ItemInfo> _items;
        /// <summary>
        /// Top-level entries in insertion order; RootMenuItems renders a null slot as a separator.
        /// </summary>
        private readonly List<MenuItemInfo> _root;
        /// <summary>
        /// Keyed by the full parsed group path with ordinal comparison; it serves only for lookup,
        /// since display order comes from _root and each group's sub-item list.
        /// </summary>
        private readonly SortedList<string, GroupInfo> _menuGroups;
        /// <summary>
        /// Static and shared by all builders; filled once by InitializeLocalizations.
        /// </summary>
        private static LocalizSentence localiz_CloseThisMenu_Text;


        /// <summary>
        /// Same as the full constructor without default images.
        /// </summary>
        public MenuBuilder(List<ItemInfo> items, bool closeOnItemClick)
            : this(items, closeOnItemClick, null, null)
        {
        }
        private readonly bool _closeOnItemClick;
        /// <summary>
        /// When false, the builder-level events are not raised and any pending check is treated as
        /// approved.
        /// </summary>
        public bool EventsEnabled = true;
        /// <summary>
        /// The passed items are modified: each gets ParentGroup, ParentBuilder and a state-change
        /// handler, so an ItemInfo should belong to one builder at a time (Clone gives a detached
        /// copy).
        /// </summary>
        public MenuBuilder(List<ItemInfo> items, bool closeOnItemClick, Image defaultItemImage,
                           Image defaultGroupImage)
        {
            InitializeLocalizations();
            _root = new List<MenuItemInfo>();
            _menuGroups = new SortedList<string, GroupInfo>(StringComparer.Ordinal);
            _items = new List<ItemInfo>(items);
            _closeOnItemClick = closeOnItemClick;
            _defaultItemImage = defaultItemImage;
            _defaultGroupImage = defaultGroupImage;
            BuildMenu();
        }

        public Image DefaultItemImage
        {
            get { return _defaultItemImage; }
        }

        public Image DefaultGroupImage
        {
            get { return _defaultGroupImage; }
        }

        public IList<ItemInfo> Items
        {
            get { return _items.AsReadOnly(); }
        }

        /// <summary>
        /// Each read calls CreateMenuItem on every entry; that call returns early once an item
        /// exists, so repeated reads return the same ToolStrip items, while null slots get a new
        /// separator every time.
        /// </summary>
        internal ToolStripItem[] RootMenuItems
        {
            get
            {
                var items = new ToolStripItem[_root.Count];
                for (var i = 0; i < _root.Count; i++)
                {
                    if (_root[i] == null)
                        items[i] = new ToolStripSeparator();
                    else
                    {
                        _root[i].CreateMenuItem();
                        items[i] = _root[i].MenuItem;
                    }
                }
                return items;
            }
        }

        /// <summary>
        /// Handlers are removed before being added so that calling this twice on the same drop-down
        /// does not attach them twice.
        /// </summary>
        public void AppendMenuItemsTo(ToolStripDropDown target)
        {
            target.Items.AddRange(RootMenuItems);
            target.KeyDown -= Menu_KeyDown;
            target.KeyDown += Menu_KeyDown;
            // Keeps the menu open after an item click so several entries can be toggled in one
            // visit.
            if (!_closeOnItemClick)
            {
                target.Closing -= Menu_Closing;
                target.Closing += Menu_Closing;
            }
        }

        /// <summary>
        /// The null check sits inside the lock, so concurrent first calls create the sentence only
        /// once.
        /// </summary>
        private static void InitializeLocalizations()
        {
            lock (LocalizationMan.Inst)
            {
                if (localiz_CloseThisMenu_Text != null) {return;}
                localiz_CloseThisMenu_Text = new LocalizSentence("en", "Close this menu",
                    "ru", "Закрыть меню",
                    "de", "Menü schließen");
            }
        }
        /// <summary>
        /// Appends a localized close entry and a separator after whatever the target already holds;
        /// the entry keeps the target so its click handler can close it.
        /// </summary>
        public static void CreateCloseMenuItem(ToolStripDropDown target)
        {
            InitializeLocalizations();
            var closeMenu = new LocalizedMenuItem(localiz_CloseThisMenu_Text, target);
            closeMenu.Name = "_menuItemClose";
            closeMenu.Click += OnClickCloseMenuItem;
            target.Items.Add(closeMenu);
            target.Items.Add(new ToolStripSeparator());
        }

        public bool CloseOnItemClick
        {
            get { return _closeOnItemClick; }
        }

        /// <summary>
        /// Items are added in list order, then initial group check states are computed bottom-up
        /// from each root entry.
        /// </summary>
        private void BuildMenu()
        {
            _root.Clear();
            _menuGroups.Clear();
            foreach (var curItem in _items)
                AddItem(curItem);
            for (var i = 0; i < _root.Count; i++)
                _root[i].InitCheckStateRecursive();
        }

        /// <summary>
        /// An empty or null group puts the item at the top level with its ToolStrip item created at
        /// once; grouped items are created later by their group.
        /// </summary>
        private void AddItem(ItemInfo itemInfo)
        {
            var groupName = ParseGroupName(itemInfo.Group);
            var group = GetGroup(groupName);
            itemInfo.ParentGroup = group;
            itemInfo.ParentBuilder = this;
            if (group == null)
            {
                itemInfo.CreateMenuItem();
                _root.Add(itemInfo);
            }
            else
                group.AddSubItem(itemInfo);
            itemInfo.OnItemStateChanged += _OnItemStateChanged;
        }

        /// <summary>
        /// Null means the top level; a missing group is created together with any missing
        /// ancestors.
        /// </summary>
        private GroupInfo GetGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) {
                return null;
            }
            GroupInfo result;
            if (!_menuGroups.TryGetValue(groupName, out result)) {
                result = AddGroup(groupName);
            }
            return result;
        }

        /// <summary>
        /// For "A/B/C" the path splits into parent "A/B" and short name "C"; GetGroup("A/B")
        /// recursively creates "A" and then "A/B" if needed, so ancestors are always registered and
        /// attached before their descendants.
        /// </summary>
        private GroupInfo AddGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) return null;
            string parentGroupName;
            string shortGroupName;
            SplitGroupName(groupName, out parentGroupName, out shortGroupName);
            var parentGroup = GetGroup(parentGroupName);
            var result = new GroupInfo(shortGroupName, parentGroup, this);
            _menuGroups.Add(groupName, result);
            if (parentGroup == null)
                _root.Add(result);
            else
                parentGroup.AddSubItem(result);
            return result;
        }

        private static void OnClickCloseMenuItem(object sender, EventArgs e)
        {
            var menuItem = sender as LocalizedMenuItem;
            if (menuItem != null)
                menuItem.ParentMenu.Close();
        }

        /// <summary>
        /// Only closes caused by an item click are cancelled; focus loss, Escape and other reasons
        /// still close the menu.
        /// </summary>
        private static void Menu_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                e.Cancel = true;
        }
        /// <summary>
        /// Space or Return activates the highlighted entry. With nothing highlighted, the group
        /// owning this drop-down is used, so the key toggles the whole group; a top-level drop-down
        /// then does nothing.
        /// </summary>
        internal static void Menu_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Space && e.KeyCode != Keys.Return)
                return;
            var item = sender as ToolStripDropDown;
            if (item == null)
                return;
            if (item.Items.Count == 0)
                return;
            ToolStripItem containerItem = null;
            foreach (ToolStripItem menuItem in item.Items)
                if (menuItem != null && menuItem.Selected)
                {
                    containerItem = menuItem;
                    break;
                }
            if (containerItem == null)
            {
                var firstItem = item.Items[0].Tag as MenuItemInfo;
                if (firstItem == null)
                    return;
                if (firstItem.ParentGroup == null)
                    return;
                containerItem = firstItem.ParentGroup.MenuItem;
            }
            // Builder entries go through MenuItem_Clicked with no mouse data, which behaves like a
            // left click; other items get a normal click.
            var menuItemForKey = containerItem.Tag as MenuItemInfo;
            if (menuItemForKey != null)
                menuItemForKey.MenuItem_Clicked(null);
            else
                containerItem.PerformClick();
        }

        public event ItemStateChangedDelegate OnItemStateChanged;
        /// <summary>
        /// Forwards an item's state change to builder subscribers unless events are disabled.
        /// </summary>
        internal void _OnItemStateChanged(ItemInfo itemInfo)
        {
            if (!EventsEnabled)
                return;
            if (OnItemStateChanged!=null)
                OnItemStateChanged(itemInfo);
        }

        public event BeforeItemCheckDelegate OnBeforeItemCheck;
        /// <summary>
        /// Returns true (allow) when events are off or nobody subscribed; with several subscribers,
        /// only the last one's return value counts.
        /// </summary>
        internal bool _OnBeforeItemCheck(MenuItemInfo itemInfo, bool check)
        {
            return !EventsEnabled || OnBeforeItemCheck == null || OnBeforeItemCheck(itemInfo, check);
        }

        public event AfterItemCheckDelegate OnAfterItemCheck;
        internal void _OnAfterItemCheck(MenuItemInfo itemInfo)
        {
            if (!EventsEnabled)
                return;
            if (OnAfterItemCheck!=null)
                OnAfterItemCheck(itemInfo);
        }

        /// <summary>
        /// The emptiness check uses the parsed name, but the lookup uses groupName exactly as
        /// passed, so only the stored key form (for example "A/B", not "/A/B/") is found.
        /// </summary>
        public GroupInfo GetMenuGroup(string groupName)
        {
            if (string.IsNullOrEmpty(ParseGroupName(groupName))) {
                return null;
            }
            GroupInfo result;
            if (!_menuGroups.TryGetValue(groupName, out result)) {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Returns null for groups and for items not built by a MenuBuilder; separators are
        /// ItemInfo and are returned.
        /// </summary>
        public ItemInfo GetMenuItemInfo(ToolStripMenuItem menuItem)
        {
            var result = menuItem.Tag as MenuItemInfo;
            if (result == null)
                return null;
            if (result.IsGroup)
                return null;
            return result as ItemInfo;
        }

        /// <summary>
        /// Width that digit runs are padded to in sort names; changing it clears the cache because
        /// cached keys depend on it.
        /// </summary>
        private static int _sortNameNumberPadding = 12;
        /// <summary>
        /// Memo of GetSortName results; it grows by one entry per distinct name.
        /// </summary>
        private static readonly Dictionary<string, string> SortNameCache = new Dictionary<string, string>();
        public static int SortNameNumberPadding
        {
            get { return MenuBuilder._sortNameNumberPadding; }
            set
            {
                if (_sortNameNumberPadding != value)
                {
                    MenuBuilder._sortNameNumberPadding = value;
                    SortNameCache.Clear();
                }
            }
        }

        public static string GetSortName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            string result;
            if (!SortNameCache.TryGetValue(name,out result))
                SortNameCache.Add(name, result = GetSortName(name, _sortNameNumberPadding));
            return result;
        }
        /// <summary>
        /// Left-pads every digit run with zeros so ordinal comparison orders numbers numerically.
        /// Example with padLeft 4: "Item 7b12" becomes "Item 0007b12", then "Item 0007b0012". Runs
        /// already at least padLeft long and any padLeft below 2 leave the name unchanged.
        /// </summary>
        public static string GetSortName(string name, int padLeft)
        {
            if (string.IsNullOrEmpty(name) || padLeft < 2)
                return name;
            for (var i = 0; i < name.Length; i++)
            {
                var minDigit = -1;
                while (i < name.Length && minDigit < 0)
                {
                    if (Char.IsDigit(name[i]))
                        minDigit = i;
                    i++;
                }
                if (minDigit < 0)
                    break;
                // After this loop i points just past the run; the for loop's i++ then skips that
                // character, which is known to be a non-digit.
                while (i < name.Length && Char.IsDigit(name[i])) {i++;}
                var count = i - minDigit;
                if (count < padLeft)
                {
                    name = name.Insert(minDigit, "".PadLeft(padLeft - count, '0'));
                    // Moves i past the inserted zeros so scanning continues after the padded run.
                    i += padLeft - count;
                }
            }
            return name;
        }

        /// <summary>
        /// Common base for leaf items and groups: it holds parent links, appearance and click
        /// handling, while subclasses create the ToolStrip item and define the check state.
        /// </summary>
        public abstract class MenuItemInfo
        {
            private MenuBuilder _parentBuilder;
            private GroupInfo _parentGroup;

            /// <summary>
            /// Read once when the type is initialized and used as the starting appearance of every
            /// entry.
            /// </summary>
            public static readonly Color DefaultForeColor = SystemColors.ControlText;
            public static readonly Color DefaultBackColor = SystemColors.Control;
            public static readonly Font DefaultFont = SystemFonts.MenuFont;

            public abstract bool IsGroup { get; }
            public abstract int TotalSubItemsCount { get; }

            internal abstract void CreateMenuItem();
            internal abstract CheckState CheckState { get; }
            internal abstract CheckState InitCheckStateRecursive();
            internal abstract void CheckItem(bool check, bool updateParent);

            public MenuBuilder ParentBuilder
            {
                get { return _parentBuilder; }
                internal set { _parentBuilder = value; }
            }

            internal GroupInfo ParentGroup
            {
                get { return _parentGroup; }
                set { _parentGroup = value; }
            }

            /// <summary>
            /// Null until CreateMenuItem runs; the appearance setters update it only when it
            /// exists, and otherwise the stored values are applied at creation.
            /// </summary>
            protected ToolStripMenuItem _menuItem;
            internal virtual ToolStripItem MenuItem
            {
                get { return _menuItem; }
            }

            /// <summary>
            /// Public check that also recomputes the ancestor groups.
            /// </summary>
            public void CheckItem(bool check)
            {
                CheckItem(check, true);
            }

            /// <summary>
            /// In menus that close on click, clicking a group only opens it. A right button always
            /// unchecks; a left click or a key toggles, so Unchecked becomes Checked and Checked or
            /// Indeterminate becomes Unchecked. The before hook can veto; the after hook runs even
            /// when CheckItem changed nothing, such as for a disabled item.
            /// </summary>
            internal void MenuItem_Clicked(MouseEventArgs e)
            {
                if ((_parentBuilder.CloseOnItemClick) && (this as GroupInfo != null))
                    return;
                bool check;
                if (e != null && (e.Button & MouseButtons.Right) != MouseButtons.None)
                    check = false;
                else 
                    check = CheckState == CheckState.Unchecked;
                if (!_parentBuilder._OnBeforeItemCheck(this, check))
                    return;
                CheckItem(check, true);
                _parentBuilder._OnAfterItemCheck(this);
            }

            private Color _foreColor = DefaultForeColor;
            public Color ForeColor
            {
                get { return _foreColor; }
                set
                {
                    if (_foreColor == value)
                        return;
                    _foreColor = value;
                    if (_menuItem != null)
                    {
                        _menuItem.ForeColor = value;
                        _menuItem.Invalidate();
                    }
                }
            }

            private Color _backColor = DefaultBackColor;
            public Color BackColor
            {
                get { return _backColor; }
                set
                {
                    if (_backColor == value)
                        return;
                    _backColor = value;
                    if (_menuItem != null)
                    {
                        _menuItem.BackColor = value;
                        _menuItem.Invalidate();
                    }
                }
            }

            private Font _font = DefaultFont;
            public Font Font
            {
                get { return _font; }
                set
                {
                    if (_font.Equals(value))
                        return;
                    _font = value;
                    if (_menuItem != null)
                    {
                        _menuItem.Font = value;
                        _menuItem.Invalidate();
                    }
                }
            }

            /// <summary>
            /// Copies only the appearance fields, not parents or the ToolStrip item.
            /// </summary>
            protected void CopyTo(MenuItemInfo target)
            {
                target._foreColor = _foreColor;
                target._backColor = _backColor;
                target._font = _font;
            }
        }

        public delegate void AfterItemCheckDelegate(MenuItemInfo itemInfo);
        public delegate bool BeforeItemCheckDelegate(MenuItemInfo itemInfo, bool check);
        public delegate void ItemStateChangedDelegate(ItemInfo itemInfo);

        /// <summary>
        /// Leaf entry; Tag carries the caller's payload and Group is a '/'-separated path, empty
        /// for the top level.
        /// </summary>
        public class ItemInfo : MenuItemInfo
        {
            public object Tag;

            private string _name;
            private string _group;

            protected bool _enabled = true;
            protected bool _checked;
            protected Color _checkColor = Color.Empty;
            protected string _toolTipText = "";
            protected Image _image;

            /// <summary>
            /// Public delegate field; AddItem attaches the builder's forwarder to it.
            /// </summary>
            public ItemStateChangedDelegate OnItemStateChanged;

            public override bool IsGroup
            {
                get { return false; }
            }
            public override int TotalSubItemsCount
            {
                get { return 1; }
            }

            public ItemInfo(object tag, string name, string group) : this(tag, name, group, false) { }


            public List<ItemInfo> Associations = new List<ItemInfo>();
            /// <summary>
            /// Values pass through the setters, so leading and trailing slashes are trimmed from
            /// Name and Group.
            /// </summary>
            public ItemInfo(object tag, string name, string group, bool isChecked)
            {
                Tag = tag;
                Name = name;
                Group = group;
                Checked = isChecked;
            }

            /// <summary>
            /// The copy has the same tag, text, state and appearance, but no parents, handlers,
            /// Associations or ToolStrip item, so it can be handed to a new builder.
            /// </summary>
            public virtual ItemInfo Clone()
            {
                var result = new ItemInfo(Tag, Name, Group);
                CopyTo(result);
                return result;
            }
            protected void CopyTo(ItemInfo target)
            {
                base.CopyTo(target);
                target._enabled = _enabled;
                target._checked = _checked;
                target._checkColor = _checkColor;
                target._toolTipText = _toolTipText;
                target._image = _image;
            }

            /// <summary>
            /// Strips every leading and trailing slash, so "/File/" becomes "File".
            /// </summary>
            public string Name
            {
                get { return _name; }
                internal set
                {
                    _name = value;
                    if (!string.IsNullOrEmpty(_name))
                        _name = _name.TrimStart('/').TrimEnd('/');
                }
            }

            public string Group
            {
                get { return _group; }
                internal set
                {
                    _group = value;
                    if (!string.IsNullOrEmpty(_group))
                        _group = _group.TrimStart('/').TrimEnd('/');
                }
            }

            /// <summary>
            /// For a top-level item the null group yields "/Name".
            /// </summary>
            public string FullName
            {
                get { return _group + "/" + _name; }
            }

            public string ToolTipText
            {
                get { return _toolTipText; }
                set
                {
                    if (_toolTipText == value)
                        return;
                    _toolTipText = value;
                    if (_menuItem == null)
                        return;
                    _menuItem.ToolTipText = value;
                }
            }

            /// <summary>
            /// The setter is internal so that outside code changes the check through CheckItem,
            /// which also updates the groups and raises events.
            /// </summary>
            public bool Checked
            {
                get { return _checked; }
                internal set
                {
                    if (_checked == value)
                        return;
                    _checked = value;
                    if (_menuItem != null)
                    {
                        _menuItem.Checked = value;
                        _menuItem.Invalidate();
                    }
                }
            }

            public bool Enabled
            {
                get { return _enabled; }
                set
                {
                    if (_enabled == value)
                        return;
                    _enabled = value;
                    if (_menuItem == null)
                        return;
                    _menuItem.Enabled = value;
                    _menuItem.Invalidate();
                }
            }

            /// <summary>
            /// The paint overlay is hooked only while a color is set; attaching and detaching
            /// happen only when the value switches between empty and non-empty, so the handler is
            /// never added twice.
            /// </summary>
            public Color CheckColor
            {
                get { return _checkColor; }
                set
                {
                    if (_checkColor == value)
                        return;
                    if (_menuItem == null)
                    {
                        _checkColor = value;
                        return;
                    }
                    if (!_checkColor.IsEmpty && value.IsEmpty)
                        _menuItem.Paint -= _MenuItem_Paint;
                    else if (_checkColor.IsEmpty && !value.IsEmpty)
                        _menuItem.Paint += _MenuItem_Paint;
                    _checkColor = value;
                    _menuItem.Invalidate();
                }
            }

            public Image Image
            {
                get { return _image; }
                set
                {
                    if (_image == value)
                        return;
                    _image = value;
                    if (_menuItem == null)
                        return;
                    _menuItem.Image = _image;
                    _menuItem.Invalidate();
                }
            }

            public override string ToString()
            {
                return FullName;
            }


            /// <summary>
            /// Does nothing if the item already exists; ParentBuilder must be set, because it
            /// supplies the default image.
            /// </summary>
            internal override void CreateMenuItem()
            {
                if (_menuItem != null) {return;}
                _menuItem = new ToolStripMenuItem(_name);
                _menuItem.Tag = this;
                _menuItem.ToolTipText = _toolTipText;
                _menuItem.Image = _image ?? ParentBuilder.DefaultItemImage;
                _menuItem.ImageTransparentColor = Color.Magenta;
                _menuItem.Checked = _checked;
                _menuItem.Enabled = _enabled;
                _menuItem.ForeColor = ForeColor;
                _menuItem.BackColor = BackColor;
                _menuItem.Font = Font;
                if (!_checkColor.IsEmpty)
                    _menuItem.Paint += _MenuItem_Paint;
                _menuItem.MouseDown += _MenuItem_MouseDown;
            }

            /// <summary>
            /// Paints a 24-pixel strip of the check color at the left of the clip area, then draws
            /// a fixed 16x16 checkbox at (5,3) showing the current check.
            /// </summary>
            private void _MenuItem_Paint(object sender, PaintEventArgs e)
            {
                if (_checkColor.IsEmpty)
                    return;
                var markRect = e.ClipRectangle;
                markRect.X += 1;
                markRect.Width = 24;
                using (Brush checkColorBrush = new SolidBrush(_checkColor))
                    e.Graphics.FillRectangle(checkColorBrush, markRect);
                ControlPaint.DrawCheckBox(e.Graphics, 5, 3, 16, 16, _checked ? ButtonState.Checked : ButtonState.Normal);
            }

            /// <summary>
            /// MouseDown passes the button to MenuItem_Clicked, which is how a right click
            /// unchecks.
            /// </summary>
            private void _MenuItem_MouseDown(object sender, MouseEventArgs e)
            {
                MenuItem_Clicked(e);
            }

            internal override CheckState CheckState 
            {
                get { return _checked ? CheckState.Checked : CheckState.Unchecked; }
            }
            internal override CheckState InitCheckStateRecursive()
            {
                var result = CheckState;
                return result;
            }

            /// <summary>
            /// Disabled items and unchanged values are ignored. In menus that close on click, the
            /// stored check is left alone and only OnItemStateChanged fires, so the item acts as a
            /// command; otherwise the check changes and the ancestors are recomputed first.
            /// </summary>
            internal override void CheckItem(bool check, bool updateParent) 
            {
                if (!_enabled)
                    return;
                if (_checked == check)
                    return;
                if (ParentBuilder == null || !ParentBuilder.CloseOnItemClick)
                {
                    Checked = check;
                    if (ParentGroup != null && updateParent)
                        ParentGroup.UpdateParentCheckState(this, true);
                }
                if (ParentBuilder==null || ParentBuilder.EventsEnabled)
                    if (OnItemStateChanged != null)
                        OnItemStateChanged(this);
            }


            /// <summary>
            /// Padded forms of the name and group used by FullNameComparer.
            /// </summary>
            internal string SortName
            {
                get { return GetSortName(_name); }
            }
            internal string SortGroup
            {
                get { return GetSortName(_group); }
            }

            /// <summary>
            /// Orders items so that groups and entries appear in a stable layout when the list is
            /// sorted before being given to the builder. Top-level items compare by padded name,
            /// optionally reversed. Items of the same group compare by name. A top-level item goes
            /// before grouped ones when itemsBeforeGroups is true, and after them otherwise.
            /// </summary>
            public class FullNameComparer : IComparer<ItemInfo>
            {
                private readonly bool _itemsBeforeGroups;
                private readonly bool _reverseOrderOfRootItems;

                public FullNameComparer(bool itemsBeforeGroups, bool reverseOrderOfRootItems)
                {
                    _itemsBeforeGroups = itemsBeforeGroups;
                    _reverseOrderOfRootItems = reverseOrderOfRootItems;
                }
                public int Compare(ItemInfo x, ItemInfo y)
                {
                    var left = x.Group;
                    var right = y.Group;
                    var leftIsNullOrEmpty = string.IsNullOrEmpty(left);
                    var rightIsNullOrEmpty = string.IsNullOrEmpty(right);
                    if (leftIsNullOrEmpty && rightIsNullOrEmpty)
                    {
                        if (!_reverseOrderOfRootItems)
                            return string.CompareOrdinal(x.SortName, y.SortName);
                        return string.CompareOrdinal(y.SortName, x.SortName);
                    }
                    if (!leftIsNullOrEmpty && !rightIsNullOrEmpty && string.CompareOrdinal(left, right) == 0)
                        return string.CompareOrdinal(x.SortName, y.SortName);
                    // The XOR gives -1 when the left item's rootness equals itemsBeforeGroups:
                    // with true, a root item on the left comes first; with false, a grouped item
                    // on the left comes first.
                    if (leftIsNullOrEmpty || rightIsNullOrEmpty)
                    {
                        if (!(_itemsBeforeGroups ^ leftIsNullOrEmpty))
                            return -1;
                        return 1;
                    }
                    var leftSort = x.SortGroup;
                    var rightSort = y.SortGroup;
                    // Substring containment, not a prefix test: items of "A/B" go before items
                    // directly in "A", so subgroups are listed ahead of a group's own items.
                    if (!_itemsBeforeGroups)
                    {
                        if (leftSort.Contains(rightSort))
                            return -1;
                        if (rightSort.Contains(leftSort))
                            return 1;
                    }
                    return string.CompareOrdinal(leftSort, rightSort);
                }
            }
        }


        /// <summary>
        /// Separator entry with the text "-"; groups skip it when working out check states.
        /// </summary>
        public class SeparatorItemInfo : ItemInfo
        {
            public SeparatorItemInfo(string group) : base(null, "-", group, false) { }

            public override ItemInfo Clone()
            {
                var result = new SeparatorItemInfo(Group);
                CopyTo(result);
                return result;
            }
            protected ToolStripSeparator _menuSeparator;
            internal override ToolStripItem MenuItem { get { return _menuSeparator; } }

            /// <summary>
            /// Besides creating a disabled ToolStripSeparator, it adds itself to the parent group's
            /// drop-down, so that group's ToolStrip item must already exist.
            /// </summary>
            internal override void CreateMenuItem()
            {
                if (_menuSeparator != null)
                    return;
                _menuSeparator = new ToolStripSeparator();
                _menuSeparator.Enabled = false;
                _menuSeparator.Tag = this;
                _menuSeparator.ForeColor = ForeColor;
                _menuSeparator.BackColor = BackColor;
                if (ParentGroup != null)
                    ((ToolStripMenuItem)ParentGroup.MenuItem).DropDownItems.Add(_menuSeparator);
            }
        }


        /// <summary>
        /// Submenu node whose check state is Checked, Unchecked or Indeterminate, derived from its
        /// children.
        /// </summary>
        public class GroupInfo : MenuItemInfo
        {

            private readonly string _name;
            private CheckState _checkState;
            private List<MenuItemInfo> _subItems = new List<MenuItemInfo>();

            public override bool IsGroup { get { return true; } }
            /// <summary>
            /// Counts leaf entries recursively, each ItemInfo counting 1, including separators.
            /// </summary>
            public override int TotalSubItemsCount
            {
                get
                {
                    var result = 0;
                    foreach (var item in _subItems)
                    {
                        if (item != null)
                            result += item.TotalSubItemsCount;
                    }
                    return result;
                }
            }

            public GroupInfo(string name, GroupInfo parentGroup, MenuBuilder parentBuilder)
            {
                _name = name;
                ParentGroup = parentGroup;
                ParentBuilder = parentBuilder;
            }

            public string Name {get { return _name; }}
            public IList<MenuItemInfo> SubItems { get { return _subItems.AsReadOnly(); } }

            /// <summary>
            /// An entry already present is not added again and false is returned.
            /// </summary>
            internal bool AddSubItem(MenuItemInfo menuInfo)
            {
                if (_subItems.Contains(menuInfo))
                    return false;
                _subItems.Add(menuInfo);
                return true;
            }

            /// <summary>
            /// Only the first child is built at once, which gives the entry a drop-down item so it
            /// can open; the rest are built on first opening. When clicks must not close the menu,
            /// the group itself toggles all its children and its submenu stays open.
            /// </summary>
            internal override void CreateMenuItem()
            {
                if (_menuItem != null)
                    return;
                _menuItem = new ToolStripMenuItem(_name) 
                    { Tag = this, 
                        Image = ParentBuilder.DefaultGroupImage, 
                        ImageTransparentColor = Color.Magenta,
                        CheckState = _checkState,
                        ForeColor = ForeColor,
                        BackColor = BackColor,
                        Font = Font
                    };
                if (_subItems.Count > 0)
                {
                    _subItems[0].CreateMenuItem();
                    _menuItem.DropDown.Items.Add(_subItems[0].MenuItem);
                    _menuItem.DropDownOpening += _MenuItem_DropDownOpening;
                }
                if (!ParentBuilder.CloseOnItemClick)
                {
                    _menuItem.DropDown.Closing += _MenuItem_DropDownClosing;
                    _menuItem.DropDown.KeyDown += Menu_KeyDown;
                    _menuItem.MouseDown += _MenuItem_MouseDown;
                }
            }

            /// <summary>
            /// Unsubscribes itself so it runs once; it creates the children that have no ToolStrip
            /// item yet and appends them after the eager first child, keeping list order.
            /// </summary>
            private void _MenuItem_DropDownOpening(object sender, EventArgs e)
            {
                _menuItem.DropDownOpening -= _MenuItem_DropDownOpening;
                var addMenuItems = new List<ToolStripItem>(_subItems.Count);
                foreach (var subMenuItemInfo in _subItems)
                {
                    if (subMenuItemInfo.MenuItem == null)
                    {
                        subMenuItemInfo.CreateMenuItem();
                        addMenuItems.Add(subMenuItemInfo.MenuItem);
                    }
                }
                _menuItem.DropDownItems.AddRange(addMenuItems.ToArray());
            }
            private void _MenuItem_DropDownClosing(object sender, ToolStripDropDownClosingEventArgs e)
            {
                if (!ParentBuilder.CloseOnItemClick && e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                    e.Cancel = true;
            }
            private void _MenuItem_MouseDown(object sender, MouseEventArgs e)
            {
                var sourceMenuItem = sender as ToolStripMenuItem;
                if (sourceMenuItem == null || !sourceMenuItem.Enabled)
                    return;
                MenuItem_Clicked(e);
            }

            /// <summary>
            /// Counters are indexed by enum value (Unchecked 0, Checked 1, Indeterminate 2).
            /// Example: children Checked and Unchecked give Indeterminate; all Checked give
            /// Checked; an empty group, or one holding only separators, gives Unchecked.
            /// </summary>
            internal override CheckState InitCheckStateRecursive()
            {
                var counters = new int[3];
                foreach (var item in _subItems)
                {
                    if (item != null && !(item is SeparatorItemInfo))
                    {
                        var state = item.InitCheckStateRecursive();
                        counters[(int)state]++;
                    }
                }
                if (counters[(int)CheckState.Indeterminate] > 0 || (counters[(int)CheckState.Checked] > 0 && counters[(int)CheckState.Unchecked] > 0))	// IndeterminateAll | IndeterminateOf2
                    _SetCheckState(CheckState.Indeterminate);
                else if (counters[(int)CheckState.Checked] > 0)	// AllChecked
                    _SetCheckState(CheckState.Checked);
                else 	// AllUnChecked
                    _SetCheckState(CheckState.Unchecked);
                return _checkState;
            }
            internal override CheckState CheckState
            {
                get { return _checkState; }
            }
            private void _SetCheckState(CheckState checkState)
            {
                if (_checkState == checkState)
                    return;
                _checkState = checkState;
                if (_menuItem == null)
                    return;
                _menuItem.CheckState = checkState;
                _menuItem.Invalidate();
            }
            /// <summary>
            /// The changed child's state is the candidate, and any other non-separator child that
            /// differs turns it into Indeterminate. Example: children a and b are Unchecked and a
            /// becomes Checked, so the candidate Checked meets b and becomes Indeterminate. The
            /// change continues upward only when this group's state actually changed.
            /// </summary>
            internal void UpdateParentCheckState(MenuItemInfo subItem, bool recursive)
            {
                var newState = subItem.CheckState;
                if (_checkState == newState)
                    return;
                if (newState != CheckState.Indeterminate && _subItems.Count > 1)
                    foreach (var item in _subItems)
                        if (item != null && !(item is SeparatorItemInfo) && item.CheckState != newState)
                        {
                            newState = CheckState.Indeterminate;
                            break;
                        }
                if (_checkState == newState)
                    return;
                _SetCheckState(newState);
                if (ParentGroup != null && recursive)
                    ParentGroup.UpdateParentCheckState(this, true);
            }
            /// <summary>
            /// Sets this group's state directly, then pushes the check down to every child with
            /// updateParent false, so the children do not each recompute this group; ancestors are
            /// updated once at the end.
            /// </summary>
            internal override void CheckItem(bool check, bool updateParent)
            {
                var newState = check ? CheckState.Checked: CheckState.Unchecked;
                if (_checkState == newState) {return;}
                _SetCheckState(newState);
                foreach (var item in _subItems)
                    if (item != null)
                        item.CheckItem(check, false);
                if (ParentGroup != null && updateParent)
                    ParentGroup.UpdateParentCheckState(this, true);
            }
        }
        
        /// <summary>
        /// Hides the menu, then disposes items back to front, including every nested drop-down
        /// item, before clearing; the menu itself is disposed only when asked.
        /// </summary>
        public static void DestroyMenu(ToolStripDropDown menu, bool dispose)
        {
            if (menu == null || menu.IsDisposed)
                return;
            menu.Visible = false;
            for (var i = menu.Items.Count - 1; i >= 0; i--)
                RecursiveDispose(menu.Items[i]);
            menu.Items.Clear();
            if (dispose)
                menu.Dispose();
        }
        private static void RecursiveDispose(ToolStripItem menu)
        {
            var container = menu as ToolStripDropDownItem;
            if (container!=null)
            {
                for (var i = container.DropDownItems.Count - 1; i >= 0; i--)
                    RecursiveDispose(container.DropDownItems[i]);
                container.DropDownItems.Clear();
            }
            menu.Dispose();
        }


        /// <summary>
        /// A doubled slash stands for a literal slash inside a name. It is masked as "__", which
        /// has the same length, so the index still fits the original text. Example: "A/B//C" gives
        /// parent "A" and short name "B/C". A slash only at index 0 leaves the parent empty.
        /// </summary>
        public static void SplitGroupName(string groupName, out string parentGroupName, out string shortGroupName)
        {
            var lastSlash = groupName.Replace("//", "__").TrimEnd('/').LastIndexOf('/');
            parentGroupName = lastSlash > 0 ? groupName.Substring(0, lastSlash) : "";
            shortGroupName = lastSlash > 0 ? groupName.Remove(0, lastSlash+1) : groupName;
            shortGroupName = shortGroupName.Replace("//", "/").TrimEnd('/');
        }

        /// <summary>
        /// Removes CR and LF, then strips one leading and one trailing slash unless it is part of a
        /// doubled one. Example: "/A/B/" becomes "A/B", "//A" is kept, and a lone "/" becomes
        /// empty, meaning the top level.
        /// </summary>
        private static string ParseGroupName(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                return groupName;
            groupName = groupName.Replace("\r", "");
            groupName = groupName.Replace("\n", "");
            if (groupName.Length>1)
            {
                if (groupName[0] == '/' && groupName[1] != '/') {groupName = groupName.Remove(0,1);}
                if (groupName[groupName.Length-1] == '/' && groupName[groupName.Length-2] != '/') {groupName = groupName.Remove(groupName.Length-1, 1);}
            }
            else if (groupName == "/")
                groupName = "";
            return groupName;
        }
    }
}
