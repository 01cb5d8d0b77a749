/*
 * Menu item whose text follows the current culture: the constructor stores the sentence,
 * subscribes to the culture-change event and sets the text at once, and disposing unsubscribes.
 */
using System.Windows.Forms;
using Libraries.Globalization;

namespace Libraries.MenuBuilderLib
{
    /// <summary>
    /// ToolStripMenuItem implementation.
    /// </summary>
    public class LocalizedMenuItem : ToolStripMenuItem
    {
        #region Public interface
        public readonly LocalizSentence LocalizedName;
        public readonly ToolStripDropDown ParentMenu;

        public LocalizedMenuItem(LocalizSentence name, ToolStripDropDown parentMenu)
        {
            LocalizedName = name;
            ParentMenu = parentMenu;
            LocalizationMan.OnCultureChanged += new LocalizationMan.SimpleEvent(_UpdateResources);
            // Sets Text now, since the event only fires on later culture changes.
            _UpdateResources();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A new delegate for the same method and instance compares equal, so this removes
                // the subscription; otherwise the static event keeps the item referenced.
                LocalizationMan.OnCultureChanged -= new LocalizationMan.SimpleEvent(_UpdateResources);
            }
            base.Dispose(disposing);
        }
        #endregion
        #region Private

        private void _UpdateResources()
        {
            Text = LocalizedName.GetTranslation();
        }
        #endregion

    } // LocalizedMenuItem
}
