using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GraphComponent
{
    /// <summary>
    /// Класс для построения контекстных меню
    /// </summary>
    public class MenuBuilder
    {
        #region .ctor

        /// <summary>
        /// Инициализация построителя меню
        /// </summary>
        /// <param name="items">Список элементов меню</param>
        /// <param name="closeOnItemClick">Флаг: закрывать ли меню при щелчке по элементу</param>
        public MenuBuilder(List<ItemInfo> items, bool closeOnItemClick)
            : this(items, closeOnItemClick, null, null)
        {
        }

        /// <summary>
        /// Инициализация построителя меню
        /// </summary>
        /// <param name="items">Список элементов меню</param>
        /// <param name="closeOnItemClick">Флаг: закрывать ли меню при щелчке по элементу</param>
        /// <param name="defaultItemImage">Изображение по-умолчанию для пунктов меню</param>
        /// <param name="defaultGroupImage">Изображение по-умолчанию для пунктов-групп меню</param>
        public MenuBuilder(List<ItemInfo> items, bool closeOnItemClick, Image defaultItemImage, Image defaultGroupImage)
        {
            // The lists are sized to the item count because each item adds at most one root entry,
            // plus the groups it creates.
            _root = new List<MenuItemInfo>(items.Count);
            _menuGroups = new SortedList<string, GroupInfo>(items.Count);
            // A copy is taken so that later changes to the caller's list do not change the built
            // tree or the Items view.
            _items = new List<ItemInfo>(items);
            _closeOnItemClick = closeOnItemClick;
            _defaultItemImage = defaultItemImage;
            _defaultGroupImage = defaultGroupImage;
            // Building runs in the constructor. Each ItemInfo is bound to this builder and its
            // group here, so one ItemInfo should not be passed to two builders: ParentBuilder and
            // the event subscription would both be overwritten or doubled.
            BuildMenu();
        }

        #endregion .ctor

        private readonly Image _defaultItemImage;
        private readonly Image _defaultGroupImage;

        #region Properties

        /// <summary>
        /// Изображение по-умолчанию для обычных пунктов меню
        /// </summary>
        public Image DefaultItemImage
        {
            get { return _defaultItemImage; }
        }

        /// <summary>
        /// Изображение по-умолчанию для пунктов-меню
        /// </summary>
        public Image DefaultGroupImage
        {
            get { return _defaultGroupImage; }
        }

        #endregion Properties

        private readonly List<ItemInfo> _items;
        private readonly bool _closeOnItemClick;
        /// <summary>
        /// This initializer is replaced by the constructor, which assigns a presized list.
        /// </summary>
        private readonly List<MenuItemInfo> _root = new List<MenuItemInfo>();
        private readonly SortedList<string, GroupInfo> _menuGroups;
        /// <summary>
        /// When false, the builder events are not raised and CheckItem does not call the per-item
        /// OnItemStateChanged. Check states still change.
        /// </summary>
        public bool EventsEnabled = true;

        #region Properties

        /// <summary>
        /// Список всех элементов, которые добавлены в построитель с помощью
        /// метода AddItem/AddGroup. Этот список не содержит пунктов-групп!
        /// </summary>
        public IList<ItemInfo> Items
        {
            get { return _items.AsReadOnly(); }
        }

        /// <summary>
        /// Корневые элементы контекстного меню
        /// </summary>
        internal ToolStripItem[] RootMenuItems
        {
            get
            {
                // A null entry in _root becomes a fresh separator. BuildMenu never adds null, and
                // InitCheckStateRecursive would throw on a null entry.
                var items = new ToolStripItem[_root.Count];
                for (int i = 0; i < _root.Count; i++)
                {
                    if (_root[i] == null)
                    {
                        items[i] = new ToolStripSeparator();
                        continue;
                    }
                    // CreateMenuItem returns early if the item already exists, so reading this
                    // property again returns the same ToolStripItem instances. Adding them to a
                    // second drop-down moves them there.
                    _root[i].CreateMenuItem();
                    items[i] = _root[i].MenuItem;
                }
                return items;
            }
        }

        /// <summary>
        /// Добавляет корневые элементы меню к указанному пункту меню
        /// </summary>
        public void AppendMenuItemsTo(ToolStripDropDown target)
        {
            target.Items.AddRange(RootMenuItems);
            // The handler is removed before it is added so that calling this again on the same
            // target does not attach it twice.
            target.KeyDown -= Menu_KeyDown;
            target.KeyDown += Menu_KeyDown;
            if (!_closeOnItemClick)
            {
                // Cancelling ItemClicked closes keeps the root drop-down open while entries are
                // checked. This is attached only when CloseOnItemClick is false.
                target.Closing -= Menu_Closing;
                target.Closing += Menu_Closing;
            }
        }

        /// <summary>
        /// Добавляет в указанное меню пункт "Закрыть это меню"
        /// </summary>
        public static void CreateCloseMenuItem(ToolStripDropDown target)
        {
            var item = new LocalizedMenuItem("MnuBld_CloseThisMenu_Text", target);
            item.Name = "_menuItemClose";
            item.Click += OnClickCloseMenuItem;
            target.Items.Add(item);
            target.Items.Add(new ToolStripSeparator());
        }

        #endregion Properties

        internal class LocalizedMenuItem : ToolStripMenuItem
        {
            public readonly string ResourceName;
            public readonly ToolStripDropDown ParentMenu;

            public LocalizedMenuItem(string resourceName, ToolStripDropDown parentMenu)
            {
                ResourceName = resourceName;
                ParentMenu = parentMenu;

                // This subscribes to a static event. Dispose must unsubscribe, or the static event
                // keeps the item alive and keeps updating its text.
                LocalizableResources.OnCultureChanged += _UpdateResources;
                _UpdateResources();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) LocalizableResources.OnCultureChanged -= _UpdateResources;
                base.Dispose(disposing);
            }

            private void _UpdateResources()
            {
                Text = LocalizableResources.GetString(ResourceName);
            }
        }

        /// <summary>
        /// Флаг: закрывать ли меню при щелчке по элементу
        /// </summary>
        public bool CloseOnItemClick
        {
            get { return _closeOnItemClick; }
        }

        #region Building

        /// <summary>
        /// Построение контекстного меню
        /// </summary>
        private void BuildMenu()
        {
            _root.Clear();
            _menuGroups.Clear();

            foreach (var itemInfo in _items)
            {
                AddItem(itemInfo);
            }

            //------------------------------------------------------------
            // Обновить состояние пунктов-групп
            for (int i = 0; i < _root.Count; i++)
            {
                _root[i].InitCheckStateRecursive();
            }
        }

        /// <summary>
        /// Добавление пункта меню в построитель
        /// </summary>
        private void AddItem(ItemInfo itemInfo)
        {
            //------------------------------------------------------------
            // Поднять иерархию до корневой группы меню
            var groupName = ParseGroupName(itemInfo.Group);
            GroupInfo currentGroup = GetGroup(groupName);
            itemInfo.ParentGroup = currentGroup;
            itemInfo.ParentBuilder = this;

            // A root leaf gets its ToolStripItem at once. Leaves inside groups are created lazily
            // when their group opens.
            if (currentGroup == null)
            {
                itemInfo.CreateMenuItem();
                _root.Add(itemInfo);
            }
            else
            {
                currentGroup.AddSubItem(itemInfo);
            }
            // Обработчик события пункта меню (пункт -> меню)
            itemInfo.OnItemStateChanged += _OnItemStateChanged;
        }

        /// <summary>
        /// Получить объект группы пунктов меню
        /// </summary>
        private GroupInfo GetGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) return null;
            GroupInfo group;
            if (!_menuGroups.TryGetValue(groupName, out group))
            {
                group = AddGroup(groupName);
            }
            return group;
        }

        /// <summary>
        /// Добавление группы меню
        /// </summary>
        private GroupInfo AddGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) return null;
            string parentGroupName, shortGroupName;
            SplitGroupName(groupName, out parentGroupName, out shortGroupName);
            GroupInfo parentGroup = GetGroup(parentGroupName);

            var group = new GroupInfo(shortGroupName, parentGroup, this);
            // The key is the full escaped path, so same-named groups under different parents stay
            // distinct.
            _menuGroups.Add(groupName, group);
            if (parentGroup == null)
            {
                _root.Add(group);
            }
            else
            {
                parentGroup.AddSubItem(group);
            }
            return group;
        }

        private static void OnClickCloseMenuItem(object sender, EventArgs e)
        {
            var item = sender as LocalizedMenuItem;
            // Only LocalizedMenuItem senders carry ParentMenu. Any other sender is ignored.
            if (item != null) item.ParentMenu.Close();
        }

        private static void Menu_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
            {
                e.Cancel = true;
            }
        }

        internal static void Menu_KeyDown(object sender, KeyEventArgs e)
        {
            // Space and Return toggle the highlighted entry through the builder logic, so keyboard
            // checking behaves like a mouse click.
            if (e.KeyCode != Keys.Space && e.KeyCode != Keys.Return) return;
            var menu = sender as ToolStripDropDown;
            if (menu == null) return;
            if (menu.Items.Count == 0) return;
            ToolStripItem selected = null;
            foreach (ToolStripItem item in menu.Items)
            {
                if (item == null || !item.Selected) continue;
                selected = item;
                break;
            }
            // If nothing is highlighted, the sender is taken to be a group's own drop-down. The
            // first child's ParentGroup then identifies the owning group item, which gets toggled
            // as a whole.
            if (selected == null)
            {
                var firstSubItem = menu.Items[0].Tag as MenuItemInfo;
                if (firstSubItem == null) return;
                if (firstSubItem.ParentGroup == null) return;
                selected = firstSubItem.ParentGroup.MenuItem;
            }
            var menuItemInfo = selected.Tag as MenuItemInfo;
            if (menuItemInfo != null)
            {
                // Passing null means the left-button path: the new state is the opposite of being
                // unchecked.
                menuItemInfo.MenuItem_Clicked(null);
                return;
            }
            selected.PerformClick();
        }

        #endregion Building

        #region Events

        /// <summary>
        /// Делегат события для пунктов меню
        /// </summary>
        public delegate void ItemStateChangedDelegate(ItemInfo itemInfo);

        /// <summary>
        /// Событие состояния пункта меню
        /// Проверка пункта(checked) меню
        /// </summary>
        public event ItemStateChangedDelegate OnItemStateChanged;

        /// <summary>
        /// Внутренний метод вызова события изменения состояния пункта меню
        /// </summary>
        internal void _OnItemStateChanged(ItemInfo itemInfo)
        {
            if (!EventsEnabled) return;
            if (OnItemStateChanged != null)
            {
                OnItemStateChanged(itemInfo);
            }
        }

        /// <summary>
        /// Делегат для события перед отметкой пункта меню
        /// </summary>
        public delegate bool BeforeItemCheckDelegate(MenuItemInfo itemInfo, bool check);

        /// <summary>
        /// Делегат для события после отметки пункта меню
        /// </summary>
        public delegate void AfterItemCheckDelegate(MenuItemInfo itemInfo);

        /// <summary>
        /// Событие перед отметкой пункта меню
        /// </summary>
        public event BeforeItemCheckDelegate OnBeforeItemCheck;

        /// <summary>
        /// Событие после отметки пункта меню
        /// </summary>
        public event AfterItemCheckDelegate OnAfterItemCheck;

        /// <summary>
        /// Внутренний метод вызова события перед отметкой пункта меню
        /// </summary>
        internal bool _OnBeforeItemCheck(MenuItemInfo itemInfo, bool check)
        {
            // This returns true (allow) when events are off or nobody subscribed. With several
            // subscribers, only the last handler's return value counts.
            return !EventsEnabled || OnBeforeItemCheck == null || OnBeforeItemCheck(itemInfo, check);
        }

        /// <summary>
        /// Внутренний метод вызова события после отметки пункта меню
        /// </summary>
        internal void _OnAfterItemCheck(MenuItemInfo itemInfo)
        {
            if (!EventsEnabled) return;
            if (OnAfterItemCheck != null)
            {
                OnAfterItemCheck(itemInfo);
            }
        }

        #endregion Events

        /// <summary>
        /// Получить объект пункта-меню
        /// </summary>
        /// <param name="groupName">Полное имя группы (с иерархией групп)</param>
        /// <returns>Объект пункта-группы меню</returns>
        public GroupInfo GetMenuGroup(string groupName)
        {
            string correctGroupName = ParseGroupName(groupName);
            if (string.IsNullOrEmpty(correctGroupName)) return null;
            GroupInfo group;
            return _menuGroups.TryGetValue(correctGroupName, out group) ? group : null;
        }

        /// <summary>
        /// Получить объект пункта-меню (ItemInfo)
        /// соответсвующий указанному объекту ToolStripMenuItem
        /// </summary>
        public ItemInfo GetMenuItemInfo(ToolStripMenuItem menuItem)
        {
            var menuInfo = menuItem.Tag as MenuItemInfo;
            if (menuInfo == null)
                return null;
            if (menuInfo.IsGroup)
                return null;
            return menuInfo as ItemInfo;
        }

        #region MenuItemInfo

        /// <summary>
        /// Информация о пункте меню
        /// </summary>
        public abstract class MenuItemInfo
        {
            /// <summary>
            /// Строитель, которому принадлежит данный пункт меню
            /// </summary>
            protected MenuBuilder _parentBuilder = null;

            /// <summary>
            /// Объект группы меню, которой принадлежит данный пункт
            /// </summary>
            protected GroupInfo _parentGroup = null;

            /// <summary>
            /// Объект-пункт из дерева меню
            /// </summary>
            protected ToolStripMenuItem _menuItem = null;

            #region Properties

            /// <summary>
            /// Вернуть true если это пункт-меню(группа)
            /// </summary>
            public abstract bool IsGroup { get; }

            /// <summary>
            /// Общее количество пунктов - листов в данном поддереве
            /// </summary>
            public abstract int TotalSubItemsCount { get; }

            /// <summary>
            /// Создать объект меню, соответствующий данному элементу
            /// </summary>
            internal abstract void CreateMenuItem();

            /// <summary>
            /// Вернуть значение CheckState для пункта меню
            /// </summary>
            internal abstract CheckState CheckState { get; }

            /// <summary>
            /// Инициализация значений CheckState в группах с дочерними пунктами
            /// </summary>
            /// <returns>Значение CheckState текущего элемента</returns>
            internal abstract CheckState InitCheckStateRecursive();

            /// <summary>
            /// Отметить/снять текущий пункт и всех его дочерних
            /// </summary>
            internal abstract void CheckItem(bool check, bool updateParent);

            /// <summary>
            /// Ссылка на построитель, которому принадлежит данный пункт меню
            /// </summary>
            public MenuBuilder ParentBuilder
            {
                get { return _parentBuilder; }
                internal set { _parentBuilder = value; }
            }

            /// <summary>
            /// Объект группы меню, которой принадлежит данный пункт
            /// </summary>
            internal GroupInfo ParentGroup
            {
                get { return _parentGroup; }
                set { _parentGroup = value; }
            }

            /// <summary>
            /// Объект-пункт из дерева меню
            /// </summary>
            internal virtual ToolStripItem MenuItem
            {
                get
                {
                    return _menuItem;
                }
            }

            #endregion Properties

            /// <summary>
            /// Отметить/снять пункт и все его дочерние
            /// </summary>
            public void CheckItem(bool check)
            {
                CheckItem(check, true);
            }

            /// <summary>
            /// Событие щелчка по пункту меню
            /// </summary>
            internal void MenuItem_Clicked(MouseEventArgs e)
            {
                //--------------------------------------------------------------------
                // Если это пункт-группа, а меню закрывается при щелчке,
                // то выйти из обработки
                if (_parentBuilder.CloseOnItemClick && this is GroupInfo) return;

                // Новое состояние отметки пункта
                bool check;
                if (e != null && (e.Button & MouseButtons.Right) != 0)
                {
                    //-------------------------------------------------
                    // Если пункт активирован правым кнопкой мыши, то
                    // всегда снимать отметку с пункта
                    check = false;
                }
                else
                {
                    // Unchecked becomes checked. Checked and Indeterminate both become unchecked.
                    check = (CheckState == CheckState.Unchecked);
                }

                if (!_parentBuilder._OnBeforeItemCheck(this, check))
                    return;

                CheckItem(check, true);
                _parentBuilder._OnAfterItemCheck(this);
            }

            #region Appearance

            /// <summary>
            /// Цвет основного текста пункта меню
            /// (по умолчанию SystemColors.ControlText)
            /// </summary>
            public Color ForeColor
            {
                get { return _foreColor; }
                set
                {
                    if (_foreColor == value) return;
                    _foreColor = value;
                    if (_menuItem != null)
                    {
                        _menuItem.ForeColor = value;
                        _menuItem.Invalidate();
                    }
                }
            }

            /// <summary>
            /// Цвет фона для пункта меню
            /// (по умолчанию SystemColors.Control)
            /// </summary>
            public Color BackColor
            {
                get { return _backColor; }
                set
                {
                    if (_backColor == value) return;
                    _backColor = value;
                    if (_menuItem != null)
                    {
                        _menuItem.BackColor = value;
                        _menuItem.Invalidate();
                    }
                }
            }

            /// <summary>
            /// Шрифт пункта меню
            /// (по умолчанию применяется свойство SystemFonts.MenuFont)
            /// </summary>
            public Font Font
            {
                get { return _font; }
                set
                {
                    // This throws if value is null, because Equals is called on the current font.
                    if (_font.Equals(value)) return;
                    _font = value;
                    if (_menuItem != null)
                    {
                        _menuItem.Font = value;
                        _menuItem.Invalidate();
                    }
                }
            }

            public static readonly Color DefaultForeColor = SystemColors.ControlText;
            public static readonly Color DefaultBackColor = SystemColors.Control;
            public static readonly Font DefaultFont = SystemFonts.MenuFont;

            protected Color _foreColor = DefaultForeColor;
            protected Color _backColor = DefaultBackColor;
            protected Font _font = DefaultFont;

            /// <summary>
            /// Копирует оформление пункта меню
            /// </summary>
            /// <param name="target">Пункт меню, куда копируется оформление</param>
            protected void CopyTo(MenuItemInfo target)
            {
                target._foreColor = _foreColor;
                target._backColor = _backColor;
                target._font = _font;
            }

            #endregion Appearance
        }

        #endregion MenuItemInfo

        #region ItemInfo

        /// <summary>
        /// Информация о пункте меню
        /// </summary>
        public class ItemInfo : MenuItemInfo
        {
            public object Tag = null;
            private string _name = null;
            private string _group = null;
            protected bool _checked = false;
            protected Image _image = null;
            public ItemStateChangedDelegate OnItemStateChanged = null;
            private string _sortName = null;
            private string _sortGroup = null;

            /// <summary>
            /// Вернуть false, если это не пункт-меню(группа)
            /// </summary>
            public override bool IsGroup
            {
                get { return false; }
            }

            /// <summary>
            /// Общее количество пунктов - листов в данном поддереве
            /// </summary>
            public override int TotalSubItemsCount
            {
                get { return 1; }
            }

            /// <summary>
            /// Инициализация
            /// </summary>
            /// <param name="tag">Ссылка на объект, с которым будет ассоциироваться данный пункт меню
            /// (например, клас-дискриптор свойств или данных)</param>
            /// <param name="name">Название пункта меню</param>
            /// <param name="group">Название группы, к которой принадлежит этот пункт (каждый следующий "/" - вложенная субгруппа)</param>
            public ItemInfo(object tag, string name, string group)
                : this(tag, name, group, false)
            {
            }

            public List<ItemInfo> Associations = new List<ItemInfo>();
            protected string _toolTipText = "";
            protected bool _enabled = true;
            protected Color _checkColor = Color.Empty;

            /// <summary>
            /// Инициализация
            /// </summary>
            /// <param name="tag">Ссылка на объект, с которым будет ассоциироваться данный пункт меню
            /// (например, клас-дискриптор свойств или данных)</param>
            /// <param name="name">Название пункта меню</param>
            /// <param name="group">Название группы, к которой принадлежит этот пункт</param>
            /// <param name="isChecked">Начальное состояние пункта</param>
            public ItemInfo(object tag, string name, string group, bool isChecked)
            {
                Tag = tag;
                Name = name;
                Group = group;
                Checked = isChecked;
            }

            /// <summary>
            /// Возвращает еще неинициализированную копию данного пункта
            /// </summary>
            public virtual ItemInfo Clone()
            {
                var result = new ItemInfo(Tag, Name, Group);
                CopyTo(result);
                return result;
            }

            /// <summary>
            /// Копирует оформление и состояние пункта меню
            /// </summary>
            /// <param name="target">Пункт меню, куда копируются оформление и состояние</param>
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
            /// Название пункта
            /// </summary>
            public string Name
            {
                get { return _name; }
                internal set
                {
                    _name = value;
                    if (!string.IsNullOrEmpty(_name))
                    {
                        // Outer slashes are removed so that FullName never holds a doubled
                        // separator next to the group part.
                        _name = _name.TrimStart('/').TrimEnd('/');
                    }
                    _sortName = null;
                }
            }

            /// <summary>
            /// Название группы, к которой относится данный пункт меню
            /// </summary>
            public string Group
            {
                get { return _group; }
                internal set
                {
                    _group = value;
                    if (!string.IsNullOrEmpty(_group))
                    {
                        _group = _group.TrimStart('/').TrimEnd('/');
                    }
                    _sortGroup = null;
                }
            }

            /// <summary>
            /// Полное имя пункта меню (включая имя группы)
            /// </summary>
            public string FullName
            {
                get
                {
                    // If Group is null or empty, this yields "/name".
                    return _group + "/" + _name;
                }
            }

            /// <summary>
            /// Подсказка для пункта меню
            /// </summary>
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
            /// Состояние пункта (проверен/не проверен)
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

            /// <summary>
            /// Состояние пункта (доступен/не доступен)
            /// </summary>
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
            /// Обертка для цвета отметки пункта меню
            /// Это свойство имеет смысл только для пунктов верхнего уровня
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

                    // The Paint handler is attached only while the colour is non-empty. The two
                    // branches keep the number of subscriptions at zero or one.
                    if (!_checkColor.IsEmpty && value.IsEmpty)
                    {
                        _menuItem.Paint -= _MenuItem_Paint;
                    }
                    else if (_checkColor.IsEmpty && !value.IsEmpty)
                    {
                        _menuItem.Paint += _MenuItem_Paint;
                    }
                    _checkColor = value;
                    _menuItem.Invalidate();
                }
            }

            /// <summary>
            /// Возвращает или задает изображение, отображаемое у данного пункта меню.
            /// </summary>
            public Image Image
            {
                get
                {
                    return _image;
                }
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

            #region Интерфейс MenuBuilder.MenuItemInfo

            /// <summary>
            /// Создать объект меню, соответствующий данному элементу
            /// </summary>
            internal override void CreateMenuItem()
            {
                if (_menuItem != null)
                    return;

                _menuItem = new ToolStripMenuItem(_name);
                _menuItem.Tag = this;
                _menuItem.ToolTipText = _toolTipText;
                // The own image wins. The builder default is used only when none is set.
                // ParentBuilder must already be assigned, or this call throws.
                _menuItem.Image = _image ?? _parentBuilder.DefaultItemImage;
                _menuItem.ImageTransparentColor = Color.Magenta;
                _menuItem.Checked = _checked;
                _menuItem.Enabled = _enabled;
                _menuItem.ForeColor = _foreColor;
                _menuItem.BackColor = _backColor;
                _menuItem.Font = _font;
                if (!_checkColor.IsEmpty)
                {
                    _menuItem.Paint += _MenuItem_Paint;
                }
                _menuItem.MouseDown += _MenuItem_MouseDown;
            }

            /// <summary>
            /// Рисует цветовую  подложку и имитирует чекбокс
            /// </summary>
            private void _MenuItem_Paint(object sender, PaintEventArgs e)
            {
                if (_checkColor.IsEmpty)
                    return;
                // The swatch is 24 pixels wide from the clip rectangle's left edge plus 1. The box
                // is drawn at fixed coordinates (5,3), size 16, over the check margin.
                var checkRect = e.ClipRectangle;
                checkRect.X += 1;
                checkRect.Width = 24;

                using (Brush b = new SolidBrush(_checkColor))
                {
                    e.Graphics.FillRectangle(b, checkRect);
                }
                var state = _checked ? ButtonState.Checked : ButtonState.Normal;
                ControlPaint.DrawCheckBox(e.Graphics, 5, 3, 16, 16, state);
            }

            private void _MenuItem_MouseDown(object sender, MouseEventArgs e)
            {
                MenuItem_Clicked(e);
            }

            /// <summary>
            /// Вернуть значение CheckState для пункта меню
            /// </summary>
            internal override CheckState CheckState
            {
                get
                {
                    if (!_checked) return CheckState.Unchecked;
                    return CheckState.Checked;
                }
            }

            /// <summary>
            /// Инициализация значений CheckState в группах с дочерними пунктами
            /// </summary>
            /// <returns>Значение CheckState текущего элемента</returns>
            internal override CheckState InitCheckStateRecursive()
            {
                CheckState result = CheckState;
                return result;
            }

            #endregion Интерфейс MenuBuilder.MenuItemInfo

            /// <summary>
            /// Отметить/снять текущий пункт и всех его дочерних
            /// </summary>
            internal override void CheckItem(bool check, bool updateParent)
            {
                if (!_enabled)
                    return;
                if (_checked == check)
                    return;

                // With CloseOnItemClick set, the state is not changed and the parent is not
                // updated. Only OnItemStateChanged fires.
                if (_parentBuilder == null || !_parentBuilder.CloseOnItemClick)
                {
                    Checked = check;

                    if (_parentGroup != null && updateParent)
                    {
                        _parentGroup.UpdateParentCheckState(this, true);
                    }
                }
                // This dereferences _parentBuilder without a null check, unlike the test above it.
                // It runs only when a handler is set.
                if (OnItemStateChanged != null && _parentBuilder.EventsEnabled)
                {
                    OnItemStateChanged(this);
                }
            }

            #region Sorting

            /// <summary>
            /// Вернуть строку сортировки, соответствующую имени пункта
            /// </summary>
            internal string SortName
            {
                get
                {
                    if (_sortName == null && !string.IsNullOrEmpty(_name))
                    {
                        _sortName = GetSortName(_name);
                    }
                    return _sortName;
                }
            }

            /// <summary>
            /// Вернуть строку сортировки, соответствующую имени группы
            /// </summary>
            internal string SortGroup
            {
                get
                {
                    if (_sortGroup == null && !string.IsNullOrEmpty(_group))
                    {
                        _sortGroup = GetSortName(_group);
                    }
                    return _sortGroup;
                }
            }

            /// <summary>
            /// Вспомогательный класс для сортирования пунктов меню
            /// </summary>
            public class FullNameComparer : IComparer<ItemInfo>
            {
                /// <summary>
                /// Флаг условия: размещать перед или после пунктов
                /// в указанной группе другие пункты меню без групп,
                /// или (внутри одной группы) - отдельные пункты без имен?
                /// </summary>
                private readonly bool _itemsBeforeGroups;

                /// <summary>
                /// Вспомогательный класс для сортирования пунктов меню
                /// </summary>
                /// <param name="itemsBeforeGroups">Флаг условия: размещать перед или после пунктов
                /// в указанной группе другие пункты меню без групп,
                /// или (внутри одной группы) - отдельные пункты без имен?</param>
                public FullNameComparer(bool itemsBeforeGroups)
                {
                    _itemsBeforeGroups = itemsBeforeGroups;
                }

                public int Compare(ItemInfo x, ItemInfo y)
                {
                    var group1 = x.Group;
                    var group2 = y.Group;
                    bool isTopItems1 = string.IsNullOrEmpty(group1);
                    bool isTopItems2 = string.IsNullOrEmpty(group2);

                    // Если обе группы это TopLevel или имена групп равны
                    if ((isTopItems1 && isTopItems2) ||
                        (!isTopItems1 && !isTopItems2 && string.Compare(group1, group2) == 0))
                    {
                        // Within one level, items are ordered by the padded sort name, so "Item2"
                        // comes before "Item10".
                        return string.Compare(x.SortName, y.SortName);
                    }

                    // Если одна из групп содержит верхний уровень
                    if (isTopItems1 || isTopItems2)
                    {
                        // Top-level items come first when _itemsBeforeGroups is true, and last
                        // otherwise.
                        if (_itemsBeforeGroups == isTopItems1)
                            return -1;
                        return 1;
                    }

                    //-----------------------------
                    // Ни одна группа не топ-левел
                    // а группы не равны
                    var sortGroup1 = x.SortGroup;
                    var sortGroup2 = y.SortGroup;

                    if (!_itemsBeforeGroups)
                    {
                        // Сравнение вложения групп
                        if (sortGroup1.Contains(sortGroup2))
                            return -1;
                        else if (sortGroup2.Contains(sortGroup1))
                            return 1;
                    }
                    return string.Compare(sortGroup1, sortGroup2);
                }
            }

            #endregion Sorting
        }

        #endregion ItemInfo

        #region SeparatorItemInfo

        /// <summary>
        /// Информация о разделителе меню
        /// </summary>
        public class SeparatorItemInfo : ItemInfo
        {
            protected ToolStripSeparator _menuSeparator = null;

            public SeparatorItemInfo(string group)
                : base(null, "-", group, false)
            {
            }

            public override ItemInfo Clone()
            {
                var result = new SeparatorItemInfo(Group);
                CopyTo(result);
                return result;
            }

            /// <summary>
            /// Объект-пункт из дерева меню
            /// </summary>
            internal override ToolStripItem MenuItem
            {
                get
                {
                    return _menuSeparator;
                }
            }

            #region Интерфейс MenuBuilder.MenuItemInfo

            /// <summary>
            /// Создать объект меню, соответствующий данному элементу
            /// </summary>
            internal override void CreateMenuItem()
            {
                if (_menuSeparator != null)
                    return;

                _menuSeparator = new ToolStripSeparator();
                // The separator is never clickable and has no check state. It inherits CheckState
                // Unchecked from its ItemInfo base.
                _menuSeparator.Enabled = false;
                _menuSeparator.Tag = this;
                _menuSeparator.ForeColor = _foreColor;
                _menuSeparator.BackColor = _backColor;

                // Исключение, если это разделитель 1-го уровня
                if (_parentGroup != null)
                {
                    ((ToolStripMenuItem)_parentGroup.MenuItem).DropDownItems.Add(_menuSeparator);
                }
            }

            #endregion Интерфейс MenuBuilder.MenuItemInfo
        }

        #endregion SeparatorItemInfo

        #region GroupInfo

        /// <summary>
        /// Информация о пункте меню
        /// </summary>
        public class GroupInfo : MenuItemInfo
        {
            private string _name;
            private CheckState _checkState = CheckState.Unchecked;
            private List<MenuItemInfo> _subItems = new List<MenuItemInfo>();

            #region Properties

            /// <summary>
            /// Вернуть true - если это пункт-меню(группа)
            /// </summary>
            public override bool IsGroup
            {
                get { return true; }
            }

            /// <summary>
            /// Общее количество пунктов - листов в данном поддереве
            /// </summary>
            public override int TotalSubItemsCount
            {
                get
                {
                    int result = 0;
                    foreach (var item in _subItems)
                    {
                        if (item != null)
                            result += item.TotalSubItemsCount;
                    }
                    return result;
                }
            }

            #endregion Properties

            /// <summary>
            /// Инициализация
            /// </summary>
            /// <param name="name">Название этой группы</param>
            /// <param name="parentGroup">Ссылка на родительскую группу (или null)</param>
            /// <param name="parentBuilder">Ссылка на объект строителя меню</param>
            public GroupInfo(string name, GroupInfo parentGroup, MenuBuilder parentBuilder)
            {
                _name = name;
                _parentGroup = parentGroup;
                _parentBuilder = parentBuilder;
            }

            #region Интерфейс MenuBuilder.MenuItemInfo

            #region Свойства

            /// <summary>
            /// Название этой группы
            /// </summary>
            public string Name
            {
                get { return _name; }
            }

            /// <summary>
            /// Вернуть список подпунктов меню
            /// </summary>
            public IList<MenuItemInfo> SubItems
            {
                get { return _subItems.AsReadOnly(); }
            }

            #endregion Свойства

            /// <summary>
            /// Добавление подпункта в данную группу
            /// </summary>
            internal bool AddSubItem(MenuItemInfo menuInfo)
            {
                if (_subItems.Contains(menuInfo))
                    return false;
                // A duplicate reference is rejected, so the same info object appears only once per
                // group.
                _subItems.Add(menuInfo);
                return true;
            }

            /// <summary>
            /// Создать объект меню, соответствующий данному элементу
            /// </summary>
            internal override void CreateMenuItem()
            {
                if (_menuItem != null)
                    return;

                _menuItem = new ToolStripMenuItem(_name);
                _menuItem.Tag = this;

                _menuItem.Image = _parentBuilder.DefaultGroupImage;
                _menuItem.ImageTransparentColor = Color.Magenta;

                _menuItem.CheckState = _checkState;
                _menuItem.ForeColor = _foreColor;
                _menuItem.BackColor = _backColor;
                _menuItem.Font = _font;

                // Добавить блокировку на раскрытие - это вроде как ускоряет открытие меню
                if (_subItems.Count > 0)
                {
                    // Only the first child is created up front. Its presence makes the item show a
                    // submenu arrow, and the rest are built on the first opening.
                    _subItems[0].CreateMenuItem();
                    _menuItem.DropDown.Items.Add(_subItems[0].MenuItem);
                    _menuItem.DropDownOpening += _MenuItem_DropDownOpening;
                }

                if (!_parentBuilder.CloseOnItemClick)
                {
                    _menuItem.DropDown.Closing += _MenuItem_DropDownClosing;
                    _menuItem.DropDown.KeyDown += MenuBuilder.Menu_KeyDown;
                    _menuItem.MouseDown += _MenuItem_MouseDown;
                }
            }

            private void _MenuItem_DropDownOpening(object sender, EventArgs e)
            {
                // The handler unsubscribes itself so the children are built only once.
                _menuItem.DropDownOpening -= _MenuItem_DropDownOpening;
                var items = new List<ToolStripItem>(_subItems.Count);
                foreach (var subMenu in _subItems)
                {
                    // Children that already exist are skipped, which keeps the first child from
                    // being added twice. The remaining children are appended after it in list
                    // order.
                    if (subMenu.MenuItem == null)
                    {
                        subMenu.CreateMenuItem();
                        items.Add(subMenu.MenuItem);
                    }
                }

                _menuItem.DropDownItems.AddRange(items.ToArray());
            }

            private void _MenuItem_DropDownClosing(object sender, ToolStripDropDownClosingEventArgs e)
            {
                if (!_parentBuilder.CloseOnItemClick &&
                    e.CloseReason == ToolStripDropDownCloseReason.ItemClicked)
                {
                    e.Cancel = true;
                }
            }

            private void _MenuItem_MouseDown(object sender, MouseEventArgs e)
            {
                var menuItem = sender as ToolStripMenuItem;
                // отменяем нажатие для неактивного пункта
                if (menuItem == null || !menuItem.Enabled) return;
                MenuItem_Clicked(e);
            }

            /// <summary>
            /// Инициализация значений CheckState в группах с дочерними пунктами
            /// </summary>
            internal override CheckState InitCheckStateRecursive()
            {
                int[] stateCounts = new int[3];
                foreach (var item in _subItems)
                {
                    if (item != null && !(item is SeparatorItemInfo))
                    {
                        CheckState state = item.InitCheckStateRecursive();
                        // CheckState values are 0 (Unchecked), 1 (Checked) and 2 (Indeterminate),
                        // which is why they index this array of three counters.
                        ++stateCounts[(int)state];
                    }
                }
                // Mixed or indeterminate children make the group indeterminate. A group with no
                // children becomes Unchecked. Example: the counts {1,2,0} give Indeterminate.
                if (stateCounts[(int)CheckState.Indeterminate] > 0 ||
                    stateCounts[(int)CheckState.Checked] > 0 && stateCounts[(int)CheckState.Unchecked] > 0)
                {
                    _SetCheckState(CheckState.Indeterminate);
                }
                else if (stateCounts[(int)CheckState.Checked] > 0)
                {
                    _SetCheckState(CheckState.Checked);
                }
                else
                {
                    _SetCheckState(CheckState.Unchecked);
                }
                return _checkState;
            }

            /// <summary>
            /// Вернуть значение CheckState для пункта меню
            /// </summary>
            internal override CheckState CheckState
            {
                get { return _checkState; }
            }

            #endregion Интерфейс MenuBuilder.MenuItemInfo

            /// <summary>
            /// Инициализация выделения элемента
            /// </summary>
            private void _SetCheckState(CheckState checkState)
            {
                if (_checkState == checkState) return;
                _checkState = checkState;
                if (_menuItem == null) return;
                _menuItem.CheckState = checkState;
                _menuItem.Invalidate();
            }

            /// <summary>
            /// Перепроверка состояния дочерних пунктов (при изменении состояния одного из них)
            /// </summary>
            internal void UpdateParentCheckState(MenuItemInfo subItem, bool recursive)
            {
                CheckState newCheckState = subItem.CheckState;
                if (_checkState == newCheckState) return;

                if (newCheckState != CheckState.Indeterminate)
                {
                    // НЕ выделен ли другой subItem
                    if (_subItems.Count > 1)
                    {
                        foreach (var item in _subItems)
                        {
                            if (item == null || item is SeparatorItemInfo || item.CheckState == newCheckState) continue;
                            newCheckState = CheckState.Indeterminate;
                            break;
                        }
                    }
                }
                if (_checkState == newCheckState) return;
                _SetCheckState(newCheckState);
                if (_parentGroup != null && recursive)
                {
                    // The change propagates upward only while a level's state actually changes, so
                    // the walk stops early.
                    _parentGroup.UpdateParentCheckState(this, true);
                }
            }

            /// <summary>
            /// Отметить/снять текущий пункт и всех его дочерних
            /// </summary>
            internal override void CheckItem(bool check, bool updateParent)
            {
                var checkState = check ? CheckState.Checked : CheckState.Unchecked;
                // An Indeterminate group always proceeds, because neither target state equals
                // Indeterminate.
                if (_checkState == checkState)
                    return;   // Игнорировать если ничего не изменилось
                _SetCheckState(checkState);

                foreach (var item in _subItems)
                {
                    if (item != null)
                        item.CheckItem(check, false);
                }

                if (updateParent && _parentGroup != null)
                {
                    _parentGroup.UpdateParentCheckState(this, true);
                }
            }
        }

        #endregion GroupInfo

        #region Utils

        /// <summary>
        /// Проверить и подправить имя группы
        /// </summary>
        private static string ParseGroupName(string groupName)
        {
            if (string.IsNullOrEmpty(groupName)) return groupName;
            // Line breaks are removed so that multi-line group text maps to the same key and the
            // same menu path as its single-line form.
            groupName = groupName.Replace("\r", "");
            groupName = groupName.Replace("\n", "");
            if (groupName.Length > 1)
            {
                // Игнорировать начальный символ "/" в имени группы
                if (groupName[0] == '/' && groupName[1] != '/')
                {
                    groupName = groupName.Remove(0, 1);
                }
                // Игнорировать конечный символ "/" в имени группы
                if (groupName[groupName.Length - 1] == '/' &&
                    groupName[groupName.Length - 2] != '/')
                {
                    groupName = groupName.Remove(groupName.Length - 1, 1);
                }
            }
            else if (groupName == "/")
            {
                // A single "/" means the root level. It becomes empty, so the item is placed at
                // the top of the menu.
                groupName = "";
            }
            return groupName;
        }

        /// <summary>
        /// Разделить полное имя группы на кусочки
        /// ... //__ngroup/nsubgroup -> __ngroup и nsubgroup
        /// </summary>
        private static void SplitGroupName(string groupName,
            out string parentGroupName, out string shortGroupName)
        {
            // Doubled slashes are masked as "__" before the last '/' is searched, so "//" is
            // treated as a literal slash inside a name and not as a level separator. The
            // replacement keeps the string length, so the index found is valid in the unmasked
            // name. Example: "a/b//c" masks to "a/b__c", index 1, parent "a", short name "b//c",
            // which becomes "b/c".
            var index = groupName.Replace("//", "__").TrimEnd('/').LastIndexOf('/');
            // An index of 0 or -1 means there is no parent level, so the parent name is empty and
            // GetGroup returns null for it, which places the group at the root.
            parentGroupName = index > 0 ? groupName.Substring(0, index) : "";
            shortGroupName = index > 0 ? groupName.Remove(0, index + 1) : groupName;
            // Turns the escaped "//" back into one literal '/' for display. The full,
            // still-escaped name stays the key in _menuGroups.
            shortGroupName = shortGroupName.Replace("//", "/").TrimEnd('/');
        }

        /// <summary>
        /// Убивает указанное меню (отсоединяет все дочерние пункты)
        /// </summary>
        /// <param name="menu">Объект меню</param>
        /// <param name="dispose">Флаг: нужно ли вызывать Dispose для самого меню</param>
        public static void DestroyMenu(ToolStripDropDown menu, bool dispose)
        {
            if (menu == null || menu.IsDisposed)
                return;
            // The menu is hidden first so that no drop-down is painted while its items are being
            // disposed.
            menu.Visible = false;
            for (int i = menu.Items.Count - 1; i >= 0; i--)
            {
                RecursiveDispose(menu.Items[i]);
            }
            menu.Items.Clear();
            if (dispose)
                menu.Dispose();
        }

        /// <summary>
        /// Dispose всех элементов меню
        /// </summary>
        private static void RecursiveDispose(ToolStripItem menu)
        {
            var dropdown = menu as ToolStripDropDownItem;
            if (dropdown != null)
            {
                for (int i = dropdown.DropDownItems.Count - 1; i >= 0; i--)
                {
                    RecursiveDispose(dropdown.DropDownItems[i]);
                }
                // Clearing after dispose detaches the disposed children from the parent
                // collection.
                dropdown.DropDownItems.Clear();
            }
            menu.Dispose();
        }

        /// <summary>
        /// Вернуть строку сортировки для указанного строки name
        /// </summary>
        internal static string GetSortName(string name)
        {
            return GetSortName(name, 12);
        }

        /// <summary>
        /// Вернуть строку сортировки для указанного строки name
        /// padLeft - количество выделяемых символ для каждого целого числа, например
        /// Строку "Abcd0010Name123" нужно отсортировать как "Abcd0010Name0123"
        /// при padLeft = 4.
        /// </summary>
        internal static string GetSortName(string name, int padLeft)
        {
            // A padLeft below 2 cannot pad anything and returns the name unchanged.
            if (string.IsNullOrEmpty(name) || padLeft < 2)
                return name;

            int index = 0;
            while (index < name.Length)
            {
                int startDigit = -1;
                // Нахожжение начала числа в имени
                while (index < name.Length && startDigit < 0)
                {
                    if (char.IsDigit(name[index]))
                        startDigit = index;
                    ++index;
                }
                if (startDigit < 0)
                    break;

                // Нахожжение конца числа в имени
                while (index < name.Length && char.IsDigit(name[index]))
                {
                    ++index;
                }

                // Модифицировать имя символами '0'
                int numLength = index - startDigit;
                uint num;
                // Runs of digits longer than uint can hold fail to parse and are left unpadded.
                // Runs that are at least padLeft long are also left as they are.
                if (uint.TryParse(name.Substring(startDigit, numLength), out num))
                {
                    if (numLength < padLeft)
                    {
                        name = name.Insert(startDigit, "".PadLeft(padLeft - numLength, '0'));
                        // The index is moved past the inserted zeros so scanning resumes after
                        // this number. Example: with padLeft 4, "Name123" becomes "Name0123".
                        index += padLeft - numLength;
                    }
                }
            }
            return name;
        }

        #endregion Utils
    }
}
